/*
 * Tests the editor side of the integration: creating, building and loading the workspace and
 * project add-in solutions, the items and properties written into their MSBuild files, driving the
 * IDE through DTE, and the debug-host callbacks. The helpers read the single project file in a
 * folder as XML in the MSBuild 2003 namespace, and they reach private fields of the integration
 * through Host.Field.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;

namespace VstaIntegration.Tests
{
    public class IdeTests
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        private static XDocument ProjectFile(string strFolder)
        {
            // Single throws if the folder holds no .csproj or more than one, so a stray project
            // file fails the test.
            return XDocument.Load(Directory.GetFiles(strFolder, "*.csproj").Single());
        }

        private static string Property(string strFolder, string strName)
        {
            // Takes the only element of that name anywhere in the file; a property set in two
            // groups would make Single throw.
            return ProjectFile(strFolder).Descendants(Ns + strName).Single().Value;
        }

        private static string DebugInfo(string strFolder, string strAttribute)
        {
            return ProjectFile(strFolder).Descendants(Ns + "DebugInfo").Single().Attribute(strAttribute).Value;
        }

        private static object WorkspaceEntry(Host host)
        {
            // m_WorkspaceAddin holds the entry point. The generated class returns this from
            // GetEntryPointObject, so tests get the MyWorkspace instance itself and can compare
            // instances across reloads.
            return ((IExtendedEntryPoint)host.Field<IEntryPoint>("m_WorkspaceAddin")).GetEntryPointObject();
        }

        [Fact]
        public void EditorLoadCreatesBuildsAndLoadsWorkspaceAddin()
        {
            Host host = new Host(true).Load();
            Assert.True(File.Exists(Path.Combine(host.Folder, "VSTAWorkspace", "CSharp", "WorkspaceAddin.sln")));
            Assert.True(File.Exists(host.WorkspaceDll));
            object entry = WorkspaceEntry(host);
            Assert.Equal("WorkspaceAddin.MyWorkspace", entry.GetType().FullName);
            // The loaded instance's Application field is the host's own application object, which
            // Initialize fetched with an empty cookie.
            Assert.Same(host.Application, entry.GetType().GetField("Application", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entry));
        }

        [Fact]
        public void VisualBasicAddinsAreCreatedBuiltAndLoadedAndReleaseTurnsTheirDefinesOff()
        {
            Host host = new Host(true);
            host.Integration.SetLanguage(false, true);
            host.Integration.SetLanguage(false, false);
            // SetLanguage runs before Load, with false where Host's constructor passed true, so
            // the add-ins are created under VBNet instead.
            host.Load();
            string strFolder = Path.Combine(host.Folder, "VSTAWorkspace", "VBNet", "WorkspaceAddin");
            Assert.True(File.Exists(Path.Combine(strFolder, "bin", "WorkspaceAddin.dll")));
            Assert.Equal("WorkspaceAddin.MyWorkspace", WorkspaceEntry(host).GetType().FullName);
            // Greet prints "debug" or "release" depending on DEBUG and TRACE, and True when
            // Workspace is the application's MyWorkspace object.
            File.WriteAllText(Path.Combine(strFolder, "MyWorkspace.vb"), "Partial Public Class MyWorkspace\nPublic Sub Greet()\n#If DEBUG And TRACE Then\n" +
                "Application.DebugPrint(\"debug \" & (Workspace Is Application.MyWorkspace), zenOn.tpDebugPrintStyle.tpStyleError)\n#Else\n" +
                "Application.DebugPrint(\"release \" & (Workspace Is Application.MyWorkspace), zenOn.tpDebugPrintStyle.tpStyleError)\n#End If\nEnd Sub\nEnd Class");
            Assert.True(host.Integration.Compile(null));
            Assert.Contains("debug True", Host.Output(() => Assert.True(host.Integration.ExecuteMacro("Greet", null))));
            host.Integration.SetConfig(false);
            Assert.True(host.Integration.Compile(null));
            XDocument project = XDocument.Load(Path.Combine(strFolder, "WorkspaceAddin.vbproj"));
            // After SetConfig(false) and a rebuild, the vbproj has both DefineDebug and
            // DefineTrace set to false, and the reloaded macro prints "release".
            Assert.Equal(new[] { "false", "false" }, new[] { "DefineDebug", "DefineTrace" }.Select(name => project.Descendants(Ns + name).Single().Value));
            Assert.True(File.Exists(Path.Combine(strFolder, "bin", "Release", "WorkspaceAddin.dll")));
            Assert.Contains("release True", Host.Output(() => Assert.True(host.Integration.ExecuteMacro("Greet", null))));
        }

        [Fact]
        public void ReleaseConfigBuildsWithoutConstantsIntoBinReleaseAndLoadsThatBuild()
        {
            Host host = new Host(true).Load();
            host.Integration.SetConfig(false);
            Assert.True(host.Integration.Compile(null));
            Assert.Equal(@"bin\Release\", Property(host.WorkspaceFolder, "OutputPath"));
            Assert.Equal("", Property(host.WorkspaceFolder, "DefineConstants"));
            string strRelease = Path.Combine(host.WorkspaceFolder, "bin", "Release", "WorkspaceAddin.dll");
            // The DLL the host loads from bin is a byte-for-byte copy of the Release build, so the
            // load follows the selected configuration.
            Assert.Equal(File.ReadAllBytes(strRelease), File.ReadAllBytes(host.WorkspaceDll));
            // Only C# was selected, so no VBNet folder is created.
            Assert.False(Directory.Exists(Path.Combine(host.Folder, "VSTAWorkspace", "VBNet")));
        }

        [Fact]
        public void AddFileWritesItemsOnceAndRemoveFileOnlyTheExactOne()
        {
            Host host = new Host(true).Load();
            // Adding the same name twice writes one item. The second argument becomes
            // DependentUpon and "Form" becomes a SubType. "Content" becomes the item type in place
            // of Compile, and an empty third argument adds no child.
            host.Integration.AddFile("Wizard.cs", "", "Form");
            host.Integration.AddFile("Wizard.cs", "", "Form");
            host.Integration.AddFile("data.cs", "Wizard.cs", "");
            host.Integration.AddFile("a.cs", "", "");
            host.Integration.AddFile("readme.txt", "", "Content");
            // data.cs also ends in "a.cs" yet stays in the list, so only the exact Include is
            // removed.
            host.Integration.RemoveFile("a.cs");
            string[] items = ProjectFile(host.WorkspaceFolder).Descendants(Ns + "ItemGroup").Last().Elements()
                .Select(item => item.Name.LocalName + " " + item.Attribute("Include").Value + " " + string.Join(",", item.Elements().Select(child => child.Name.LocalName + "=" + child.Value))).ToArray();
            Assert.Equal(new[]
            {
                "Compile MyWorkspace.cs ",
                "Compile MyWorkspace.Designer.cs DependentUpon=MyWorkspace.cs",
                "Compile Wizard.cs SubType=Form",
                "Compile data.cs DependentUpon=Wizard.cs",
                "Content readme.txt ",
            }, items);
        }

        [Fact]
        public void ShowIdeCreatesOpensAndShowsSolutionsAndReusesTheOpenOne()
        {
            // The project's GUID carries a _local suffix, yet CurrentAddin and the HostItem cookie
            // below give it without the suffix. The workspace add-in is not loaded, so
            // ShowIde(null) must create its solution.
            Host host = new Host(true, null, Host.ProjectGuid + "_local").Load(false);
            Assert.True(host.Integration.ShowIde(null));
            EnvDTE.DTE dte = host.Field<EnvDTE.DTE>("m_dte");
            Assert.True(dte.MainWindow.Visible);
            Assert.Equal("Workspace", host.Integration.CurrentAddin());
            // The proxy versions match the numbers Host passes: 7200 for the application, 7100 for
            // the project.
            Assert.Contains("zenonVSTAProxy7200, Version=7.20.0.0", ProjectFile(host.WorkspaceFolder).ToString());
            Assert.True(host.Integration.ShowIde(host.Project));
            Assert.Equal(Host.ProjectGuid, host.Integration.CurrentAddin());
            Assert.Equal(Host.ProjectGuid, ProjectFile(host.ProjectFolder).Descendants(Ns + "HostItem").Single().Attribute("Cookie").Value);
            Assert.Contains("zenonVSTAProxy7100, Version=7.10.0.0", ProjectFile(host.ProjectFolder).ToString());
            EnvDTE.Project project = dte.Solution.Projects.Cast<EnvDTE.Project>().Single();
            Assert.EndsWith("ProjectAddin.csproj", project.FileName);
            dte.MainWindow.Visible = false;
            // After the window is hidden, ShowIde shows it again and keeps the same Project
            // object, so the open solution is reused and not reopened.
            Assert.True(host.Integration.ShowIde(host.Project));
            Assert.True(dte.MainWindow.Visible);
            Assert.Same(project, dte.Solution.Projects.Cast<EnvDTE.Project>().Single());
        }

        [Fact]
        public void CloseIdeClosesSolutionAndClearsCurrentAddin()
        {
            Host host = new Host(true).Load();
            Assert.True(host.Integration.ShowIde(null));
            host.Integration.CloseIde();
            EnvDTE.DTE dte = host.Field<EnvDTE.DTE>("m_dte");
            Assert.False(dte.Solution.IsOpen);
            Assert.False(dte.MainWindow.Visible);
            // CloseIde leaves no solution open, hides the window and clears the current add-in to
            // an empty string.
            Assert.Equal("", host.Integration.CurrentAddin());
        }

        [Fact]
        public void CompileBuildsProjectAddinAndACompileErrorGivesNoDll()
        {
            Host host = new Host(true).Load(false);
            host.BuildProjectAddin("public void Hello() { }");
            string strDll = Path.Combine(host.ProjectFolder, "bin", "Debug", "ProjectAddin.dll");
            Assert.True(File.Exists(strDll));
            File.Delete(strDll);
            File.WriteAllText(Path.Combine(host.ProjectFolder, "ThisProject.cs"), "namespace ProjectAddin { public partial class ThisProject { void Broken() { int } } }");
            host.Integration.Compile(host.Project);
            Assert.False(File.Exists(strDll));
            // LastBuildInfo counts the projects that failed to build, so 1 means the single
            // project failed, and the deleted DLL was not written again.
            Assert.Equal(1, host.Field<EnvDTE.DTE>("m_dte").Solution.SolutionBuild.LastBuildInfo);
        }

        [Fact]
        public void DebugHostRegisteredOnceAndDebugSessionsReportAndReload()
        {
            Host host = new Host(true).Load();
            Assert.True(host.Integration.ShowIde(host.Project));
            Assert.Equal("zenone32.exe", DebugInfo(host.WorkspaceFolder, "ExeName"));
            Assert.Equal("zenrt32.exe", DebugInfo(host.ProjectFolder, "ExeName"));
            Assert.Matches("^/vstaHostDebugUri:\".+\"$", DebugInfo(host.WorkspaceFolder, "CommandLine"));
            // The two add-ins get different ExeName values but share one CommandLine with a quoted
            // debug URI.
            Assert.Equal(DebugInfo(host.WorkspaceFolder, "CommandLine"), DebugInfo(host.ProjectFolder, "CommandLine"));

            Assert.True(host.Integration.ShowIde(null));
            IExternalDebugHost debugHost = host.Integration;
            // In the default debug style, OnBeforeDebugStarting returns the id of this test
            // process.
            Assert.Equal(Process.GetCurrentProcess().Id, debugHost.OnBeforeDebugStarting());
            object entry = WorkspaceEntry(host);
            debugHost.OnDebugStarting();
            Application.DoEvents();
            debugHost.OnDebugStopping();
            Application.DoEvents();
            // DoEvents delivers the queued messages. The workspace instance is unchanged, so this
            // style does not reload it, and message types 3 to 6 each name Workspace.
            Assert.Same(entry, WorkspaceEntry(host));
            Assert.Equal(new[] { "3:Workspace", "4:Workspace", "5:Workspace", "6:Workspace" }, host.Messages.Where(message => "3456".Contains(message[0])));

            host.Integration.SetDebugStyle(false);
            // After SetDebugStyle(false), OnBeforeDebugStarting returns the ProcessId a new
            // AddInProcess reports instead of this process's id.
            Assert.Equal(new System.AddIn.Hosting.AddInProcess().ProcessId, debugHost.OnBeforeDebugStarting());
            debugHost.OnDebugStarting();
            object debugged = WorkspaceEntry(host);
            Assert.NotSame(entry, debugged);
            debugHost.OnDebugStopping();
            // In this style, starting and stopping a debug session each put a new entry-point
            // instance in place.
            Assert.NotSame(debugged, WorkspaceEntry(host));
        }

        [Fact]
        public void SuccessfulIdeBuildReloadsCurrentAddinAndAFailedOneDoesNot()
        {
            Host host = new Host(true).Load();
            Assert.True(host.Integration.ShowIde(null));
            File.WriteAllText(Path.Combine(host.WorkspaceFolder, "MyWorkspace.cs"), "namespace WorkspaceAddin { public partial class MyWorkspace { public void Added() { } } }");
            EnvDTE.SolutionBuild build = host.Field<EnvDTE.DTE>("m_dte").Solution.SolutionBuild;
            // A build started from the IDE itself, not through Compile, reloads the current add-in
            // once DoEvents delivers its messages, so the new Added macro runs.
            build.Build(true);
            Application.DoEvents();
            Assert.True(host.Integration.ExecuteMacro("Added", null));
            Assert.Equal(new[] { "2:Workspace", "7:Workspace", "8:Workspace" }, host.Messages.Where(message => "278".Contains(message[0])));
            host.Messages.Clear();
            File.WriteAllText(Path.Combine(host.WorkspaceFolder, "MyWorkspace.cs"), "namespace WorkspaceAddin { broken }");
            build.Build(true);
            Application.DoEvents();
            // A failed build raises only the type 2 message, and the previous build stays loaded,
            // so Added still runs.
            Assert.Equal(new[] { "2:Workspace" }, host.Messages.Where(message => "278".Contains(message[0])));
            Assert.True(host.Integration.ExecuteMacro("Added", null));
        }
    }
}
