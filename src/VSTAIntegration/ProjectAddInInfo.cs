using System.AddIn.Hosting;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace VstaIntegration
{
    /// <summary>
    /// A loaded project add-in: its entry point, project GUID, whether it was loaded for debugging,
    /// the copied assembly it was loaded from, and its controller.
    /// </summary>
    internal struct ProjectAddInInfo
    {
        public IEntryPoint obAddin;
        public string strguid;
        public bool bDebugging;
        public string strAssembly;
        public AddInController theAddInController;
    }
}
