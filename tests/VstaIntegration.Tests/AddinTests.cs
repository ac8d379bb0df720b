/*
 * Tests the add-in lifecycle that VstaApplicationIntegration drives: loading and unloading project
 * add-ins, running project and workspace macros, starting wizard forms and loading extensions.
 * Most tests use the folder from Host.BuiltFolder, which an editor host builds once, and load it
 * in a fresh runtime host. Output is captured with Host.Output, because the add-ins print through
 * DebugPrint, which writes to standard output. Tests run one at a time, as set in Host.cs, since
 * several swap Console.Out and read Application.OpenForms.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VstaIntegration.Tests
{
    public class AddinTests
    {
        /// <summary>
        /// Returns the newest open form whose type is the named class in the WorkspaceAddin
        /// namespace, or null if none is open; LastOrDefault picks the latest when a wizard was
        /// shown more than once.
        /// </summary>
        private static Form OpenWizard(string strName)
        {
            return Application.OpenForms.Cast<Form>().LastOrDefault(form => form.GetType().FullName == "WorkspaceAddin." + strName);
        }

        [Fact]
        public void LoadProjectInitialisesAddinAndUnloadProjectShutsItDown()
        {
            // A runtime host over the prebuilt folder; Load() with no argument also loads the
            // workspace add-in.
            Host host = new Host(false, Host.BuiltFolder).Load();
            // The add-in's Startup prints "Startup" plus its project name, so this output proves
            // FinishInitialization ran after the load.
            Assert.Contains("Startup Line1", Host.Output(() => Assert.True(host.Integration.LoadProject(Host.ProjectGuid))));
            Assert.True(File.Exists(host.ProjectDll));
            Assert.Contains("Shutdown Line1", Host.Output(() => host.Integration.UnloadProject(Host.ProjectGuid)));
            // The DLL in bin exists only while the project is loaded, and a macro of the unloaded
            // project then reports false instead of running.
            Assert.False(File.Exists(host.ProjectDll));
            Assert.False(host.Integration.ExecuteMacro("Hello", host.Project));

            Assert.True(host.Integration.LoadProject(Host.ProjectGuid));
            // An empty GUID unloads whatever project is loaded, and Shutdown still runs for it.
            Assert.Contains("Shutdown Line1", Host.Output(() => host.Integration.UnloadProject("")));
            Assert.False(File.Exists(host.ProjectDll));

            // This project was added after the build and has no add-in on disk, so loading it
            // returns false.
            zenOn.Project unbuilt = host.Application.AddProject("0B0B0B0B-1111-4222-8333-944455556666", "Line2", Path.Combine(host.Folder, "Line2"), 7200);
            Assert.False(host.Integration.LoadProject(unbuilt.Guid));

            Host failing = new Host(true).Load(false);
            // An editor host that skips the workspace add-in builds a project add-in whose Startup
            // stores its own instance in the test AppDomain and then throws.
            failing.BuildProjectAddin("partial void Startup() { System.AppDomain.CurrentDomain.SetData(\"ThisProject\", this); throw new System.InvalidOperationException(); }");
            // A runtime host over the same folder reports the failing Startup as a false load
            // result.
            Assert.False(new Host(false, failing.Folder).Load().Integration.LoadProject(Host.ProjectGuid));
            object obFailed = AppDomain.CurrentDomain.GetData("ThisProject");
            Assert.NotNull(obFailed);
            // The instance stored before the throw has no add-in controller left, so
            // GetAddInController rejects it with ArgumentException.
            Assert.Throws<ArgumentException>(() => System.AddIn.Hosting.AddInController.GetAddInController(obFailed));
        }

        [Fact]
        public void AddinSeesHostObjectsAndTypeMapThroughItsServiceProvider()
        {
            Host host = new Host(false, Host.BuiltFolder).Load();
            Assert.True(host.Integration.LoadProject(Host.ProjectGuid));
            // Services prints the canonical name of the project type only when the host-item
            // provider returns this same Project object for the add-in's cookie; otherwise it
            // prints "other project".
            Assert.Contains("zenOn, zenOn.Project", Host.Output(() => Assert.True(host.Integration.ExecuteMacro("Services", host.Project))));
            host.Integration.UnloadProject("");
        }

        [Fact]
        public void ExecuteMacroRunsProjectAndWorkspaceMacrosAndReportsUnknownOnes()
        {
            Host runtime = new Host(false, Host.BuiltFolder).Load();
            Assert.True(runtime.Integration.LoadProject(Host.ProjectGuid));
            Assert.Contains("Hello from Line1", Host.Output(() => Assert.True(runtime.Integration.ExecuteMacro("Hello", runtime.Project))));
            // A null project addresses the workspace add-in, which a runtime host does not run, so
            // Greet fails here but succeeds in the editor host below.
            Assert.False(runtime.Integration.ExecuteMacro("Greet", null));
            runtime.Integration.UnloadProject("");

            Host editor = new Host(true, Host.BuiltFolder).Load();
            Assert.Contains("Greetings", Host.Output(() => Assert.True(editor.Integration.ExecuteMacro("Greet", null))));
            // An unknown macro name returns false and prints "Addin Error!".
            Assert.Contains("Addin Error!", Host.Output(() => Assert.False(editor.Integration.ExecuteMacro("Missing", null))));
        }

        [Fact]
        public void StartWizardShowsWorkspaceWizardOnlyWithWorkspaceAddin()
        {
            Host runtime = new Host(false, Host.BuiltFolder).Load();
            // An empty second argument addresses the workspace add-in; the runtime host has none
            // to run, so no wizard starts.
            Assert.False(runtime.Integration.StartWizard("WizardOne", ""));
            Host editor = new Host(true, Host.BuiltFolder).Load();
            Assert.True(editor.Integration.StartWizard("WizardOne", ""));
            Form wizard = OpenWizard("WizardOne");
            Assert.True(wizard.Visible);
            wizard.Close();
        }

        [Fact]
        public void LoadedExtensionStartsItsWizardsByName()
        {
            Host host = new Host(false, Host.BuiltFolder).Load();
            string strExtension = host.CopyAsExtension();
            // The copy has not been loaded yet, so starting a wizard from it fails until
            // LoadExtension succeeds.
            Assert.False(host.Integration.StartWizard("WizardTwo", strExtension));
            Assert.True(host.Integration.LoadExtension(strExtension));
            Assert.True(host.Integration.StartWizard("WizardTwo", strExtension));
            OpenWizard("WizardTwo").Close();
            // A path with no file behind it fails to load as an extension.
            Assert.False(host.Integration.LoadExtension(host.ProjectDll + ".missing"));
        }

        [Fact]
        public void UnloadShutsDownExtensionsThenAddinsAndQuitsIde()
        {
            Host host = new Host(false, Host.BuiltFolder).Load();
            Assert.True(host.Integration.LoadProject(Host.ProjectGuid));
            Assert.True(host.Integration.LoadExtension(host.CopyAsExtension()));
            // A loaded project, an extension and an open IDE give Unload all three to tear down.
            Assert.True(host.Integration.ShowIde(host.Project));
            EnvDTE.DTE dte = host.Field<EnvDTE.DTE>("m_dte");
            bool bQuit = false;
            // The private m_dte field exposes the IDE, so the test can hook OnBeforeShutdown-style
            // events and record that Unload quit it.
            dte.Events.DTEEvents.OnBeginShutdown += () => bQuit = true;
            // Unload is expected to throw ArgumentException here, and the output written before
            // the throw is still captured.
            string strOutput = Host.Output(() => Assert.Throws<ArgumentException>(() => host.Integration.Unload()));
            // The extension is a copy of the workspace add-in and prints the same line. Requiring
            // its index to lie between 0 and the project's index means it must appear, and appear
            // first; a missing project line gives -1 and an empty range, so the assert fails.
            Assert.InRange(strOutput.IndexOf("Shutdown workspace"), 0, strOutput.IndexOf("Shutdown Line1"));
            Assert.True(bQuit);
            // After Unload, m_dte is null and the project DLL is gone.
            Assert.Null(host.Field<EnvDTE.DTE>("m_dte"));
            Assert.False(File.Exists(host.ProjectDll));
        }
    }
}
