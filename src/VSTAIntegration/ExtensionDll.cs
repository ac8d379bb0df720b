using System.AddIn.Hosting;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace VstaIntegration
{
    /// <summary>
    /// A loaded extension: its file name, its entry point and the controller that shuts it down.
    /// </summary>
    internal class ExtensionDll
    {
        public ExtensionDll(string strName, IEntryPoint obEntryPoint, AddInController obController)
        {
            Name = strName;
            EntryPoint = obEntryPoint;
            AddInController = obController;
        }

        public string Name { get; }

        public IEntryPoint EntryPoint { get; }

        public AddInController AddInController { get; }
    }
}
