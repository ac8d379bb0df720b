// Replacement for the VSTA design-time interop types that the integration reads from a project.
using System.Collections;

namespace Microsoft.VisualStudio.Tools.Applications.DesignTime.Interop
{
    public interface IVstaHostAdapter
    {
        IEnumerable ProjectHostItems { get; }
        void SetDebugInfo(string executable, string arguments, string workingDirectory);
    }

    public interface IVstaProjectHostItem
    {
        IVstaProgrammingModelHostItem ProgrammingModelHostItem { get; }
    }

    public interface IVstaProgrammingModelHostItem
    {
        string DisplayName { get; }
        string Identifier { get; }
        string Cookie { get; set; }
    }
}
