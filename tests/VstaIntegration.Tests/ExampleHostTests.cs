/*
 * Runs the example console host VstaHost.exe as a child process, feeds it commands on standard
 * input and checks the transcript it prints, where "> " echoes a command and "= " gives its
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VstaIntegration.Tests
{
    public class ExampleHostTests
    {
        /// <summary>
        /// Closing input lets the host see the end of its commands. Output is read to the end
        /// before WaitForExit so a full pipe cannot stall the child. Newlines become \n so the
        /// expected strings can use \n.
        /// </summary>
        private static string Run(string strArguments, string strInput)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VstaHost.exe"), strArguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(strInput);
                process.StandardInput.Close();
                string strOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return strOutput.Replace(Environment.NewLine, "\n");
            }
        }

        [Fact]
        public void ExampleHostCompilesProjectAddinInEditorAndLoadsItInRuntime()
        {
            // The folder path is built once, so the editor run below compiles into it and the
            // --runtime run loads that build.
            string strArguments = "\"" + Path.Combine(Path.GetTempPath(), "vsta-" + Path.GetRandomFileName()) + "\" Line1=" + Host.ProjectGuid;
            Assert.Contains("\n= True\n> current\n= " + Host.ProjectGuid + "\n", Run(strArguments, "compile " + Host.ProjectGuid + "\ncurrent\n"));
            Assert.Contains("> loadproject " + Host.ProjectGuid + "\n= True\n", Run(strArguments + " --runtime", "loadproject " + Host.ProjectGuid + "\n"));
        }
    }
}
