/*
 * Hosts VSTA macro add-ins for a host application reached through COM. It drives a Visual Studio
 * DTE instance to create, open and build one solution for the workspace or for a single project,
 * copies the build output into a plain bin folder, and loads that copy through the System.AddIn
 * pipeline, either in this process or in a separate AddInProcess. m_strProject, m_MacroProject and
 * m_dte describe the solution open in the IDE, and most members read them. A build-done handler
 * and the IExternalDebugHost callbacks reload add-ins as builds finish and debug sessions start or
 * stop. Log lines and state changes reach the host as OnVSTAMessage events raised on the UI
 * thread. Load must run first, because most members use the application object it stores.
 */
#define TRACE

using System;
using System.AddIn.Hosting;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.DesignTime;
using Microsoft.VisualStudio.Tools.Applications.DesignTime.Interop;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace VstaIntegration
{
    [ComSourceInterfaces(typeof(IVSTAIntegrationEvents), typeof(IVstaIntegration))]
    [Guid("9C6323DD-8F39-463f-817A-BB5973A9ED76")]
    [ComVisible(true)]
    public partial class VstaApplicationIntegration : MarshalByRefObject, IExternalDebugHost, IVstaIntegration
    {
        /// <summary>
        /// Extensions loaded by LoadExtension. GetExtension searches this list by name, and
        /// UnloadExtensions shuts each one down and empties it.
        /// </summary>
        private List<ExtensionDll> m_ExtensionsList;
        /// <summary>
        /// Built once by InstantiateServiceProvider and passed to every add-in's Initialize call in
        /// LoadAddIn, so Load must run before any add-in is loaded.
        /// </summary>
        private IServiceProvider m_ServiceProvider;
        /// <summary>
        /// One entry per loaded project add-in, keyed by the project GUID without its "_local"
        /// suffix. Lookups return the first entry whose GUID matches.
        /// </summary>
        private List<ProjectAddInInfo> m_ProjectInfoList;
        /// <summary>
        /// Workspace add-in entry point set by LoadWorkspaceAddin. It is null when no load was
        /// tried or the last load failed.
        /// </summary>
        private IEntryPoint m_WorkspaceAddin;
        private AddInController m_WorkspaceAddInController;
        /// <summary>
        /// Marshals OnVSTAMessage invocations onto the UI thread, synchronously or asynchronously,
        /// for OnVSTAMessage_TS.
        /// </summary>
        private VSTAIntegration.ThreadSwitch m_ThreadSwitch;
        /// <summary>
        /// Start-up class of the workspace add-in. GetMacros picks it when the assembly file is
        /// named WorkspaceAddin.
        /// </summary>
        private const string m_strWorkspaceStartUpClass = "MyWorkspace";
        /// <summary>
        /// Start-up class of a project add-in. It is also the host item name that SetMacroProject
        /// and SetPrjCookie look for to read or write the project cookie.
        /// </summary>
        private const string m_strProjectStartUpClass = "ThisProject";
        private zenOn.IApplication m_obApplication;
        /// <summary>
        /// DTE project of the solution open in the IDE. UpdateBuildSettings, CorrectProjectName and
        /// RegisterAsDebugHost all read it, so it must be set before they run.
        /// </summary>
        private EnvDTE.Project m_MacroProject;
        private EnvDTE.DTE m_dte;
        private EnvDTE.BuildEvents m_BuildEvents;
        private EnvDTE.DTEEvents m_dteEvents;
        /// <summary>
        /// True only while LoadExtension runs. AddinException reads it and then skips the host's
        /// DebugPrint output, so a failed extension load is only logged.
        /// </summary>
        private bool m_bLoadExtensionAddons;
        /// <summary>
        /// Set by OnDebugStarting and cleared by OnDebugStopping. While it is set, OnShutdown is
        /// not called on add-ins being unloaded and a second debug session is refused.
        /// </summary>
        private bool m_bIsDebugging;
        /// <summary>
        /// Set when a build begins. BuildEvents_OnBuildDone reloads add-ins only when it is set,
        /// and CompileAddin forces it to false around its own build.
        /// </summary>
        private bool m_bUpdateRequired;
        /// <summary>
        /// When true, OnDebugStopping does not reload the add-in after an out-of-process session.
        /// </summary>
        private bool m_bIsShuttingDown;
        /// <summary>
        /// Guards registration with ExternalDebugging so it happens once, and later calls reuse
        /// m_strHostDebugUri.
        /// </summary>
        private bool m_bIsDebugHostRegistered;
        /// <summary>
        /// Separate process used to host add-ins during out-of-process debugging. It is created on
        /// demand and set back to null when it shuts down.
        /// </summary>
        private AddInProcess m_obMacroAddInProcess;
        /// <summary>
        /// While this is above zero, OnVSTAMessage_TS raises no events.
        /// </summary>
        public int m_nCallFromHost;
        private MessageFilter m_MessageFilter;
        public event VSTAMessageDelegate OnVSTAMessage;
        /// <summary>
        /// The project language (m_bIsUsingVB) and the workspace language (m_bWSPIsUsingVB) are
        /// kept apart. Each one chooses the VBNet or CSharp folder, the project file extension and
        /// the template language.
        /// </summary>
        private bool m_bIsUsingVB = true;
        private bool m_bWSPIsUsingVB = true;
        /// <summary>
        /// Chooses bin\Debug or bin\Release as output folder, the debug and trace constants, and
        /// which folder UpdateMacroAddIn copies from.
        /// </summary>
        private bool m_bIsConfDebug = true;
        /// <summary>
        /// Recomputed in Load: true when the application exposes a workspace object.
        /// </summary>
        private bool m_bIsEditor = true;
        /// <summary>
        /// "Workspace" when the workspace solution is open in the IDE, a project GUID when a
        /// project solution is open, and empty after CloseIde.
        /// </summary>
        private string m_strProject = "";
        private string m_strHostDebugUri = "";
        /// <summary>
        /// With in-process debugging the debugger attaches to this process and add-ins are not
        /// reloaded. Otherwise they are reloaded into m_obMacroAddInProcess.
        /// </summary>
        private bool m_bdebugInProcess = true;

        /// <summary>
        /// Only creates the helpers. Nothing touches the host application until Load.
        /// </summary>
        public VstaApplicationIntegration()
        {
            m_MessageFilter = new MessageFilter();
            m_ProjectInfoList = new List<ProjectAddInInfo>();
            m_ExtensionsList = new List<ExtensionDll>();
            m_ThreadSwitch = new VSTAIntegration.ThreadSwitch();
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so the remoting lifetime
        /// service never disconnects it while the host still holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Raises OnVSTAMessage with the message and its type code on the UI thread. bSync waits
        /// for the handlers and false returns at once. LogEntry always sends type 9. The build and
        /// debug handlers send 2 to 8 at fixed points.
        /// </summary>
        public void OnVSTAMessage_TS(string strMessage, int nType, bool bSync)
        {
            // Messages are dropped while m_nCallFromHost is above zero or when nobody subscribes.
            if (m_nCallFromHost > 0 || OnVSTAMessage == null)
            {
                return;
            }
            if (bSync)
            {
                m_ThreadSwitch.InvokeEventOnUIThread(OnVSTAMessage, new object[] { strMessage, nType });
                return;
            }
            m_ThreadSwitch.BeginInvokeEventOnUIThread(OnVSTAMessage, new object[] { strMessage, nType });
        }

        /// <summary>
        /// Returns an empty string when the target site cannot be read, for example when TargetSite
        /// is null, because every exception from the lookup is swallowed.
        /// </summary>
        private string GetTargetSite(Exception exc)
        {
            string strTargetSite = "";
            try
            {
                strTargetSite = exc.TargetSite.ToString();
            }
            catch (Exception)
            {
            }
            return strTargetSite;
        }

        /// <summary>
        /// bWorkspace chooses which flag changes. Call this before paths are built, because the
        /// flag picks the language folder and the project file extension.
        /// </summary>
        public void SetLanguage(bool bIsCSharp, bool bWorkspace)
        {
            using (new COMUSED(this))
            {
                if (bWorkspace)
                {
                    m_bWSPIsUsingVB = !bIsCSharp;
                    return;
                }
                m_bIsUsingVB = !bIsCSharp;
            }
        }

        public void SetDebugStyle(bool bInProcess)
        {
            using (new COMUSED(this))
            {
                m_bdebugInProcess = bInProcess;
            }
        }

        /// <summary>
        /// Edits only the workspace project file, because GetProjectFileLocation is given null.
        /// </summary>
        public void RemoveFile(string strFile)
        {
            RemoveFileFromProject(strFile);
        }

        /// <summary>
        /// Adds to the workspace project file only. Any existing entry for the same file is removed
        /// first.
        /// </summary>
        public void AddFile(string strFile, string strDependency, string strType)
        {
            AddFileToProject(strFile, strDependency, strType);
        }

        /// <summary>
        /// Extensions always load in this process and must expose the start-up class
        /// WorkspaceAddin.MyWorkspace. The flag is cleared on both paths, so later add-in errors
        /// reach the host output again.
        /// </summary>
        public bool LoadExtension(string strExtensionPathAndFileName)
        {
            using (new COMUSED(this))
            {
                m_bLoadExtensionAddons = true;
                IEntryPoint obExtension = LoadAddIn(strExtensionPathAndFileName, "WorkspaceAddin.MyWorkspace", null);
                if (obExtension != null)
                {
                    AddInController obController = AddInController.GetAddInController(obExtension);
                    m_ExtensionsList.Add(new ExtensionDll(strExtensionPathAndFileName, obExtension, obController));
                    m_bLoadExtensionAddons = false;
                    return true;
                }
                m_bLoadExtensionAddons = false;
            }
            return false;
        }

        /// <summary>
        /// Two collect-and-finalize rounds: objects that become unreachable only after their
        /// finalizers ran in the first round, such as released COM wrappers, are collected in the
        /// second.
        /// </summary>
        public void TriggerGC()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// The string parameter is ignored and the result is always 0.
        /// </summary>
        public static int TriggerGC2(string strParam)
        {
            GC.Collect();
            return 0;
        }

        /// <summary>
        /// Same two rounds as TriggerGC, in a static form. The parameter is ignored and the result
        /// is always 0.
        /// </summary>
        public static int TriggerGC3(string strParam)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return 0;
        }

        /// <summary>
        /// A non-empty strExtension picks the extension with that exact name, and an empty one
        /// picks the workspace add-in. The wizard is started by a late-bound call to the entry
        /// object's public StartWizard. The result is false when no entry point is found, it is not
        /// an IExtendedEntryPoint, or the call throws.
        /// </summary>
        public bool StartWizard(string strClassname, string strExtension)
        {
            IExtendedEntryPoint obEntryPoint = null;
            if (strExtension.Length > 0)
            {
                IEntryPoint obExtension = GetExtension(strExtension);
                if (obExtension != null)
                {
                    obEntryPoint = obExtension as IExtendedEntryPoint;
                }
            }
            else
            {
                if (m_WorkspaceAddin == null)
                {
                    return false;
                }
                obEntryPoint = m_WorkspaceAddin as IExtendedEntryPoint;
            }
            if (obEntryPoint != null)
            {
                object obEntryObject = obEntryPoint.GetEntryPointObject();
                Type entryType = obEntryObject.GetType();
                try
                {
                    // The class name is always placed under the WorkspaceAddin namespace, so
                    // "Setup" becomes "WorkspaceAddin.Setup", even for an extension.
                    string strWizardClass = "WorkspaceAddin." + strClassname;
                    object[] args = new object[] { strWizardClass };
                    entryType.InvokeMember("StartWizard", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obEntryObject, args);
                    return true;
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                }
                catch (COMException comEx)
                {
                    LogEntry("StartWizard:" + strClassname, comEx);
                }
                catch (Exception ex)
                {
                    LogEntry("StartWizard:" + strClassname, ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Joins the assembly's own wizard list with those of every extension and splits on '|'.
        /// For example "A|B|" plus "C,Ext|" gives "A", "B", "C,Ext" and a trailing empty entry.
        /// </summary>
        public object GetWizards(string strAssembly)
        {
            using (new COMUSED(this))
            {
                string strWizards = RunReflectionHelper(string.Concat(strAssembly, "#Wizards"));
                return string.Concat(strWizards.Trim(), GetExtensionWizards()).Split(new char[] { '|' });
            }
        }

        public void SetConfig(bool bDebug)
        {
            using (new COMUSED(this))
            {
                m_bIsConfDebug = bDebug;
            }
        }

        /// <summary>
        /// Creates the workspace solution when its folder is missing, then loads the workspace
        /// add-in, in the editor only. An exception is reported to the host through LogEntry.
        /// </summary>
        public void Load(zenOn.IApplication obApplication, bool bLoadWSPAddin)
        {
            try
            {
                using (new COMUSED(this))
                {
                    m_obApplication = obApplication;
                    // The editor exposes a workspace object and the runtime does not. This flag
                    // decides later whether add-ins are actually loaded or only refreshed on disk.
                    m_bIsEditor = m_obApplication.MyWorkspace != null;
                    InstantiateServiceProvider();
                    if (IsEditor() && bLoadWSPAddin)
                    {
                        // A missing workspace solution folder is created from the template and
                        // built before the add-in is loaded from its output.
                        if (!Directory.Exists(GetSolutionFolder(null)))
                        {
                            CompileAddin(null, true, true, false);
                        }
                        LoadWorkspaceAddin(true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogEntry("Exception in Load", ex);
            }
        }

        /// <summary>
        /// Extensions are shut down first, while the application object and the service provider
        /// still exist.
        /// </summary>
        public void Unload()
        {
            UnloadExtensions();
            using (new COMUSED(this))
            {
                Disconnect();
                // Releases this side's COM reference to the host application. Any later use of
                // m_obApplication will fail until Load runs again.
                Marshal.ReleaseComObject(m_obApplication);
                m_obApplication = null;
                m_MessageFilter.Dispose();
            }
            TriggerGC();
        }

        /// <summary>
        /// Hides the IDE and closes the open solution, saving it. It then polls once a second, with
        /// no time limit, until DTE reports the solution closed.
        /// </summary>
        public void CloseIde()
        {
            using (new COMUSED(this))
            {
                if (m_dte != null)
                {
                    m_dte.MainWindow.Visible = false;
                    if (m_dte.Solution.Projects.Count > 0)
                    {
                        // The project name is fixed before closing, so the saved solution keeps
                        // WorkspaceAddin or ProjectAddin as the project name.
                        CorrectProjectName();
                        m_MacroProject = null;
                        m_dte.Solution.Close(true);
                        do
                        {
                            LogEntry("Sleeping for Closing", null);
                            Thread.Sleep(1000);
                        } while (m_dte.Solution.IsOpen);
                    }
                }
                // Clearing the project id makes IsWorkspaceSolution false and ShowIde treat every
                // project as not open.
                m_strProject = "";
            }
        }

        public object GetMacros(string strAssembly)
        {
            using (new COMUSED(this))
            {
                // The start-up class depends only on the file name: "WorkspaceAddin.dll" gives
                // MyWorkspace, so the request is "<path>#MyWorkspace", and any other name gives
                // ThisProject.
                string strStartUpClass = Path.GetFileNameWithoutExtension(strAssembly) == "WorkspaceAddin" ? m_strWorkspaceStartUpClass : m_strProjectStartUpClass;
                string strMacros = RunReflectionHelper(string.Concat(strAssembly, "#", strStartUpClass));
                // Split(null) splits on whitespace, so the helper's answer is expected to be one
                // macro name per whitespace-separated token.
                return strMacros.Trim().Split(null);
            }
        }

        /// <summary>
        /// A null project targets the workspace add-in. Otherwise the add-in is found by the
        /// project GUID. The macro is a public parameterless instance method called by name. The
        /// result is true only when that call returns without an exception.
        /// </summary>
        public bool ExecuteMacro(string strMacroName, zenOn.Project obProject)
        {
            using (new COMUSED(this))
            {
                IExtendedEntryPoint obEntryPoint = null;
                if (obProject == null)
                {
                    if (m_WorkspaceAddin == null)
                    {
                        return false;
                    }
                    obEntryPoint = m_WorkspaceAddin as IExtendedEntryPoint;
                }
                else
                {
                    string strGuid = GetProjectGuidSafe(obProject);
                    ProjectAddInInfo info;
                    if (GetProjectAddinInfo(strGuid, out info) && info.obAddin != null)
                    {
                        obEntryPoint = info.obAddin as IExtendedEntryPoint;
                    }
                }
                if (obEntryPoint != null)
                {
                    object obEntryObject = obEntryPoint.GetEntryPointObject();
                    Type entryType = obEntryObject.GetType();
                    try
                    {
                        entryType.InvokeMember(strMacroName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obEntryObject, null);
                        return true;
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }
                    catch (COMException comEx)
                    {
                        LogEntry("ExecuteMacro:" + strMacroName + ":" + m_strProject, comEx);
                    }
                    catch (Exception ex)
                    {
                        // Errors are reported under m_strProject, the solution open in the IDE,
                        // and not necessarily under the project whose macro ran.
                        AddinException(m_strProject, "Executing Macro", ex);
                    }
                }
            }
            return false;
        }

        public bool LoadProject(string strGuid)
        {
            using (new COMUSED(this))
            {
                // In the editor this only refreshes the add-in's bin copy and returns false. In
                // the runtime it reloads the project add-in in this process.
                return LoadMacros(true, strGuid);
            }
        }

        public bool UnloadProject(string strGuid)
        {
            using (new COMUSED(this))
            {
                // When this project is being debugged, only the debugger is stopped and the add-in
                // stays loaded. The result is then true.
                if (strGuid == m_strProject && m_bIsDebugging && m_dte != null && m_dte.Mode == EnvDTE.vsIDEMode.vsIDEModeDebug)
                {
                    m_dte.Debugger.Stop(true);
                    return true;
                }
                // An empty GUID unloads all project add-ins.
                return UnloadProjectAddin(strGuid);
            }
        }

        /// <summary>
        /// Adds an item to the workspace project file. The type decides the element: "Form" gives
        /// Compile with SubType Form, "" gives plain Compile, and any other value, such as
        /// "Content", becomes the element name. A non-empty dependency adds DependentUpon. Nothing
        /// happens when the project file is missing.
        /// </summary>
        private void AddFileToProject(string strFileName, string strDependency, string strType)
        {
            RemoveFileFromProject(strFileName);
            string strProjectFile = GetProjectFileLocation(null);
            if (File.Exists(strProjectFile))
            {
                XDocument doc = XDocument.Load(strProjectFile);
                IEnumerable<XNode> nodes = doc.DescendantNodes();
                XNode itemGroup = null;
                // Every ItemGroup overwrites the last match, so the item goes into the last
                // ItemGroup in document order.
                foreach (XNode node in nodes)
                {
                    if (node.ToString().StartsWith("<ItemGroup"))
                    {
                        itemGroup = node;
                    }
                }
                string strItemType = "";
                // New elements use the MSBuild namespace, so they match the project's elements
                // instead of being written with an empty xmlns.
                XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
                XElement subType = null;
                switch (strType)
                {
                    case "Form":
                        subType = new XElement(ns + "SubType", strType);
                        strItemType = "Compile";
                        break;
                    case "":
                        strItemType = "Compile";
                        break;
                    default:
                        strItemType = strType;
                        break;
                }
                XElement item = new XElement(ns + strItemType, new XAttribute("Include", strFileName));
                XElement dependentUpon = null;
                if (strDependency.Length != 0)
                {
                    dependentUpon = new XElement(ns + "DependentUpon", strDependency);
                    item.Add(dependentUpon);
                }
                if (subType != null)
                {
                    item.Add(subType);
                }
                (itemGroup as XElement).Add(item);
                doc.Save(strProjectFile);
            }
        }

        /// <summary>
        /// Removes the first item whose serialized text contains the quoted file name, ignoring
        /// case. For example "\"Form1.vb\"" matches Include="form1.vb" but not
        /// Include="Sub\Form1.vb". At most one item is removed per call.
        /// </summary>
        private void RemoveFileFromProject(string strFileName)
        {
            string strProjectFile = GetProjectFileLocation(null);
            if (File.Exists(strProjectFile))
            {
                string strQuotedName = "\"" + strFileName + "\"";
                XDocument doc = XDocument.Load(strProjectFile);
                foreach (XNode node in doc.DescendantNodes())
                {
                    if (node.ToString().StartsWith("<ItemGroup"))
                    {
                        foreach (XNode child in (node as XElement).Nodes())
                        {
                            if (child.ToString().ToUpper().Contains(strQuotedName.ToUpper()))
                            {
                                child.Remove();
                                // Saving and returning right after the removal also stops
                                // enumerating a tree that has just changed.
                                doc.Save(strProjectFile);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets each extension's wizard list and tags every entry with the extension name, so
        /// StartWizard callers can tell where it came from.
        /// </summary>
        private string GetExtensionWizards()
        {
            string strResult = "";
            using (new COMUSED(this))
            {
                foreach (ExtensionDll extension in m_ExtensionsList)
                {
                    string strWizards = RunReflectionHelper(string.Concat(extension.Name, "#Wizards")).Trim();
                    // Every '|' becomes ",Name|", so "W1|W2|" from extension "Ext" becomes
                    // "W1,Ext|W2,Ext|". A final entry without a trailing '|' gets no tag.
                    strWizards = strWizards.Replace("|", string.Concat(",", extension.Name, "|"));
                    strResult += strWizards;
                }
            }
            return strResult;
        }

        /// <summary>
        /// Creates the reflection helper in a throw-away AppDomain named "assembly#what" and returns
        /// its answer; the domain is unloaded even when the helper throws.
        /// </summary>
        private string RunReflectionHelper(string strApplicationName)
        {
            AppDomainSetup setup = new AppDomainSetup();
            // The domain's base folder is the program path, so the helper assembly is found there.
            // The input string is given only as the domain's ApplicationName.
            setup.ApplicationBase = m_obApplication.get_zenOnPath(zenOn.tpZenPathType.tpProgramPath);
            setup.ApplicationName = strApplicationName;
            AppDomain domain = AppDomain.CreateDomain("ReflectionDomain", null, setup);
            try
            {
                return domain.CreateInstanceAndUnwrap("VSTAReflectionHelper", "VSTAReflectionHelper.ReflectionHelper").ToString();
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Each extension gets OnShutdown and a controller shutdown before the list is emptied.
        /// </summary>
        private void UnloadExtensions()
        {
            foreach (ExtensionDll extension in m_ExtensionsList)
            {
                UnloadAddin(extension.EntryPoint, extension.AddInController);
            }
            m_ExtensionsList.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Exact, case-sensitive match on the name the extension was loaded with, which is the full
        /// path passed to LoadExtension. Returns null when none match.
        /// </summary>
        private IEntryPoint GetExtension(string csExtension)
        {
            foreach (ExtensionDll extension in m_ExtensionsList)
            {
                if (extension.Name == csExtension)
                {
                    return extension.EntryPoint;
                }
            }
            return null;
        }

        /// <summary>
        /// An OnShutdown failure is ignored, so the controller still shuts the add-in down.
        /// </summary>
        private void UnloadAddin(IEntryPoint in_Extension, AddInController in_AddInController)
        {
            try
            {
                in_Extension.OnShutdown();
            }
            catch (Exception)
            {
            }
            in_AddInController.Shutdown();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private bool IsEditor()
        {
            return m_bIsEditor;
        }

        /// <summary>
        /// True when the IDE holds the workspace solution. IsWorkspaceAddin tests any given add-in
        /// id against the same "Workspace" value.
        /// </summary>
        private bool IsWorkspaceSolution()
        {
            return m_strProject == "Workspace";
        }

        private bool IsWorkspaceAddin(string strAddin)
        {
            return strAddin == "Workspace";
        }

        /// <summary>
        /// Scans the hidden project collection for the GUID without its "_local" suffix. Returns
        /// null when there is no application or no match.
        /// </summary>
        private zenOn.Project GetzenOnProject(string strGuid)
        {
            if (m_obApplication != null && m_obApplication.Projects().CountHidden > 0)
            {
                for (int index = 0; index < m_obApplication.Projects().CountHidden; index++)
                {
                    zenOn.Project obProject = m_obApplication.Projects().ItemHidden(index);
                    if (GetProjectGuidSafe(obProject) == strGuid)
                    {
                        return obProject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null project gives the workspace folder and any other project gives its VSTA module
        /// folder. The language flags choose the subfolder, so with C# the workspace case is
        /// &lt;workspace path&gt;\VSTAWorkspace\CSharp\.
        /// </summary>
        private string GetSolutionFolder(zenOn.Project obProject)
        {
            string strFolder = "";
            if (obProject == null)
            {
                if (m_obApplication != null)
                {
                    strFolder = m_obApplication.get_zenOnPath(zenOn.tpZenPathType.tpWorkspacePath);
                    if (m_bWSPIsUsingVB)
                    {
                        strFolder = Path.Combine(strFolder, "VSTAWorkspace\\VBNet\\");
                    }
                    else
                    {
                        strFolder = Path.Combine(strFolder, "VSTAWorkspace\\CSharp\\");
                    }
                }
            }
            else
            {
                strFolder = obProject.get_ModulePath(zenOn.tpModulePaths.tpPathVsta);
                if (m_bIsUsingVB)
                {
                    strFolder = Path.Combine(strFolder, "VSTA\\VBNet\\");
                }
                else
                {
                    strFolder = Path.Combine(strFolder, "VSTA\\CSharp\\");
                }
            }
            return strFolder;
        }

        private string GetSolutionFileLocation(zenOn.Project obProject)
        {
            // The solution file sits directly in the solution folder: WorkspaceAddin.sln for the
            // workspace and ProjectAddin.sln for a project.
            string strFile = GetSolutionFolder(obProject);
            if (obProject == null)
            {
                strFile = Path.Combine(strFile, "WorkspaceAddin.sln");
            }
            else
            {
                strFile = Path.Combine(strFile, "ProjectAddin.sln");
            }
            return strFile;
        }

        private string GetProjectFolder(zenOn.Project obProject)
        {
            // The project folder is one level below, for example <workspace
            // path>\VSTAWorkspace\VBNet\WorkspaceAddin\.
            string strFolder = GetSolutionFolder(obProject);
            if (obProject == null)
            {
                strFolder = Path.Combine(strFolder, "WorkspaceAddin\\");
            }
            else
            {
                strFolder = Path.Combine(strFolder, "ProjectAddin\\");
            }
            return strFolder;
        }

        private string GetProjectFileLocation(zenOn.Project obProject)
        {
            string strFile;
            string strFolder = GetProjectFolder(obProject);
            if (obProject == null)
            {
                // The extension follows the language flag, so a C# workspace gives
                // ...\VSTAWorkspace\CSharp\WorkspaceAddin\WorkspaceAddin.csproj.
                string strName = m_bWSPIsUsingVB ? "WorkspaceAddin.vbproj" : "WorkspaceAddin.csproj";
                strFile = Path.Combine(strFolder, strName);
            }
            else
            {
                string strName = m_bIsUsingVB ? "ProjectAddin.vbproj" : "ProjectAddin.csproj";
                strFile = Path.Combine(strFolder, strName);
            }
            return strFile;
        }

        /// <summary>
        /// In the editor, outside extension loading and with an application present, writes the
        /// error lines to the host's debug output. The exception is always logged as well.
        /// </summary>
        private void AddinException(string strAddin, string strAction, Exception ex)
        {
            if (IsEditor() && !m_bLoadExtensionAddons && m_obApplication != null)
            {
                m_obApplication.DebugPrint("Addin Error!", zenOn.tpDebugPrintStyle.tpStyleError);
                if (strAddin.Length > 0)
                {
                    m_obApplication.DebugPrint(strAddin, zenOn.tpDebugPrintStyle.tpStyleError);
                }
                m_obApplication.DebugPrint(strAction, zenOn.tpDebugPrintStyle.tpStyleError);
                m_obApplication.DebugPrint(ex.Message, zenOn.tpDebugPrintStyle.tpStyleError);
            }
            LogEntry("Addin-exception:", ex);
        }

        /// <summary>
        /// Sends up to four lines, all synchronously with type 9, in this order: the target site if
        /// there is one, the exception message, the stack trace, and finally the caller's text.
        /// </summary>
        private void LogEntry(string strText, Exception ex)
        {
            string strMessage = "";
            if (ex != null)
            {
                string strTargetSite = GetTargetSite(ex);
                if (strTargetSite.Length > 0)
                {
                    strTargetSite = "TargetSite:" + strTargetSite;
                    OnVSTAMessage_TS(strTargetSite, 9, true);
                }
                strMessage = ex.Message;
                OnVSTAMessage_TS(strMessage, 9, true);
                strMessage = ex.StackTrace;
                OnVSTAMessage_TS(strMessage, 9, true);
            }
            strMessage = strText;
            OnVSTAMessage_TS(strMessage, 9, true);
        }

        /// <summary>
        /// Records which solution is open. m_strProject starts as "Workspace" and becomes the
        /// cookie of the ThisProject host item when the project has one. A non-null project is also
        /// registered for debugging.
        /// </summary>
        private void SetMacroProject(EnvDTE.Project obMacroProject)
        {
            m_strProject = "Workspace";
            if (obMacroProject != null)
            {
                IVstaHostAdapter hostAdapter = (IVstaHostAdapter)obMacroProject.get_Extender("VSTAHostAdapter2007");
                if (hostAdapter != null)
                {
                    foreach (IVstaProjectHostItem hostItem in hostAdapter.ProjectHostItems)
                    {
                        if (hostItem.ProgrammingModelHostItem.Identifier == m_strProjectStartUpClass)
                        {
                            // If several host items match, the last one wins.
                            m_strProject = hostItem.ProgrammingModelHostItem.Cookie;
                        }
                    }
                }
            }
            m_MacroProject = obMacroProject;
            if (m_MacroProject != null)
            {
                RegisterAsDebugHost();
            }
        }

        /// <summary>
        /// Returns an empty string for null and removes every "_local" from the GUID, so a local
        /// project and its original share one add-in key.
        /// </summary>
        private string GetProjectGuidSafe(zenOn.Project obProject)
        {
            string strGuid = "";
            if (obProject != null)
            {
                strGuid = obProject.Guid;
                strGuid = strGuid.Replace("_local", "");
            }
            return strGuid;
        }

        private void UpdateProxyReference(string strNewRef, string strProjectFile)
        {
            string strVersionTag = strNewRef;
            strNewRef = strNewRef.Insert(3, ".");
            strNewRef = strNewRef.Insert(1, ".");
            strNewRef += ".0";
            XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
            XDocument doc = XDocument.Load(strProjectFile);
            XNode proxyReference = doc.DescendantNodes()
                .Where(refs => refs.ToString().StartsWith("<Reference") && refs.ToString().Contains("VSTAProxy"))
                .First();
            XElement newReference = new XElement(ns + "Reference",
                new XAttribute("Include", "zenonVSTAProxy" + strVersionTag + ", Version=" + strNewRef),
                new XElement(ns + "SpecificVersion", "true"));
            proxyReference.ReplaceWith(newReference);
            doc.Save(strProjectFile);
        }

        /// <summary>
        /// Unlike CloseIde, this neither waits for the close nor resets m_strProject or
        /// m_MacroProject.
        /// </summary>
        private void CloseCurrentSolution()
        {
            if (m_dte != null && m_dte.Solution.Projects.Count > 0)
            {
                CorrectProjectName();
                m_dte.Solution.Close(true);
            }
        }

        /// <summary>
        /// Uses the application's version number. In the editor a project's RTVersionNr dynamic
        /// property is used instead, so the proxy reference follows the runtime version set for
        /// that project.
        /// </summary>
        private string GetProxyVersion(zenOn.Project obProject)
        {
            string strVersion = m_obApplication.VersionNumber.ToString();
            if (obProject != null && IsEditor())
            {
                strVersion = obProject.get_DynProperties("RTVersionNr").ToString();
            }
            return strVersion;
        }

        /// <summary>
        /// Prepares the IDE, creates the solution from a template when its folder is missing (which
        /// forces a build), closes the open solution and opens this one. Every project in it gets
        /// the cookie and becomes the macro project. The result is true when a build ran, whether
        /// or not it succeeded.
        /// </summary>
        private bool CompileAddin(zenOn.Project obProject, bool bCreate, bool bCompile, bool bShowIde)
        {
            bool bCompiled = false;
            EnsureIDE();
            string strSolutionFolder = GetSolutionFolder(obProject);
            if (!Directory.Exists(strSolutionFolder))
            {
                CreateNewMacroProject(obProject);
                bCompile = true;
            }
            string strSolutionFile = GetSolutionFileLocation(obProject);
            CloseCurrentSolution();
            string strProjectFile = GetProjectFileLocation(obProject);
            if (!File.Exists(strSolutionFolder))
            {
                // The proxy reference is rewritten on disk before the solution is opened, so the
                // IDE loads the corrected reference.
                UpdateProxyReference(GetProxyVersion(obProject), strProjectFile);
                m_dte.MainWindow.Visible = bShowIde;
                m_dte.Solution.Open(strSolutionFile);
                foreach (EnvDTE.Project project in m_dte.Solution.Projects)
                {
                    if (obProject != null)
                    {
                        SetPrjCookie(project, obProject);
                    }
                    SetMacroProject(project);
                    if (bCompile)
                    {
                        UpdateBuildSettings();
                        // m_bUpdateRequired is false during this synchronous build, so
                        // BuildEvents_OnBuildDone does not reload add-ins for it. The earlier
                        // value is restored afterwards.
                        bool bUpdateRequired = m_bUpdateRequired;
                        m_bUpdateRequired = false;
                        m_dte.Solution.SolutionBuild.Build(true);
                        m_bUpdateRequired = bUpdateRequired;
                        bCompiled = true;
                    }
                }
            }
            return bCompiled;
        }

        /// <summary>
        /// Returns the id of the process the debugger should attach to, or 0 when a session is
        /// already running. A project solution in the editor attaches to a running zenrt32 process,
        /// bringing its window forward, or starts zenrt32.exe from this executable's folder.
        /// </summary>
        int IExternalDebugHost.OnBeforeDebugStarting()
        {
            LogEntry("OnBeforeDebugStarting", null);
            if (m_bIsDebugging)
            {
                return 0;
            }
            if (IsEditor() && !IsWorkspaceSolution())
            {
                Process[] runtimes = Process.GetProcessesByName("zenrt32");
                if (runtimes.Length > 0)
                {
                    Tools.SetForegroundWindow(runtimes[0].MainWindowHandle.ToInt32());
                    return 0;
                }
                string strRuntime = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "zenrt32.exe");
                return Process.Start(new ProcessStartInfo(strRuntime) { UseShellExecute = false }).Id;
            }
            int nProcessId = 0;
            // Out-of-process debugging attaches to the add-in process, which is started if needed.
            // In-process debugging attaches to this process.
            if (!m_bdebugInProcess)
            {
                EnsureMacroAddInProcess();
                nProcessId = m_obMacroAddInProcess.ProcessId;
            }
            else
            {
                nProcessId = Process.GetCurrentProcess().Id;
            }
            return nProcessId;
        }

        /// <summary>
        /// Sends type 3 before and type 4 after preparing. For out-of-process debugging, the
        /// workspace add-in (editor only) or the project add-in is reloaded into the add-in
        /// process. Any failure clears the debugging flag without a log line.
        /// </summary>
        void IExternalDebugHost.OnDebugStarting()
        {
            LogEntry("OnDebugStarting", null);
            if (!m_bIsDebugging)
            {
                OnVSTAMessage_TS(m_strProject, 3, true);
                try
                {
                    if (!m_bdebugInProcess)
                    {
                        if (IsEditor() && IsWorkspaceSolution())
                        {
                            LoadWorkspaceAddin(false);
                        }
                        else
                        {
                            LoadMacros(false, m_strProject);
                        }
                    }
                    m_bIsDebugging = true;
                    OnVSTAMessage_TS(m_strProject, 4, false);
                }
                catch
                {
                    m_bIsDebugging = false;
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Cannot start multiple debug sessions.");
            }
        }

        /// <summary>
        /// Sends type 5 and then type 6. After an out-of-process session, unless shutdown is in
        /// progress, the add-in is reloaded in this process so it keeps running after the debugger
        /// detaches.
        /// </summary>
        void IExternalDebugHost.OnDebugStopping()
        {
            LogEntry("OnDebugStopping", null);
            OnVSTAMessage_TS(m_strProject, 5, true);
            if (!m_bdebugInProcess && m_bIsDebugging && !m_bIsShuttingDown)
            {
                if (IsWorkspaceSolution())
                {
                    LoadWorkspaceAddin(true);
                }
                else
                {
                    LoadMacros(true, m_strProject);
                }
            }
            OnVSTAMessage_TS(m_strProject, 6, false);
            m_bIsDebugging = false;
        }

        /// <summary>
        /// Finds and activates the add-in through the System.AddIn pipeline, then runs its three
        /// initialization stages in order. Returns null when no token matches or any step throws;
        /// the error is reported through AddinException, and an add-in already activated is shut
        /// down.
        /// </summary>
        private IEntryPoint LoadAddIn(string addInPath, string startUpClass, AddInProcess addInProcess)
        {
            // While a debugger is attached, each wait below polls up to 50 times at 100 ms, about
            // 5 seconds, between the initialization stages. Without a debugger the stages run back
            // to back.
            IEntryPoint obAddin = null;
            try
            {
                int nThreadCount = Process.GetCurrentProcess().Threads.Count;
                // Finds add-ins for the start-up class in the given assembly, using the default
                // pipeline path. Only the first token is activated, always with full trust.
                System.Collections.ObjectModel.Collection<AddInToken> tokens = AddInStore.FindAddIn(typeof(IEntryPoint), AddInStoreExtensions.DefaultPipelinePath, addInPath, startUpClass);
                if (tokens.Count == 0)
                {
                    return null;
                }
                // With no AddInProcess, the add-in is activated in this process. That includes a
                // null m_obMacroAddInProcess passed by the loaders.
                if (addInProcess == null)
                {
                    obAddin = tokens[0].Activate<IEntryPoint>(AddInSecurityLevel.FullTrust);
                }
                else
                {
                    obAddin = tokens[0].Activate<IEntryPoint>(addInProcess, AddInSecurityLevel.FullTrust);
                }
                obAddin.Initialize(m_ServiceProvider);
                int nRetries = 50;
                bool bThreadStarted = false;
                // Waits until at least two threads more than the starting count exist. With 10
                // threads at the start, it stops at 12.
                while (nRetries-- > 0 && Debugger.IsAttached)
                {
                    if (Process.GetCurrentProcess().Threads.Count >= nThreadCount + 2)
                    {
                        bThreadStarted = true;
                        break;
                    }
                    Thread.Sleep(100);
                }
                obAddin.InitializeDataBindings();
                nRetries = 50;
                // Then waits until the count drops back to one above the start (11 in that
                // example) after extra threads were seen. This stops when the wait times out.
                while (nRetries-- > 0 && Debugger.IsAttached)
                {
                    int nCurrentCount = Process.GetCurrentProcess().Threads.Count;
                    if (nCurrentCount == nThreadCount + 1 && bThreadStarted)
                    {
                        break;
                    }
                    if (nCurrentCount > nThreadCount + 1)
                    {
                        bThreadStarted = true;
                    }
                    Thread.Sleep(100);
                }
                obAddin.FinishInitialization();
                return obAddin;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                AddinException(addInPath, "Loading Addin", ex);
                if (obAddin != null)
                {
                    // An add-in that was already activated is shut down, so a failed
                    // initialization does not stay loaded.
                    AddInController.GetAddInController(obAddin).Shutdown();
                }
                return null;
            }
        }

        /// <summary>
        /// Starts the process only once. The ShuttingDown handler clears the field so a later call
        /// starts a new one.
        /// </summary>
        private void EnsureMacroAddInProcess()
        {
            if (m_obMacroAddInProcess != null)
            {
                return;
            }
            m_obMacroAddInProcess = new AddInProcess();
            m_obMacroAddInProcess.Start();
            m_obMacroAddInProcess.ShuttingDown += new EventHandler<CancelEventArgs>(MacroAddInProcessExiting);
        }

        /// <summary>
        /// Unloads the current workspace add-in, refreshes its bin copy from the build output and
        /// loads it, for example with start-up class "WorkspaceAddin.MyWorkspace". bInProc false
        /// targets the macro add-in process.
        /// </summary>
        private void LoadWorkspaceAddin(bool bInProc)
        {
            UnloadWorkspaceAddin();
            string strAssembly = UpdateMacroAddIn("Workspace", !bInProc);
            string strAssemblyName = Path.GetFileNameWithoutExtension(strAssembly);
            if (!bInProc)
            {
                m_WorkspaceAddin = LoadAddIn(strAssembly, strAssemblyName + ".MyWorkspace", m_obMacroAddInProcess);
            }
            else
            {
                m_WorkspaceAddin = LoadAddIn(strAssembly, strAssemblyName + ".MyWorkspace", null);
            }
            if (m_WorkspaceAddin != null)
            {
                // The controller is kept so UnloadWorkspaceAddin can shut the add-in down.
                m_WorkspaceAddInController = AddInController.GetAddInController(m_WorkspaceAddin);
            }
        }

        /// <summary>
        /// OnShutdown is skipped while debugging, and its errors are ignored. The controller is
        /// shut down and set to null, but m_WorkspaceAddin keeps its last value until the next load
        /// replaces it.
        /// </summary>
        private void UnloadWorkspaceAddin()
        {
            if (m_WorkspaceAddin != null)
            {
                if (!m_bIsDebugging)
                {
                    try
                    {
                        m_WorkspaceAddin.OnShutdown();
                    }
                    catch
                    {
                    }
                }
                if (m_WorkspaceAddInController != null)
                {
                    m_WorkspaceAddInController.Shutdown();
                    m_WorkspaceAddInController = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// In the editor only the bin copy is refreshed and the result is false. In the runtime the
        /// project's add-in is unloaded, refreshed and loaded again from the copy, with start-up
        /// class "&lt;name&gt;.ThisProject". The result is true when loading succeeded and the
        /// add-in was recorded.
        /// </summary>
        private bool LoadMacros(bool bInProc, string strGuid)
        {
            if (IsEditor())
            {
                UpdateMacroAddIn(strGuid, !bInProc);
                return false;
            }
            UnloadProjectAddin(strGuid);
            string strAssembly = UpdateMacroAddIn(strGuid, !bInProc);
            if (File.Exists(strAssembly))
            {
                IEntryPoint obAddin = null;
                string strStartUpClass = Path.GetFileNameWithoutExtension(strAssembly) + ".ThisProject";
                if (bInProc)
                {
                    obAddin = LoadAddIn(strAssembly, strStartUpClass, null);
                }
                else
                {
                    obAddin = LoadAddIn(strAssembly, strStartUpClass, m_obMacroAddInProcess);
                }
                if (obAddin != null)
                {
                    AddInController obController = AddInController.GetAddInController(obAddin);
                    SaveProjectAddInInformation(obAddin, strGuid, !bInProc, strAssembly, obController);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ProjectAddInInfo is a value type, so the list holds copies. bDebugging records that the
        /// add-in was loaded for out-of-process debugging.
        /// </summary>
        private void SaveProjectAddInInformation(IEntryPoint obAddin, string strGuid, bool bDebug, string strAssembly, AddInController in_AddInController)
        {
            ProjectAddInInfo info = default(ProjectAddInInfo);
            info.obAddin = obAddin;
            info.strguid = strGuid;
            info.bDebugging = bDebug;
            info.strAssembly = strAssembly;
            info.theAddInController = in_AddInController;
            m_ProjectInfoList.Add(info);
        }

        /// <summary>
        /// Copies the chosen build output, bin\Debug or bin\Release, into the add-in's plain bin
        /// folder and returns the DLL path there. Add-ins are always loaded from this copy, so the
        /// IDE can rebuild into the output folder while the copy is in use.
        /// </summary>
        private string UpdateMacroAddIn(string strAddin, bool bForDebug)
        {
            LogEntry("=========== UpdateMacroAddIn ===========", null);
            string strFolder = "";
            string strOutput = m_bIsConfDebug ? "\\bin\\Debug" : "\\bin\\Release";
            string strAddinName = "";
            if (!IsWorkspaceAddin(strAddin))
            {
                // GetzenOnProject returns null for an unknown GUID, so the GUID must belong to a
                // loaded project.
                strFolder = GetzenOnProject(strAddin).get_ModulePath(zenOn.tpModulePaths.tpPathVsta);
                string strLanguageFolder = m_bIsUsingVB ? "VSTA\\VBNet" : "VSTA\\CSharp";
                strFolder = Path.Combine(strFolder, strLanguageFolder);
                strAddinName = "\\ProjectAddin";
            }
            else
            {
                strFolder = m_obApplication.get_zenOnPath(zenOn.tpZenPathType.tpWorkspacePath);
                string strLanguageFolder = m_bWSPIsUsingVB ? "VSTAWorkspace\\VBNet" : "VSTAWorkspace\\CSharp";
                strFolder = Path.Combine(strFolder, strLanguageFolder);
                strAddinName = "\\WorkspaceAddin";
            }
            // For a C# project this gives <vsta
            // path>\VSTA\CSharp\ProjectAddin\bin\ProjectAddin.dll, next to the
            // ProjectAddin\bin\Debug or bin\Release output it is copied from.
            string strDll = string.Concat(strFolder, strAddinName, "\\bin", strAddinName, ".dll");
            string strPdb = string.Concat(strFolder, strAddinName, "\\bin", strAddinName, ".pdb");
            // The old DLL and PDB are deleted with retries first, because they may still be locked
            // for a short time after an unload.
            if (File.Exists(strDll))
            {
                DeleteAssembly(strDll);
            }
            if (File.Exists(strPdb))
            {
                DeleteAssembly(strPdb);
            }
            Tools.CopyDirectory(string.Concat(strFolder, strAddinName, strOutput), string.Concat(strFolder, strAddinName, "\\bin"));
            LogEntry("=========== UpdateMacroAddIn(END) ===========", null);
            return strDll;
        }

        /// <summary>
        /// Detaches the handler and clears the field, so EnsureMacroAddInProcess starts a new
        /// process next time.
        /// </summary>
        private void MacroAddInProcessExiting(object sender, CancelEventArgs args)
        {
            m_obMacroAddInProcess.ShuttingDown -= new EventHandler<CancelEventArgs>(MacroAddInProcessExiting);
            m_obMacroAddInProcess = null;
        }

        /// <summary>
        /// Returns the first entry with an equal GUID. Without a match, Info is the default value
        /// and the result is false.
        /// </summary>
        private bool GetProjectAddinInfo(string strGuid, out ProjectAddInInfo Info)
        {
            foreach (ProjectAddInInfo info in m_ProjectInfoList)
            {
                if (info.strguid == strGuid)
                {
                    Info = info;
                    return true;
                }
            }
            Info = default(ProjectAddInInfo);
            return false;
        }

        /// <summary>
        /// An empty GUID unloads every project add-in. Any other GUID unloads just that entry.
        /// OnShutdown is skipped for an add-in under debugging, because the debug session has
        /// already stopped it. The result is true when an add-in was unloaded.
        /// </summary>
        private bool UnloadProjectAddin(string strGuid)
        {
            bool bResult = false;
            try
            {
                // The unload-all branch uses each entry's own bDebugging flag to decide whether to
                // call OnShutdown. The single-GUID branch uses the global m_bIsDebugging instead.
                if (strGuid.Length == 0 && m_ProjectInfoList.Count > 0)
                {
                    LogEntry("UnloadProjectAddin:" + strGuid + " unload all Addins.", null);
                    foreach (ProjectAddInInfo info in m_ProjectInfoList)
                    {
                        if (info.obAddin != null)
                        {
                            if (!info.bDebugging)
                            {
                                try
                                {
                                    info.obAddin.OnShutdown();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            AddInController.GetAddInController(info.obAddin).Shutdown();
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            // Deleting the bin copy after shutdown lets the next UpdateMacroAddIn
                            // write a new copy.
                            DeleteAssembly(info.strAssembly);
                        }
                    }
                    m_ProjectInfoList.Clear();
                    bResult = true;
                }
                else
                {
                    ProjectAddInInfo info;
                    if (GetProjectAddinInfo(strGuid, out info) && info.obAddin != null)
                    {
                        if (!m_bIsDebugging)
                        {
                            try
                            {
                                info.obAddin.OnShutdown();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        AddInController.GetAddInController(info.obAddin).Shutdown();
                        DeleteAssembly(info.strAssembly);
                        // Remove matches by value equality of the struct, so it removes the first
                        // entry equal to the copy found above.
                        m_ProjectInfoList.Remove(info);
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the unload and is logged. The garbage collections below still
                // run, and the result says whether anything was unloaded before the failure.
                LogEntry("Exception in UnloadProjectAddin:Guid=" + strGuid, ex);
            }
            Tools.LoadedAssemblies();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return bResult;
        }

        /// <summary>
        /// Tries the delete up to 51 times (retry counts 0 to 50). Between tries it collects
        /// garbage, runs finalizers and sleeps 100 ms, about 5 seconds in all. The result is false
        /// when the file is missing or stays locked. The retry count is always logged.
        /// </summary>
        private bool DeleteAssembly(string strAssembly)
        {
            int nRetries = 0;
            bool bDeleted = false;
            if (File.Exists(strAssembly))
            {
                while (!bDeleted && nRetries <= 50)
                {
                    try
                    {
                        File.Delete(strAssembly);
                        bDeleted = true;
                    }
                    catch (IOException)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        Thread.Sleep(100);
                        nRetries++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        Thread.Sleep(100);
                        nRetries++;
                    }
                }
            }
            LogEntry("DeleteAssembly, deleting assembly:Retry#" + nRetries.ToString(), null);
            return bDeleted;
        }

        /// <summary>
        /// Adds a project to the open DTE solution from the registered template "Workspace
        /// Template&lt;version&gt;.zip" or "Project Template&lt;version&gt;.zip" in the chosen
        /// language. A missing template throws FileNotFoundException, which ShowIde catches.
        /// </summary>
        private void CreateNewMacroProject(zenOn.Project obProject)
        {
            string strVersion = m_obApplication.VersionNumber.ToString();
            EnvDTE80.Solution2 solution = (EnvDTE80.Solution2)m_dte.Solution;
            string strProjectFolder = GetProjectFolder(obProject);
            string strProjectFile = GetProjectFileLocation(obProject);
            string strLanguage = "";
            string strTemplate = "";
            if (obProject == null)
            {
                strLanguage = m_bWSPIsUsingVB ? "VisualBasic" : "CSharp";
                strTemplate = solution.GetProjectTemplate("Workspace Template" + strVersion + ".zip", strLanguage);
            }
            else
            {
                strLanguage = m_bIsUsingVB ? "VisualBasic" : "CSharp";
                strTemplate = solution.GetProjectTemplate("Project Template" + strVersion + ".zip", strLanguage);
            }
            if (string.IsNullOrEmpty(strTemplate))
            {
                throw new FileNotFoundException("The required template has not been registered!");
            }
            m_dte.Solution.AddFromTemplate(strTemplate, strProjectFolder, Path.GetFileNameWithoutExtension(strProjectFile), true);
            if (obProject == null)
            {
                // For the workspace, the project itself is not looked up: m_strProject becomes
                // "Workspace" and m_MacroProject stays null.
                SetMacroProject(null);
                return;
            }
            foreach (EnvDTE.Project project in m_dte.Solution.Projects)
            {
                if (string.Compare(project.FileName, strProjectFile, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // New project add-ins start with an empty post-build event, and their cookie
                    // is set to the project GUID.
                    project.Properties.Item("PostBuildEvent").Value = "";
                    SetPrjCookie(project, obProject);
                    SetMacroProject(project);
                }
            }
        }

        /// <summary>
        /// Matches the host item by DisplayName (SetMacroProject matches by Identifier) and
        /// rewrites its cookie to the project GUID when it differs, logging the old and new values.
        /// </summary>
        private void SetPrjCookie(EnvDTE.Project DTEProject, zenOn.Project zenOnProject)
        {
            IVstaHostAdapter hostAdapter = (IVstaHostAdapter)DTEProject.get_Extender("VSTAHostAdapter2007");
            foreach (IVstaProjectHostItem hostItem in hostAdapter.ProjectHostItems)
            {
                if (hostItem.ProgrammingModelHostItem.DisplayName == m_strProjectStartUpClass)
                {
                    string strGuid = GetProjectGuidSafe(zenOnProject);
                    if (hostItem.ProgrammingModelHostItem.Cookie != strGuid)
                    {
                        LogEntry(string.Concat("The Cookie for Project:", zenOnProject.Name, " has been modified from (", hostItem.ProgrammingModelHostItem.Cookie, ") to (", strGuid, ")."), null);
                        hostItem.ProgrammingModelHostItem.Cookie = strGuid;
                    }
                }
            }
        }

        /// <summary>
        /// Registers this object with ExternalDebugging only once. Each time, it points the
        /// project's debug settings at zenone32.exe for the workspace solution or zenrt32.exe
        /// otherwise, with /vstaHostDebugUri:"&lt;uri&gt;" as argument.
        /// </summary>
        private void RegisterAsDebugHost()
        {
            IVstaHostAdapter hostAdapter = (IVstaHostAdapter)m_MacroProject.get_Extender("VSTAHostAdapter2007");
            if (!m_bIsDebugHostRegistered)
            {
                m_strHostDebugUri = ExternalDebugging.RegisterExternalDebugHost(this, "zenOn");
                m_bIsDebugHostRegistered = true;
            }
            string strArguments = string.Concat("/vstaHostDebugUri:\"", m_strHostDebugUri, "\"");
            string strExecutable = IsWorkspaceSolution() ? "zenone32.exe" : "zenrt32.exe";
            hostAdapter.SetDebugInfo(strExecutable, strArguments, "");
        }

        /// <summary>
        /// Returns "Workspace", the project GUID of the open solution, or an empty string when none
        /// is open.
        /// </summary>
        public string CurrentAddin()
        {
            using (new COMUSED(this))
            {
                return m_strProject;
            }
        }

        /// <summary>
        /// Shows the IDE with the wanted solution. If the workspace solution, or this project's
        /// solution, is already open, the build settings are refreshed and the window is shown.
        /// Otherwise the open solution is closed and the wanted one is opened, or created first.
        /// </summary>
        public bool ShowIde(zenOn.Project obProject)
        {
            using (new COMUSED(this))
            {
                EnsureIDE();
                if (obProject == null && IsWorkspaceSolution())
                {
                    UpdateBuildSettings();
                    m_dte.MainWindow.Visible = true;
                    return true;
                }
                string strProxyVersion = GetProxyVersion(obProject);
                if (obProject != null)
                {
                    string strGuid = GetProjectGuidSafe(obProject);
                    if (strGuid == m_strProject)
                    {
                        UpdateBuildSettings();
                        m_dte.MainWindow.Visible = true;
                        return true;
                    }
                }
                CloseCurrentSolution();
                string strSolutionFile = GetSolutionFileLocation(obProject);
                if (File.Exists(strSolutionFile))
                {
                    string strProjectFile = GetProjectFileLocation(obProject);
                    UpdateProxyReference(strProxyVersion, strProjectFile);
                    m_dte.MainWindow.Visible = true;
                    m_dte.Solution.Open(strSolutionFile);
                    // Only the project whose file path matches, ignoring case, becomes the macro
                    // project.
                    foreach (EnvDTE.Project project in m_dte.Solution.Projects)
                    {
                        if (string.Compare(project.FileName, strProjectFile, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            SetMacroProject(project);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // After creating the project, CloseIde saves and closes it and resets
                        // m_strProject. The recursive call then finds the new solution file and
                        // opens it normally.
                        CreateNewMacroProject(obProject);
                        CloseIde();
                        return ShowIde(obProject);
                    }
                    catch (FileNotFoundException)
                    {
                        System.Windows.Forms.MessageBox.Show("Error: Unable to create macro project. Is the correct project template installed?", "VstaIDE", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                        // Without a template the IDE is shut down and dropped, so the next call
                        // must start a new one.
                        m_dte.Quit();
                        m_dte = null;
                        return false;
                    }
                }
            }
            // Reached after an existing solution was opened. The settings are applied to the macro
            // project that was just set.
            UpdateBuildSettings();
            m_dte.MainWindow.Visible = true;
            return true;
        }

        public bool Compile(zenOn.Project obProject)
        {
            using (new COMUSED(this))
            {
                // Builds without showing the IDE. A solution folder that does not exist yet is
                // created from the template first.
                return CompileAddin(obProject, false, true, false);
            }
        }

        /// <summary>
        /// Forces the solution onto the Release configuration, creating it if missing, even for
        /// debug builds. The debug or release difference comes from the project settings set below.
        /// It needs an open IDE and a non-null m_MacroProject.
        /// </summary>
        private void UpdateBuildSettings()
        {
            if (m_dte.Solution != null)
            {
                EnvDTE.SolutionBuild solutionBuild = m_dte.Solution.SolutionBuild;
                EnvDTE.SolutionConfigurations configurations = solutionBuild.SolutionConfigurations;
                EnvDTE.SolutionConfiguration configuration = null;
                string strConfigName = "Release";
                // For example, with m_bIsConfDebug true the output path is bin\Debug\ and
                // DefineConstants is "DEBUG;TRACE;". Otherwise they are bin\Release\ and an empty
                // string.
                string strOutputPath = m_bIsConfDebug ? "bin\\Debug\\" : "bin\\Release\\";
                foreach (EnvDTE.SolutionConfiguration current in configurations)
                {
                    if (current.Name == strConfigName)
                    {
                        configuration = current;
                        break;
                    }
                }
                if (configuration == null)
                {
                    LogEntry("Build Configuration:" + strConfigName + " not Found!", null);
                    configurations.Add(strConfigName, null, true);
                    configuration = configurations.Item(strConfigName);
                }
                if (configuration != null && solutionBuild.ActiveConfiguration.Name != configuration.Name)
                {
                    LogEntry("Build Configuration set to:" + strConfigName + "(" + configuration.Name + ")", null);
                    configuration.Activate();
                }
                // The assembly name is reset to WorkspaceAddin or ProjectAddin, because
                // UpdateMacroAddIn and the loaders expect exactly these DLL names.
                string strAssemblyName = IsWorkspaceAddin(m_strProject) ? "WorkspaceAddin" : "ProjectAddin";
                string strCurrent = m_MacroProject.Properties.Item("AssemblyName").Value.ToString();
                if (strCurrent != strAssemblyName)
                {
                    m_MacroProject.Properties.Item("AssemblyName").Value = strAssemblyName;
                    LogEntry("Build Configuration 'AssemblyName' set from:" + strCurrent + " to:" + strAssemblyName, null);
                }
                EnvDTE.Properties activeProperties = m_MacroProject.ConfigurationManager.ActiveConfiguration.Properties;
                strCurrent = activeProperties.Item("OutputPath").Value.ToString();
                if (strCurrent != strOutputPath)
                {
                    activeProperties.Item("OutputPath").Value = strOutputPath;
                    LogEntry("Build Configuration 'OutputPath' set from:" + strCurrent + " to:" + strOutputPath, null);
                }
                // VB projects take the properties DefineDebug and DefineTrace. Other languages get
                // the DefineConstants string instead.
                if (m_MacroProject.CodeModel.Language == EnvDTE.CodeModelLanguageConstants.vsCMLanguageVB)
                {
                    bool bCurrent = (bool)activeProperties.Item("DefineDebug").Value;
                    if (bCurrent != m_bIsConfDebug)
                    {
                        activeProperties.Item("DefineDebug").Value = m_bIsConfDebug;
                        LogEntry("Build Configuration 'DefineDebug' set from:" + bCurrent.ToString() + " to:" + m_bIsConfDebug.ToString(), null);
                    }
                    bCurrent = (bool)activeProperties.Item("DefineTrace").Value;
                    if (bCurrent != m_bIsConfDebug)
                    {
                        activeProperties.Item("DefineTrace").Value = m_bIsConfDebug;
                        LogEntry("Build Configuration 'DefineTrace' set from:" + bCurrent.ToString() + " to:" + m_bIsConfDebug.ToString(), null);
                    }
                }
                else
                {
                    string strConstants = m_bIsConfDebug ? "DEBUG;TRACE;" : "";
                    strCurrent = activeProperties.Item("DefineConstants").Value.ToString();
                    if (strCurrent != strConstants)
                    {
                        activeProperties.Item("DefineConstants").Value = strConstants;
                        LogEntry("Build Configuration 'DefineConstants' set from:" + strCurrent + " to:" + strConstants, null);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the expected project name, WorkspaceAddin or ProjectAddin, when it was renamed
        /// in the IDE.
        /// </summary>
        private void CorrectProjectName()
        {
            if (m_MacroProject != null)
            {
                string strName = m_MacroProject.Name;
                string strExpected = IsWorkspaceAddin(m_strProject) ? "WorkspaceAddin" : "ProjectAddin";
                if (strExpected != strName)
                {
                    m_MacroProject.Name = strExpected;
                }
            }
        }

        /// <summary>
        /// Marks that the next build-done event should reload add-ins.
        /// </summary>
        private void m_BuildEvents_OnBuildBegin(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            m_bUpdateRequired = true;
        }

        /// <summary>
        /// Drops the DTE references as the IDE shuts down, so the null checks on m_dte treat the
        /// IDE as gone.
        /// </summary>
        private void dteEvents_OnBeginShutdown()
        {
            m_dteEvents = null;
            m_dte = null;
        }

        /// <summary>
        /// Sends type 2. When LastBuildInfo is 0, meaning no project failed, it sends type 7,
        /// reloads the built add-in in this process and sends type 8. The flag is cleared in either
        /// case.
        /// </summary>
        private void BuildEvents_OnBuildDone(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            if (m_bUpdateRequired)
            {
                OnVSTAMessage_TS(m_strProject, 2, true);
                if (m_dte.Solution.SolutionBuild.LastBuildInfo == 0)
                {
                    OnVSTAMessage_TS(m_strProject, 7, true);
                    if (IsWorkspaceSolution())
                    {
                        LoadWorkspaceAddin(true);
                    }
                    else
                    {
                        LoadMacros(true, m_strProject);
                    }
                    OnVSTAMessage_TS(m_strProject, 8, false);
                }
                m_bUpdateRequired = false;
            }
        }

        /// <summary>
        /// Built once: a host item provider for the application and a host type map provider, held
        /// in one service container.
        /// </summary>
        private void InstantiateServiceProvider()
        {
            if (m_ServiceProvider == null)
            {
                IHostItemProvider hostItemProvider = new HostItemProvider(m_obApplication);
                ITypeMapProvider typeMapProvider = new Microsoft.VisualStudio.Tools.Applications.HostTypeMapProvider.HostTypeMapProvider();
                ServiceContainer container = new ServiceContainer();
                container.AddService(typeof(IHostItemProvider), hostItemProvider);
                container.AddService(typeof(ITypeMapProvider), typeMapProvider);
                m_ServiceProvider = container;
            }
        }
    }
}
