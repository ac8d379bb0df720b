/*
 * Checks the macro and wizard names that the integration object reports for built add-in
 * assemblies. Each test loads a Host from the built folder and compares the returned string arrays
 * with expected names.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VstaIntegration.Tests
{
    public class ReflectionTests
    {
        [Fact]
        public void GetMacrosListsStartUpClassMacrosOnlyWithoutLoadingTheAddinHere()
        {
            Host host = new Host(true, Host.BuiltFolder).Load();
            // The count is taken after Load, so only the GetMacros calls below could change it.
            int nAssemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            // Sorting makes the assertion independent of the order in which macros are returned.
            Assert.Equal(new[] { "Greet", "Other" }, ((string[])host.Integration.GetMacros(host.WorkspaceDll)).OrderBy(name => name));
            Assert.Equal(new[] { "Hello", "Services" }, ((string[])host.Integration.GetMacros(Path.Combine(host.ProjectFolder, "bin", "Debug", "ProjectAddin.dll"))).OrderBy(name => name));
            Assert.Equal(nAssemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Fact]
        public void GetWizardsListsAddinWizardsThenExtensionWizardsWithTheirExtension()
        {
            Host host = new Host(true, Host.BuiltFolder).Load();
            Assert.Equal(new[] { "WizardOne", "WizardTwo", "" }, (string[])host.Integration.GetWizards(host.WorkspaceDll));
            string strExtension = host.CopyAsExtension();
            Assert.True(host.Integration.LoadExtension(strExtension));
            // Extension wizards follow the add-in's own wizards as "name,path" entries, and the
            // trailing empty entry stays last.
            Assert.Equal(new[] { "WizardOne", "WizardTwo", "WizardOne," + strExtension, "WizardTwo," + strExtension, "" }, (string[])host.Integration.GetWizards(host.WorkspaceDll));
        }
    }
}
