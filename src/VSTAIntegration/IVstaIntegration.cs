/*
 * Declares, under a fixed GUID, the dual COM interface through which the host drives the
 * integration: language, configuration and debug style, loading and unloading of the workspace and
 * project add-ins, files, extensions, macros, wizards and the IDE.
 */
using System.Runtime.InteropServices;

namespace VstaIntegration
{
    /// <summary>
    /// The methods the host calls on VstaApplicationIntegration.
    /// </summary>
    [ComVisible(true)]
    [Guid("0D7F2E61-8B1A-4E53-A2C4-3F9E6B7D1A28")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IVstaIntegration
    {
        void SetLanguage(bool bIsCSharp, bool bWorkspace);
        void SetDebugStyle(bool bInProcess);
        void RemoveFile(string strFile);
        void AddFile(string strFile, string strDependency, string strType);
        bool LoadExtension(string strExtensionPathAndFileName);
        void TriggerGC();
        bool StartWizard(string strClassname, string strExtension);
        object GetWizards(string strAssembly);
        void SetConfig(bool bDebug);
        void Load(zenOn.IApplication obApplication, bool bLoadWSPAddin);
        void Unload();
        void CloseIde();
        object GetMacros(string strAssembly);
        /// <summary>
        /// The console host passes null for obProject when no project matches the GUID it was
        /// given.
        /// </summary>
        bool ExecuteMacro(string strMacroName, zenOn.Project obProject);
        bool LoadProject(string strGuid);
        bool UnloadProject(string strGuid);
        string CurrentAddin();
        bool ShowIde(zenOn.Project obProject);
        bool Compile(zenOn.Project obProject);
    }
}
