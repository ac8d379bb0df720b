using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VstaIntegration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VstaIntegration.Tests
{
    /// <summary>
    /// A host as the tests play it: the stand-in application over a new folder, editor or runtime,
    /// with one project, and the integration set to C# add-ins, recording its messages.
    /// </summary>
    internal sealed class Host
    {
        public const string ProjectGuid = "6A1F0C2E-1111-4222-8333-944455556666";
        public readonly string Folder;
        public readonly zenOn.ManagedApplication Application;
        public readonly zenOn.Project Project;
        public readonly VstaApplicationIntegration Integration = new VstaApplicationIntegration();
        public readonly List<string> Messages = new List<string>();
        private static string s_strBuiltFolder;

        public Host(bool bEditor, string strFolder = null, string strProjectGuid = ProjectGuid)
        {
            Folder = strFolder ?? Path.Combine(Path.GetTempPath(), "vsta-" + Path.GetRandomFileName());
            Application = new zenOn.ManagedApplication(bEditor, Folder, AppDomain.CurrentDomain.BaseDirectory, 7200);
            Project = Application.AddProject(strProjectGuid, "Line1", Path.Combine(Folder, "Line1"), 7100);
            Integration.OnVSTAMessage += (strMessage, nType) => Messages.Add(nType + ":" + strMessage);
            Integration.SetLanguage(true, true);
            Integration.SetLanguage(true, false);
        }

        /// <summary>
        /// A folder, built once, whose workspace add-in has the macros Greet and Other and the wizards
        /// WizardOne and WizardTwo, and whose project add-in has the macros Hello and Services; both
        /// print through DebugPrint when they start up and shut down.
        /// </summary>
        public static string BuiltFolder
        {
            get
            {
                if (s_strBuiltFolder == null)
                {
                    Host editor = new Host(true).Load();
                    editor.BuildWorkspaceAddin(
                        "public void Greet() { Application.DebugPrint(\"Greetings\", zenOn.tpDebugPrintStyle.tpStyleError); } public void Other() { }" +
                        " partial void Shutdown() { Application.DebugPrint(\"Shutdown workspace\", zenOn.tpDebugPrintStyle.tpStyleError); }",
                        "WizardOne", "WizardTwo");
                    editor.BuildProjectAddin(
                        "public void Hello() { Application.DebugPrint(\"Hello from \" + Project.Name, zenOn.tpDebugPrintStyle.tpStyleError); }" +
                        " public void Services() { Application.DebugPrint(((Microsoft.VisualStudio.Tools.Applications.Runtime.IHostItemProvider)ServiceProvider.GetService(typeof(Microsoft.VisualStudio.Tools.Applications.Runtime.IHostItemProvider))).GetHostObject(typeof(zenOn.Project), HostItemCookie) == Project" +
                        " ? ((Microsoft.VisualStudio.Tools.Applications.Runtime.ITypeMapProvider)ServiceProvider.GetService(typeof(Microsoft.VisualStudio.Tools.Applications.Runtime.ITypeMapProvider))).GetCanonicalNameForType(typeof(zenOn.Project)) : \"other project\", zenOn.tpDebugPrintStyle.tpStyleError); }" +
                        " partial void Startup() { Application.DebugPrint(\"Startup \" + Project.Name, zenOn.tpDebugPrintStyle.tpStyleError); }" +
                        " partial void Shutdown() { Application.DebugPrint(\"Shutdown \" + Project.Name, zenOn.tpDebugPrintStyle.tpStyleError); }");
                    s_strBuiltFolder = editor.Folder;
                }
                return s_strBuiltFolder;
            }
        }

        public string WorkspaceFolder => Path.Combine(Folder, "VSTAWorkspace", "CSharp", "WorkspaceAddin");

        public string ProjectFolder => Path.Combine(Folder, "Line1", "VSTA", "CSharp", "ProjectAddin");

        public string WorkspaceDll => Path.Combine(WorkspaceFolder, "bin", "WorkspaceAddin.dll");

        public string ProjectDll => Path.Combine(ProjectFolder, "bin", "ProjectAddin.dll");

        public Host Load(bool bLoadWSPAddin = true)
        {
            Integration.Load(Application, bLoadWSPAddin);
            return this;
        }

        /// <summary>
        /// A copy of the built workspace add-in under a new name, to load as an extension.
        /// </summary>
        public string CopyAsExtension()
        {
            string strExtension = Path.Combine(Folder, "Extensions", Path.GetRandomFileName() + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(strExtension));
            File.Copy(WorkspaceDll, strExtension);
            return strExtension;
        }

        /// <summary>
        /// A private field of the integration, as only the host's own view of it shows.
        /// </summary>
        public T Field<T>(string strName)
        {
            return (T)typeof(VstaApplicationIntegration).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Integration);
        }

        /// <summary>
        /// What the action writes to standard output, where the stand-in application's DebugPrint goes.
        /// </summary>
        public static string Output(Action action)
        {
            StringWriter writer = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Writes the user's part of the project add-in's start-up class (the project solution is
        /// created first if it is missing) and builds it in the editor.
        /// </summary>
        public void BuildProjectAddin(string strMembers)
        {
            if (!Directory.Exists(ProjectFolder))
            {
                Assert.True(Integration.ShowIde(Project));
            }
            File.WriteAllText(Path.Combine(ProjectFolder, "ThisProject.cs"), "namespace ProjectAddin { public partial class ThisProject { " + strMembers + " } }");
            Assert.True(Integration.Compile(Project));
        }

        /// <summary>
        /// Writes the user's part of the workspace add-in's start-up class and extra files of it, and
        /// builds it in the editor.
        /// </summary>
        public void BuildWorkspaceAddin(string strMembers, params string[] wizards)
        {
            File.WriteAllText(Path.Combine(WorkspaceFolder, "MyWorkspace.cs"), "namespace WorkspaceAddin { public partial class MyWorkspace { " + strMembers + " } }");
            foreach (string strWizard in wizards)
            {
                File.WriteAllText(Path.Combine(WorkspaceFolder, strWizard + ".cs"), "namespace WorkspaceAddin { public class " + strWizard + " : System.Windows.Forms.Form { } }");
                Integration.AddFile(strWizard + ".cs", "", "Form");
            }
            Assert.True(Integration.Compile(null));
        }
    }
}
