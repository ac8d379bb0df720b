// Plain stand-in for the VSTA IDE: VSTADTEProviderClass hands out an EnvDTE.DTE, with no window, that
// creates the host's add-in solutions from its templates, opens and closes them, edits their project
// files and builds their C# projects through CodeDom and their VB projects with the Visual Basic
// compiler. Members that nothing calls throw.
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CSharp;
using Microsoft.VisualStudio.Tools.Applications.DesignTime.Interop;

namespace VSTADTEProvider.Interop
{
    public class VSTADTEProviderClass
    {
        /// <summary>
        /// Both arguments are ignored, and each call returns a new Ide with no window or IDE
        /// process behind it, whereas the VSTA provider hands out the automation object of a VSTA
        /// IDE.
        /// </summary>
        public DTE GetDTE(string bstrHostID, uint dwTimeout)
        {
            return new Ide();
        }
    }

    /// <summary>
    /// The IDE with its main window, its events and its debugger.
    /// </summary>
    internal class Ide : DTE, Window, Events, BuildEvents, DTEEvents, Debugger
    {
        internal static readonly string ProgramFolder = Path.GetDirectoryName(new Uri(typeof(Ide).Assembly.CodeBase).LocalPath);
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/developer/msbuild/2003";
        private readonly IdeSolution m_Solution;

        public Ide()
        {
            m_Solution = new IdeSolution(this);
        }

        public event _dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin;

        public event _dispBuildEvents_OnBuildDoneEventHandler OnBuildDone;

        public event _dispDTEEvents_OnBeginShutdownEventHandler OnBeginShutdown;

        public Window MainWindow => this;

        /// <summary>
        /// Visible is only stored and nothing is shown, unlike Visual Studio, where setting
        /// MainWindow.Visible shows the IDE window.
        /// </summary>
        public bool Visible { get; set; }

        public Solution Solution => m_Solution;

        /// <summary>
        /// The stand-in never debugs, so it is always in design mode and Stop has nothing to end.
        /// </summary>
        public vsIDEMode Mode => vsIDEMode.vsIDEModeDesign;

        public Debugger Debugger => this;

        public Events Events => this;

        public BuildEvents BuildEvents => this;

        public DTEEvents DTEEvents => this;

        /// <summary>
        /// The path as the host wrote it, with its backslashes turned into this system's separator.
        /// </summary>
        internal static string Local(string strPath) => strPath.Replace('\\', Path.DirectorySeparatorChar);

        /// <summary>
        /// Does nothing here, while EnvDTE's Debugger.Stop ends the debugging session.
        /// </summary>
        public void Stop(bool WaitForDesignMode)
        {
        }

        /// <summary>
        /// Only raises OnBeginShutdown; unlike EnvDTE's Quit, which closes the IDE, this object and
        /// its open solution stay usable afterwards.
        /// </summary>
        public void Quit()
        {
            OnBeginShutdown?.Invoke();
        }

        internal void RaiseBuildBegin() => OnBuildBegin?.Invoke(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);

        internal void RaiseBuildDone() => OnBuildDone?.Invoke(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);

