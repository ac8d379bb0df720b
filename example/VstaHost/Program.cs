/*
 * Main builds a zenOn.ManagedApplication over the folder, adds one project per NAME=GUID argument
 * and creates a VstaApplicationIntegration whose messages are printed. It then selects C#, loads
 * the integration together with the workspace add-in, and serves standard input until it ends.
 * Each non-empty line is echoed and passed to Run, which maps its first word to one call on the
 * integration's IVstaIntegration or IExternalDebugHost side. Show prints the result, and an
 * exception is printed in its place without ending the loop. The same integration and application
 * serve every command.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Tools.Applications;
using VstaIntegration;

namespace VstaHost
{
    /// <summary>
    /// A short console host: VstaHost FOLDER [--runtime] [NAME=GUID ...] creates the stand-in
    /// application over FOLDER (each project's module folder is FOLDER/NAME), loads the integration
    /// with C# add-ins and runs one command a line from standard input, pumping the UI thread
    /// between lines. A project is named by its GUID; no GUID means the workspace.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string strFolder = Path.GetFullPath(args[0]);
            zenOn.ManagedApplication application = new zenOn.ManagedApplication(!args.Contains("--runtime"), strFolder, AppDomain.CurrentDomain.BaseDirectory, 7200);
            // Only arguments holding '=' name projects, so --runtime is skipped; "Plant=ABC" is
            // split into name Plant and GUID ABC and gives AddProject("ABC", "Plant",
            // FOLDER/Plant, 7200).
            foreach (string[] project in args.Skip(1).Where(arg => arg.Contains("=")).Select(arg => arg.Split('=')))
            {
                application.AddProject(project[1], project[0], Path.Combine(strFolder, project[0]), 7200);
            }
            VstaApplicationIntegration integration = new VstaApplicationIntegration();
            integration.OnVSTAMessage += (strMessage, nType) => Console.WriteLine("message " + nType + ": " + strMessage);
            // C# is chosen first for the workspace and then for projects, and both choices are
            // made before Load.
            integration.SetLanguage(true, true);
            integration.SetLanguage(true, false);
            integration.Load(application, true);
            Console.WriteLine("loaded");
            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                string[] words = strLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + strLine);
                try
                {
                    Console.WriteLine("= " + Show(Run(integration, application, words)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.GetType().Name + ": " + ex.Message);
                }
                Application.DoEvents();
            }
        }

        private static object Run(VstaApplicationIntegration integration, zenOn.ManagedApplication application, string[] words)
        {
            // A missing argument reads as an empty string rather than throwing, so a command may
            // be given fewer words than it uses.
            Func<int, string> word = index => index < words.Length ? words[index] : "";
            // Finds the hidden project whose GUID equals the given word; when none matches,
            // including when the word is missing, the result is null, which stands for the
            // workspace.
            Func<int, zenOn.Project> project = index => Enumerable.Range(0, application.CountHidden).Select(application.ItemHidden).FirstOrDefault(item => item.Guid == word(index));
            IVstaIntegration host = integration;
            IExternalDebugHost debugHost = integration;
            switch (words[0])
            {
                case "language": host.SetLanguage(word(1) == "csharp", word(2) == "workspace"); return null;
                case "config": host.SetConfig(word(1) == "debug"); return null;
                case "debugstyle": host.SetDebugStyle(word(1) == "inprocess"); return null;
                case "showide": return host.ShowIde(project(1));
                case "closeide": host.CloseIde(); return null;
                case "compile": return host.Compile(project(1));
                case "current": return host.CurrentAddin();
                // The words come in the order FILE TYPE DEPENDENCY, while AddFile takes file,
                // dependency, type; "-" stands for an empty type, so "addfile a.cs - b.cs" calls
                // AddFile("a.cs", "b.cs", "").
                case "addfile": host.AddFile(word(1), word(3), word(2) == "-" ? "" : word(2)); return null;
                case "removefile": host.RemoveFile(word(1)); return null;
                case "loadproject": return host.LoadProject(word(1));
                case "unloadproject": return host.UnloadProject(word(1));
                case "macros": return host.GetMacros(word(1));
                case "exec": return host.ExecuteMacro(word(1), project(2));
                case "wizards": return host.GetWizards(word(1));
                case "wizard": return host.StartWizard(word(1), word(2));
                case "extension": return host.LoadExtension(word(1));
                case "unload": host.Unload(); return null;
                case "debugstart": int nProcessId = debugHost.OnBeforeDebugStarting(); debugHost.OnDebugStarting(); return nProcessId;
                case "debugstop": debugHost.OnDebugStopping(); return null;
                default: return "unknown command; commands: language config debugstyle showide closeide compile current addfile removefile loadproject unloadproject macros exec wizards wizard extension unload debugstart debugstop";
            }
        }

        /// <summary>
        /// A string array prints as "[a, b]"; anything else goes through Convert.ToString, so null
        /// prints as an empty string and a bool as True or False.
        /// </summary>
        private static string Show(object obResult)
        {
            string[] items = obResult as string[];
            return items != null ? "[" + string.Join(", ", items) + "]" : Convert.ToString(obResult);
        }
    }
}
