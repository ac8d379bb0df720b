/*
 * Checks the services VstaApplicationIntegration offers add-ins through its private
 * m_ServiceProvider: a host-item provider that resolves host objects by type and cookie, and a
 * type map between host types and canonical names. Tools.CopyDirectory is checked as well.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;

namespace VstaIntegration.Tests
{
    public class HostServicesTests
    {
        [Fact]
        public void RuntimeLoadServesHostObjectsByTypeAndCookie()
        {
            Host host = new Host(false).Load();
            IHostItemProvider hostItems = (IHostItemProvider)host.Field<IServiceProvider>("m_ServiceProvider").GetService(typeof(IHostItemProvider));
            // The application is found under an empty cookie, and a runtime host gives null for
            // the workspace. A project is found by its GUID. An unknown cookie or an unmapped type
            // throws ArgumentOutOfRangeException instead of returning null.
            Assert.Same(host.Application, hostItems.GetHostObject(typeof(zenOn.Application), ""));
            Assert.Null(hostItems.GetHostObject(typeof(zenOn.ZenWorkspace), ""));
            Assert.Same(host.Project, hostItems.GetHostObject(typeof(zenOn.Project), Host.ProjectGuid));
            Assert.Throws<ArgumentOutOfRangeException>(() => hostItems.GetHostObject(typeof(zenOn.Project), "no such project"));
            Assert.Throws<ArgumentOutOfRangeException>(() => hostItems.GetHostObject(typeof(zenOn.IVariable), ""));
            // A runtime Load with nothing built creates no folder on disk.
            Assert.False(Directory.Exists(host.Folder));
        }

        [Fact]
        public void TypeMapNamesHostTypesBothWaysAndNothingElse()
        {
            Host host = new Host(false).Load();
            ITypeMapProvider typeMap = (ITypeMapProvider)host.Field<IServiceProvider>("m_ServiceProvider").GetService(typeof(ITypeMapProvider));
            // Canonical names take the form "assembly, type". Lookup is case-sensitive, so the
            // lower-cased name gives null, and so does a type outside the map such as string.
            Assert.Equal("zenOn, zenOn.Project", typeMap.GetCanonicalNameForType(typeof(zenOn.Project)));
            Assert.Equal(typeof(zenOn.IApplication), typeMap.GetTypeForCanonicalName("zenOn, zenOn.IApplication"));
            Assert.Null(typeMap.GetCanonicalNameForType(typeof(string)));
            Assert.Null(typeMap.GetTypeForCanonicalName("zenon, zenon.IApplication"));
        }

        [Fact]
        public void CopyDirectoryCopiesNestedTreeOverwritingFiles()
        {
            string strRoot = Path.Combine(Path.GetTempPath(), "vsta-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(strRoot, "src", "sub"));
            File.WriteAllText(Path.Combine(strRoot, "src", "a.txt"), "new");
            File.WriteAllText(Path.Combine(strRoot, "src", "sub", "b.txt"), "nested");
            Directory.CreateDirectory(Path.Combine(strRoot, "dst"));
            File.WriteAllText(Path.Combine(strRoot, "dst", "a.txt"), "old");
            // a.txt exists in both trees, so "new" in dst proves it was overwritten; sub/b.txt
            // proves the subfolder is created and copied.
            Tools.CopyDirectory(Path.Combine(strRoot, "src"), Path.Combine(strRoot, "dst"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(strRoot, "dst", "a.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(strRoot, "dst", "sub", "b.txt")));
        }
    }
}