        Document DTE.ActiveDocument { get => throw new NotImplementedException(); }
        object DTE.ActiveSolutionProjects { get => throw new NotImplementedException(); }
        Window DTE.ActiveWindow { get => throw new NotImplementedException(); }
        AddIns DTE.AddIns { get => throw new NotImplementedException(); }
        DTE DTE.Application { get => throw new NotImplementedException(); }
        object DTE.CommandBars { get => throw new NotImplementedException(); }
        string DTE.CommandLineArguments { get => throw new NotImplementedException(); }
        Commands DTE.Commands { get => throw new NotImplementedException(); }
        ContextAttributes DTE.ContextAttributes { get => throw new NotImplementedException(); }
        DTE DTE.DTE { get => throw new NotImplementedException(); }
        vsDisplay DTE.DisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Documents DTE.Documents { get => throw new NotImplementedException(); }
        string DTE.Edition { get => throw new NotImplementedException(); }
        void DTE.ExecuteCommand(string CommandName, string CommandArgs) => throw new NotImplementedException();
        string DTE.FileName { get => throw new NotImplementedException(); }
        Find DTE.Find { get => throw new NotImplementedException(); }
        string DTE.FullName { get => throw new NotImplementedException(); }
        object DTE.GetObject(string Name) => throw new NotImplementedException();
        Globals DTE.Globals { get => throw new NotImplementedException(); }
        bool DTE.get_IsOpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        ItemOperations DTE.ItemOperations { get => throw new NotImplementedException(); }
        wizardResult DTE.LaunchWizard(string VSZFile, ref object[] ContextParams) => throw new NotImplementedException();
        int DTE.LocaleID { get => throw new NotImplementedException(); }
        Macros DTE.Macros { get => throw new NotImplementedException(); }
        DTE DTE.MacrosIDE { get => throw new NotImplementedException(); }
        string DTE.Name { get => throw new NotImplementedException(); }
        ObjectExtenders DTE.ObjectExtenders { get => throw new NotImplementedException(); }
        Window DTE.OpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        Properties DTE.get_Properties(string Category, string Page) => throw new NotImplementedException();
        string DTE.RegistryRoot { get => throw new NotImplementedException(); }
        string DTE.SatelliteDllPath(string Path, string Name) => throw new NotImplementedException();
        SelectedItems DTE.SelectedItems { get => throw new NotImplementedException(); }
        SourceControl DTE.SourceControl { get => throw new NotImplementedException(); }
        StatusBar DTE.StatusBar { get => throw new NotImplementedException(); }
        bool DTE.SuppressUI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        UndoContext DTE.UndoContext { get => throw new NotImplementedException(); }
        bool DTE.UserControl { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string DTE.Version { get => throw new NotImplementedException(); }
        WindowConfigurations DTE.WindowConfigurations { get => throw new NotImplementedException(); }
        Windows DTE.Windows { get => throw new NotImplementedException(); }
        Breakpoints Debugger.AllBreakpointsLastHit { get => throw new NotImplementedException(); }
        void Debugger.Break(bool WaitForBreakMode) => throw new NotImplementedException();
        Breakpoint Debugger.BreakpointLastHit { get => throw new NotImplementedException(); }
        Breakpoints Debugger.Breakpoints { get => throw new NotImplementedException(); }
        dbgDebugMode Debugger.CurrentMode { get => throw new NotImplementedException(); }
        Process Debugger.CurrentProcess { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Program Debugger.CurrentProgram { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        StackFrame Debugger.CurrentStackFrame { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Thread Debugger.CurrentThread { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        DTE Debugger.DTE { get => throw new NotImplementedException(); }
        Processes Debugger.DebuggedProcesses { get => throw new NotImplementedException(); }
        void Debugger.DetachAll() => throw new NotImplementedException();
        void Debugger.ExecuteStatement(string Statement, int Timeout, bool TreatAsExpression) => throw new NotImplementedException();
        Expression Debugger.GetExpression(string ExpressionText, bool UseAutoExpandRules, int Timeout) => throw new NotImplementedException();
        void Debugger.Go(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        bool Debugger.HexDisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        bool Debugger.HexInputMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Languages Debugger.Languages { get => throw new NotImplementedException(); }
        dbgEventReason Debugger.LastBreakReason { get => throw new NotImplementedException(); }
        Processes Debugger.LocalProcesses { get => throw new NotImplementedException(); }
        DTE Debugger.Parent { get => throw new NotImplementedException(); }
        void Debugger.RunToCursor(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        void Debugger.SetNextStatement() => throw new NotImplementedException();
        void Debugger.StepInto(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        void Debugger.StepOut(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        void Debugger.StepOver(bool WaitForBreakOrEnd) => throw new NotImplementedException();
        void Debugger.TerminateAll() => throw new NotImplementedException();
        CommandBarEvents Events.get_CommandBarEvents(object CommandBarControl) => throw new NotImplementedException();
        CommandEvents Events.get_CommandEvents(string Guid, int ID) => throw new NotImplementedException();
        DebuggerEvents Events.DebuggerEvents { get => throw new NotImplementedException(); }
        DocumentEvents Events.get_DocumentEvents(Document Document) => throw new NotImplementedException();
        FindEvents Events.FindEvents { get => throw new NotImplementedException(); }
        object Events.GetObject(string Name) => throw new NotImplementedException();
        ProjectItemsEvents Events.MiscFilesEvents { get => throw new NotImplementedException(); }
        OutputWindowEvents Events.get_OutputWindowEvents(string Pane) => throw new NotImplementedException();
        SelectionEvents Events.SelectionEvents { get => throw new NotImplementedException(); }
        SolutionEvents Events.SolutionEvents { get => throw new NotImplementedException(); }
        ProjectItemsEvents Events.SolutionItemsEvents { get => throw new NotImplementedException(); }
        TaskListEvents Events.get_TaskListEvents(string Filter) => throw new NotImplementedException();
        TextEditorEvents Events.get_TextEditorEvents(TextDocument TextDocumentFilter) => throw new NotImplementedException();
        WindowEvents Events.get_WindowEvents(Window WindowFilter) => throw new NotImplementedException();
        void Window.Activate() => throw new NotImplementedException();
        void Window.Attach(System.IntPtr lWindowHandle) => throw new NotImplementedException();
        bool Window.AutoHides { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string Window.Caption { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        void Window.Close(vsSaveChanges SaveChanges) => throw new NotImplementedException();
        Windows Window.Collection { get => throw new NotImplementedException(); }
        ContextAttributes Window.ContextAttributes { get => throw new NotImplementedException(); }
        DTE Window.DTE { get => throw new NotImplementedException(); }
        void Window.Detach() => throw new NotImplementedException();
        Document Window.Document { get => throw new NotImplementedException(); }
        object Window.get_DocumentData(string bstrWhichData) => throw new NotImplementedException();
        System.IntPtr Window.HWnd { get => throw new NotImplementedException(); }
        int Window.Height { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        bool Window.IsFloating { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string Window.Kind { get => throw new NotImplementedException(); }
        int Window.Left { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        bool Window.Linkable { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Window Window.LinkedWindowFrame { get => throw new NotImplementedException(); }
        LinkedWindows Window.LinkedWindows { get => throw new NotImplementedException(); }
        object Window.Object { get => throw new NotImplementedException(); }
        string Window.ObjectKind { get => throw new NotImplementedException(); }
        Project Window.Project { get => throw new NotImplementedException(); }
        ProjectItem Window.ProjectItem { get => throw new NotImplementedException(); }
        object Window.Selection { get => throw new NotImplementedException(); }
        void Window.SetFocus() => throw new NotImplementedException();
        void Window.SetKind(vsWindowType eKind) => throw new NotImplementedException();
        void Window.SetSelectionContainer(ref object[] Objects) => throw new NotImplementedException();
        void Window.SetTabPicture(object Picture) => throw new NotImplementedException();
        int Window.Top { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        vsWindowType Window.Type { get => throw new NotImplementedException(); }
        int Window.Width { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        vsWindowState Window.WindowState { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        event _dispBuildEvents_OnBuildProjConfigBeginEventHandler _dispBuildEvents_Event.OnBuildProjConfigBegin { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        event _dispBuildEvents_OnBuildProjConfigDoneEventHandler _dispBuildEvents_Event.OnBuildProjConfigDone { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        event _dispDTEEvents_ModeChangedEventHandler _dispDTEEvents_Event.ModeChanged { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        event _dispDTEEvents_OnMacrosRuntimeResetEventHandler _dispDTEEvents_Event.OnMacrosRuntimeReset { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        event _dispDTEEvents_OnStartupCompleteEventHandler _dispDTEEvents_Event.OnStartupComplete { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
    }

    /// <summary>
    /// A solution file lists its projects' files, as the host gave their paths.
    /// </summary>
    internal class IdeSolution : Solution, EnvDTE80.Solution2, Projects
    {
        private readonly List<IdeProject> m_Projects = new List<IdeProject>();
        private IdeSolutionBuild m_SolutionBuild;

        public IdeSolution(Ide ide)
        {
            Ide = ide;
        }

        internal Ide Ide { get; }

        internal IEnumerable<IdeProject> ProjectList => m_Projects;

        public bool IsOpen { get; private set; }

        public Projects Projects => this;

        public int Count => m_Projects.Count;

        public SolutionBuild SolutionBuild => m_SolutionBuild;

        public IEnumerator GetEnumerator() => m_Projects.GetEnumerator();

        /// <summary>
        /// Only lines beginning with Project( are read, and the project path is the sixth piece of
        /// the line split at quotes. In Project("{G}") = "Addin", "Addin\Addin.csproj", "{H}" the
        /// pieces run Project(, {G}, ) = , Addin, a comma, then Addin\Addin.csproj. Nothing else of
        /// the solution file is read, unlike Visual Studio. A new SolutionBuild is made on each
        /// open, so Debug is active again afterwards.
        /// </summary>
        public void Open(string FileName)
        {
            Close(false);
            foreach (string strLine in File.ReadAllLines(Ide.Local(FileName)).Where(line => line.StartsWith("Project(")))
            {
                m_Projects.Add(new IdeProject(strLine.Split('"')[5]));
            }
            m_SolutionBuild = new IdeSolutionBuild(this);
            IsOpen = true;
        }

        /// <summary>
        /// SaveFirst is ignored and nothing is written, whereas EnvDTE saves the solution first
        /// when it is true.
        /// </summary>
        public void Close(bool SaveFirst)
        {
            m_Projects.Clear();
            IsOpen = false;
        }

        /// <summary>
        /// The host's template of that name and language under ProjectTemplates, or "" when there is none.
        /// </summary>
        public string GetProjectTemplate(string TemplateName, string Language)
        {
            string strTemplate = Path.Combine(Ide.ProgramFolder, "ProjectTemplates", Language, TemplateName);
            return File.Exists(strTemplate) ? strTemplate : "";
        }

        /// <summary>
        /// Unpacks the template into the destination, names its project file after ProjectName, and
        /// opens a new solution of that name, saved in the destination's parent folder.
        /// </summary>
        public Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive)
        {
            // Exclusive is ignored, so the open solution is always replaced by a new one, whereas
            // EnvDTE adds the project to the open solution when Exclusive is false.
            string strFolder = Ide.Local(Destination).TrimEnd(Path.DirectorySeparatorChar);
            string strProjectFile = "";
            Directory.CreateDirectory(strFolder);
            using (ZipArchive template = ZipFile.OpenRead(FileName))
            {
                foreach (ZipArchiveEntry entry in template.Entries)
                {
                    string strName = entry.Name;
                    if (strName.EndsWith("proj"))
                    {
                        strName = ProjectName + Path.GetExtension(strName);
                        strProjectFile = Path.Combine(Destination, strName);
                    }
                    // Entries are written flat, by file name only and overwriting any existing
                    // file, and without the template parameter replacement that Visual Studio
                    // applies.
                    entry.ExtractToFile(Path.Combine(strFolder, strName), true);
                }
            }
            string strSolution = Path.Combine(Path.GetDirectoryName(strFolder), ProjectName + ".sln");
            File.WriteAllText(strSolution, "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"" + ProjectName + "\", \"" + strProjectFile + "\", \"{" + Guid.NewGuid().ToString().ToUpper() + "}\"\r\nEndProject\r\n");
            Open(strSolution);
            return m_Projects[0];
        }

        public DTE DTE { get => throw new NotImplementedException(); }
        public Project Item(object index) => throw new NotImplementedException();
        public string Kind { get => throw new NotImplementedException(); }
        public DTE Parent { get => throw new NotImplementedException(); }
        public Properties Properties { get => throw new NotImplementedException(); }
        public Project AddFromFile(string FileName, bool Exclusive) => throw new NotImplementedException();
        public AddIns AddIns { get => throw new NotImplementedException(); }
        public Project AddSolutionFolder(string Name) => throw new NotImplementedException();
        public void Create(string Destination, string Name) => throw new NotImplementedException();
        public string ExtenderCATID { get => throw new NotImplementedException(); }
        public object ExtenderNames { get => throw new NotImplementedException(); }
        public string FileName { get => throw new NotImplementedException(); }
        public ProjectItem FindProjectItem(string FileName) => throw new NotImplementedException();
        public string FullName { get => throw new NotImplementedException(); }
        public string GetProjectItemTemplate(string TemplateName, string Language) => throw new NotImplementedException();
        public Globals Globals { get => throw new NotImplementedException(); }
        public bool IsDirty { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string ProjectItemsTemplatePath(string ProjectKind) => throw new NotImplementedException();
        public void Remove(Project proj) => throw new NotImplementedException();
        public void SaveAs(string FileName) => throw new NotImplementedException();
        public bool Saved { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public object get_Extender(string extenderName) => throw new NotImplementedException();
        public string get_TemplatePath(string projectType) => throw new NotImplementedException();
    }

    /// <summary>
    /// The solution's build, with its configurations "Debug" (active when opened) and "Release".
    /// </summary>
    internal class IdeSolutionBuild : SolutionBuild, SolutionConfigurations
    {
        private readonly IdeSolution m_Solution;
        private readonly List<IdeSolutionConfiguration> m_Configurations = new List<IdeSolutionConfiguration>();

        public IdeSolutionBuild(IdeSolution solution)
        {
            m_Solution = solution;
            Add("Debug", null, true).Activate();
            Add("Release", null, true);
        }

        public SolutionConfiguration ActiveConfiguration { get; internal set; }

        public SolutionConfigurations SolutionConfigurations => this;

        public int LastBuildInfo { get; private set; }

        public IEnumerator GetEnumerator() => m_Configurations.GetEnumerator();

        /// <summary>
        /// The index is cast to string, so the one-based number that EnvDTE also accepts throws
        /// InvalidCastException here.
        /// </summary>
        public SolutionConfiguration Item(object index) => m_Configurations.FirstOrDefault(configuration => configuration.Name == (string)index);

        /// <summary>
        /// ExistingName and Propagate are ignored, so no settings are copied from an existing
        /// configuration as EnvDTE does.
        /// </summary>
        public SolutionConfiguration Add(string NewName, string ExistingName, bool Propagate)
        {
            IdeSolutionConfiguration configuration = new IdeSolutionConfiguration(this, NewName);
            m_Configurations.Add(configuration);
            return configuration;
        }

        /// <summary>
        /// LastBuildInfo is the number of projects that failed to build.
        /// </summary>
        public void Build(bool WaitForBuildToFinish)
        {
            m_Solution.Ide.RaiseBuildBegin();
            // Count evaluates every project, so all of them are compiled even after one fails. The
            // build always finishes before Build returns, whatever WaitForBuildToFinish says,
            // whereas EnvDTE returns at once when it is false.
            LastBuildInfo = m_Solution.ProjectList.Count(project => !project.Compile());
            m_Solution.Ide.RaiseBuildDone();
        }

        BuildDependencies SolutionBuild.BuildDependencies { get => throw new NotImplementedException(); }
        void SolutionBuild.BuildProject(string SolutionConfiguration, string ProjectUniqueName, bool WaitForBuildToFinish) => throw new NotImplementedException();
        vsBuildState SolutionBuild.BuildState { get => throw new NotImplementedException(); }
        void SolutionBuild.Clean(bool WaitForCleanToFinish) => throw new NotImplementedException();
        DTE SolutionBuild.DTE { get => throw new NotImplementedException(); }
        void SolutionBuild.Debug() => throw new NotImplementedException();
        void SolutionBuild.Deploy(bool WaitForDeployToFinish) => throw new NotImplementedException();
        Solution SolutionBuild.Parent { get => throw new NotImplementedException(); }
        void SolutionBuild.Run() => throw new NotImplementedException();
        object SolutionBuild.StartupProjects { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        int SolutionConfigurations.Count { get => throw new NotImplementedException(); }
        DTE SolutionConfigurations.DTE { get => throw new NotImplementedException(); }
        SolutionBuild SolutionConfigurations.Parent { get => throw new NotImplementedException(); }
    }

    internal class IdeSolutionConfiguration : SolutionConfiguration
    {
        private readonly IdeSolutionBuild m_SolutionBuild;

        public IdeSolutionConfiguration(IdeSolutionBuild solutionBuild, string strName)
        {
            m_SolutionBuild = solutionBuild;
            Name = strName;
        }

        public string Name { get; }

        public void Activate()
        {
            m_SolutionBuild.ActiveConfiguration = this;
        }

        SolutionConfigurations SolutionConfiguration.Collection { get => throw new NotImplementedException(); }
        DTE SolutionConfiguration.DTE { get => throw new NotImplementedException(); }
        void SolutionConfiguration.Delete() => throw new NotImplementedException();
        SolutionContexts SolutionConfiguration.SolutionContexts { get => throw new NotImplementedException(); }
    }

    /// <summary>
    /// A project, which is also its own active configuration and code model. Its properties and those
    /// of its configuration are the MSBuild properties in its project file.
    /// </summary>
    internal class IdeProject : Project, ConfigurationManager, Configuration, CodeModel
    {
        public IdeProject(string strFileName)
        {
            FileName = strFileName;
            Name = Path.GetFileNameWithoutExtension(Ide.Local(strFileName));
            Properties = new IdeProperties(strFileName);
        }

        public string FileName { get; }

        public string Name { get; set; }

        public Properties Properties { get; }

        public ConfigurationManager ConfigurationManager => this;

        public Configuration ActiveConfiguration => this;

        public CodeModel CodeModel => this;

        public string Language => FileName.EndsWith(".vbproj") ? CodeModelLanguageConstants.vsCMLanguageVB : CodeModelLanguageConstants.vsCMLanguageCSharp;

        public object get_Extender(string ExtenderName) => ExtenderName == "VSTAHostAdapter2007" ? new HostAdapter(FileName) : null;

        /// <summary>
        /// Compiles the Compile items into OutputPath\AssemblyName.dll, with each host item's cookie
        /// as the constant HostItemCookie of its class: C# through CodeDom, a .vbproj with the Visual
        /// Basic compiler. A reference is taken by its simple name from the program folder or the
        /// framework; one found in neither is skipped with a warning.
        /// </summary>
        internal bool Compile()
        {
            bool bVisualBasic = Language == CodeModelLanguageConstants.vsCMLanguageVB;
            string strFolder = Path.GetDirectoryName(Ide.Local(FileName));
            XDocument project = XDocument.Load(Ide.Local(FileName));
            // Takes the first element of that name anywhere in the file and ignores Condition
            // attributes, so, unlike MSBuild, the active configuration does not choose between the
            // Debug and Release property groups.
            Func<string, string> property = name => (string)project.Descendants(Ide.Ns + name).FirstOrDefault() ?? "";
            CompilerParameters parameters = new CompilerParameters();
            parameters.OutputAssembly = Path.Combine(strFolder, Ide.Local(property("OutputPath")), property("AssemblyName") + ".dll");
            string strDefines = property("DefineConstants").Trim(';');
            if (strDefines.Length > 0)
            {
                parameters.CompilerOptions = "/define:" + strDefines;
            }
            foreach (XElement reference in project.Descendants(Ide.Ns + "Reference"))
            {
                // Unlike MSBuild, neither HintPath nor the global assembly cache is consulted:
                // "System.Xml, Version=..." becomes System.Xml.dll, looked for first in the
                // program folder and then in the runtime directory.
                string strName = reference.Attribute("Include").Value.Split(',')[0] + ".dll";
                string strPath = new[] { Ide.ProgramFolder, RuntimeEnvironment.GetRuntimeDirectory() }.Select(folder => Path.Combine(folder, strName)).FirstOrDefault(File.Exists);
                if (strPath == null)
                {
                    Console.WriteLine("warning: the referenced component '" + strName + "' could not be found.");
                    continue;
                }
                parameters.ReferencedAssemblies.Add(strPath);
            }
            // Only Compile items become sources; other item types that MSBuild would build in,
            // such as embedded resources, are left out.
            List<string> files = project.Descendants(Ide.Ns + "Compile").Select(item => Path.Combine(strFolder, Ide.Local(item.Attribute("Include").Value))).ToList();
            List<string> sources = files.Select(File.ReadAllText).ToList();
            foreach (IVstaProjectHostItem hostItem in new HostAdapter(FileName).ProjectHostItems)
            {
                string strCookie = "\"" + hostItem.ProgrammingModelHostItem.Cookie + "\"";
                sources.Add(bVisualBasic
                    ? "Partial Class " + hostItem.ProgrammingModelHostItem.Identifier + "\nFriend Const HostItemCookie As String = " + strCookie + "\nEnd Class"
                    : "namespace " + property("RootNamespace") + " { partial class " + hostItem.ProgrammingModelHostItem.Identifier + " { internal const string HostItemCookie = " + strCookie + "; } }");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(parameters.OutputAssembly));
            if (bVisualBasic)
            {
                return CompileVisualBasic(parameters.OutputAssembly, parameters.ReferencedAssemblies.Cast<string>(), files, sources, property);
            }
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, sources.ToArray());
            foreach (CompilerError error in results.Errors)
            {
                Console.WriteLine(error.ToString());
            }
            return !results.Errors.HasErrors;
        }

        /// <summary>
        /// Builds as vbc does: mscorlib and the Visual Basic runtime referenced, RootNamespace as the
        /// root namespace, DEBUG and TRACE defined where DefineDebug and DefineTrace are true. The DLL
        /// is written only when there is no error.
        /// </summary>
        private static bool CompileVisualBasic(string strOutput, IEnumerable<string> references, List<string> files, List<string> sources, Func<string, string> property)
        {
            VisualBasicParseOptions parseOptions = new VisualBasicParseOptions(preprocessorSymbols: new[] { "Debug", "Trace" }
                .Where(name => property("Define" + name) == "true").Select(name => new KeyValuePair<string, object>(name.ToUpper(), true)));
            VisualBasicCompilation compilation = VisualBasicCompilation.Create(
                Path.GetFileNameWithoutExtension(strOutput),
                sources.Select((source, index) => VisualBasicSyntaxTree.ParseText(source, parseOptions, index < files.Count ? files[index] : "")),
                references.Concat(new[] { typeof(object).Assembly.Location, Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "Microsoft.VisualBasic.dll") }).Select(path => MetadataReference.CreateFromFile(path)),
                new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary, rootNamespace: property("RootNamespace")));
            using (MemoryStream assembly = new MemoryStream())
            {
                EmitResult result = compilation.Emit(assembly);
                foreach (Diagnostic diagnostic in result.Diagnostics.Where(diagnostic => diagnostic.Severity >= DiagnosticSeverity.Warning))
                {
                    Console.WriteLine(diagnostic.ToString());
                }
                if (result.Success)
                {
                    File.WriteAllBytes(strOutput, assembly.ToArray());
                }
                return result.Success;
            }
        }

        CodeAttribute CodeModel.AddAttribute(string Name, object Location, string Value, object Position) => throw new NotImplementedException();
        CodeClass CodeModel.AddClass(string Name, object Location, object Position, object Bases, object ImplementedInterfaces, vsCMAccess Access) => throw new NotImplementedException();
        CodeDelegate CodeModel.AddDelegate(string Name, object Location, object Type, object Position, vsCMAccess Access) => throw new NotImplementedException();
        CodeEnum CodeModel.AddEnum(string Name, object Location, object Position, object Bases, vsCMAccess Access) => throw new NotImplementedException();
        CodeFunction CodeModel.AddFunction(string Name, object Location, vsCMFunction Kind, object Type, object Position, vsCMAccess Access) => throw new NotImplementedException();
        CodeInterface CodeModel.AddInterface(string Name, object Location, object Position, object Bases, vsCMAccess Access) => throw new NotImplementedException();
        CodeNamespace CodeModel.AddNamespace(string Name, object Location, object Position) => throw new NotImplementedException();
        CodeStruct CodeModel.AddStruct(string Name, object Location, object Position, object Bases, object ImplementedInterfaces, vsCMAccess Access) => throw new NotImplementedException();
        CodeVariable CodeModel.AddVariable(string Name, object Location, object Type, object Position, vsCMAccess Access) => throw new NotImplementedException();
        CodeElements CodeModel.CodeElements { get => throw new NotImplementedException(); }
        CodeType CodeModel.CodeTypeFromFullName(string Name) => throw new NotImplementedException();
        CodeTypeRef CodeModel.CreateCodeTypeRef(object Type) => throw new NotImplementedException();
        DTE CodeModel.DTE { get => throw new NotImplementedException(); }
        bool CodeModel.IsCaseSensitive { get => throw new NotImplementedException(); }
        bool CodeModel.IsValidID(string Name) => throw new NotImplementedException();
        Project CodeModel.Parent { get => throw new NotImplementedException(); }
        void CodeModel.Remove(object Element) => throw new NotImplementedException();
        ConfigurationManager Configuration.Collection { get => throw new NotImplementedException(); }
        string Configuration.ConfigurationName { get => throw new NotImplementedException(); }
        DTE Configuration.DTE { get => throw new NotImplementedException(); }
        string Configuration.ExtenderCATID { get => throw new NotImplementedException(); }
        object Configuration.ExtenderNames { get => throw new NotImplementedException(); }
        bool Configuration.IsBuildable { get => throw new NotImplementedException(); }
        bool Configuration.IsDeployable { get => throw new NotImplementedException(); }
        bool Configuration.IsRunable { get => throw new NotImplementedException(); }
        object Configuration.Object { get => throw new NotImplementedException(); }
        OutputGroups Configuration.OutputGroups { get => throw new NotImplementedException(); }
        object Configuration.Owner { get => throw new NotImplementedException(); }
        string Configuration.PlatformName { get => throw new NotImplementedException(); }
        vsConfigurationType Configuration.Type { get => throw new NotImplementedException(); }
        Configurations ConfigurationManager.AddConfigurationRow(string NewName, string ExistingName, bool Propagate) => throw new NotImplementedException();
        Configurations ConfigurationManager.AddPlatform(string NewName, string ExistingName, bool Propagate) => throw new NotImplementedException();
        Configurations ConfigurationManager.ConfigurationRow(string Name) => throw new NotImplementedException();
        object ConfigurationManager.ConfigurationRowNames { get => throw new NotImplementedException(); }
        int ConfigurationManager.Count { get => throw new NotImplementedException(); }
        DTE ConfigurationManager.DTE { get => throw new NotImplementedException(); }
        void ConfigurationManager.DeleteConfigurationRow(string Name) => throw new NotImplementedException();
        void ConfigurationManager.DeletePlatform(string Name) => throw new NotImplementedException();
        System.Collections.IEnumerator ConfigurationManager.GetEnumerator() => throw new NotImplementedException();
        Configuration ConfigurationManager.Item(object index, string Platform) => throw new NotImplementedException();
        object ConfigurationManager.Parent { get => throw new NotImplementedException(); }
        Configurations ConfigurationManager.Platform(string Name) => throw new NotImplementedException();
        object ConfigurationManager.PlatformNames { get => throw new NotImplementedException(); }
        object ConfigurationManager.SupportedPlatforms { get => throw new NotImplementedException(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => throw new NotImplementedException();
        Projects Project.Collection { get => throw new NotImplementedException(); }
        DTE Project.DTE { get => throw new NotImplementedException(); }
        void Project.Delete() => throw new NotImplementedException();
        string Project.ExtenderCATID { get => throw new NotImplementedException(); }
        object Project.ExtenderNames { get => throw new NotImplementedException(); }
        string Project.FullName { get => throw new NotImplementedException(); }
        Globals Project.Globals { get => throw new NotImplementedException(); }
        bool Project.IsDirty { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string Project.Kind { get => throw new NotImplementedException(); }
        object Project.Object { get => throw new NotImplementedException(); }
        ProjectItem Project.ParentProjectItem { get => throw new NotImplementedException(); }
        ProjectItems Project.ProjectItems { get => throw new NotImplementedException(); }
        void Project.Save(string FileName) => throw new NotImplementedException();
        void Project.SaveAs(string NewFileName) => throw new NotImplementedException();
        bool Project.Saved { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string Project.UniqueName { get => throw new NotImplementedException(); }
    }

    internal class IdeProperties : Properties
    {
        private readonly string m_strProjectFile;

        public IdeProperties(string strProjectFile)
        {
            m_strProjectFile = strProjectFile;
        }

        /// <summary>
        /// Every name gives a property, read from the file only when its Value is used, whereas
        /// EnvDTE's Properties.Item throws for a name the project does not have.
        /// </summary>
        public Property Item(object index) => new IdeProperty(m_strProjectFile, (string)index);

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => throw new NotImplementedException();
        object Properties.Application { get => throw new NotImplementedException(); }
        int Properties.Count { get => throw new NotImplementedException(); }
        DTE Properties.DTE { get => throw new NotImplementedException(); }
        System.Collections.IEnumerator Properties.GetEnumerator() => throw new NotImplementedException();
        object Properties.Parent { get => throw new NotImplementedException(); }
    }

    /// <summary>
    /// An MSBuild property of the project file; "true" and "false" read as bool, and a missing one
    /// reads as "" and is added to the first PropertyGroup when set.
    /// </summary>
    internal class IdeProperty : Property
    {
        private readonly string m_strProjectFile;

        public IdeProperty(string strProjectFile, string strName)
        {
            m_strProjectFile = Ide.Local(strProjectFile);
            Name = strName;
        }

        public string Name { get; }

        public object Value
        {
            get
            {
                string strValue = (string)XDocument.Load(m_strProjectFile).Descendants(Ide.Ns + Name).FirstOrDefault() ?? "";
                bool bValue;
                return bool.TryParse(strValue, out bValue) ? (object)bValue : strValue;
            }
            set
            {
                XDocument project = XDocument.Load(m_strProjectFile);
                XElement element = project.Descendants(Ide.Ns + Name).FirstOrDefault();
                if (element == null)
                {
                    element = new XElement(Ide.Ns + Name);
                    project.Descendants(Ide.Ns + "PropertyGroup").First().Add(element);
                }
                element.Value = value is bool ? value.ToString().ToLower() : value.ToString();
                project.Save(m_strProjectFile);
            }
        }

        object Property.Application { get => throw new NotImplementedException(); }
        Properties Property.Collection { get => throw new NotImplementedException(); }
        DTE Property.DTE { get => throw new NotImplementedException(); }
        object Property.get_IndexedValue(object Index1, object Index2, object Index3, object Index4) => throw new NotImplementedException();
        void Property.set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object value) => throw new NotImplementedException();
        short Property.NumIndices { get => throw new NotImplementedException(); }
        object Property.Object { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        Properties Property.Parent { get => throw new NotImplementedException(); }
        void Property.let_Value(object lppvReturn) => throw new NotImplementedException();
    }

    /// <summary>
    /// The project's host items are its project file's HostItem entries; SetDebugInfo keeps its
    /// arguments there too, in a DebugInfo entry.
    /// </summary>
    internal class HostAdapter : IVstaHostAdapter
    {
        private readonly string m_strProjectFile;

        public HostAdapter(string strProjectFile)
        {
            m_strProjectFile = Ide.Local(strProjectFile);
        }

        public IEnumerable ProjectHostItems => XDocument.Load(m_strProjectFile).Descendants(Ide.Ns + "HostItem").Select(item => new HostItem(m_strProjectFile, item)).ToList();

        public void SetDebugInfo(string executable, string arguments, string workingDirectory)
        {
            XDocument project = XDocument.Load(m_strProjectFile);
            XElement extensions = project.Descendants(Ide.Ns + "ProjectExtensions").First();
            extensions.Elements(Ide.Ns + "DebugInfo").Remove();
            extensions.Add(new XElement(Ide.Ns + "DebugInfo", new XAttribute("ExeName", executable), new XAttribute("CommandLine", arguments), new XAttribute("WorkingDirectory", workingDirectory)));
            project.Save(m_strProjectFile);
        }
    }

    internal class HostItem : IVstaProjectHostItem, IVstaProgrammingModelHostItem
    {
        private readonly string m_strProjectFile;
        private string m_strCookie;

        public HostItem(string strProjectFile, XElement item)
        {
            m_strProjectFile = strProjectFile;
            Identifier = (string)item.Attribute("Identifier");
            DisplayName = (string)item.Attribute("DisplayName");
            m_strCookie = (string)item.Attribute("Cookie");
        }

        public IVstaProgrammingModelHostItem ProgrammingModelHostItem => this;

        public string Identifier { get; }

        public string DisplayName { get; }

        public string Cookie
        {
            get
            {
                return m_strCookie;
            }
            set
            {
                m_strCookie = value;
                XDocument project = XDocument.Load(m_strProjectFile);
                project.Descendants(Ide.Ns + "HostItem").First(item => (string)item.Attribute("Identifier") == Identifier).SetAttributeValue("Cookie", value);
                project.Save(m_strProjectFile);
            }
        }
    }
}
