// Stand-in for the host program: a managed application object that tests and the example host create
// in place of the running editor (MyWorkspace set) or runtime (MyWorkspace null).
using System;
using System.Collections.Generic;

namespace zenOn
{
    /// <summary>
    /// Imitates the host application: the constructor fixes the paths and version and sets
    /// MyWorkspace to this object only in editor mode, and AddProject appends the projects that
    /// CountHidden and ItemHidden then read back by index.
    /// </summary>
    public class ManagedApplication : Application, Projects, ZenWorkspace
    {
        private readonly string m_strWorkspacePath;
        private readonly string m_strProgramPath;
        private readonly List<Project> m_Projects = new List<Project>();

        public ManagedApplication(bool bEditor, string strWorkspacePath, string strProgramPath, int nVersionNumber)
        {
            MyWorkspace = bEditor ? this : null;
            m_strWorkspacePath = strWorkspacePath;
            m_strProgramPath = strProgramPath;
            VersionNumber = nVersionNumber;
        }

        public ZenWorkspace MyWorkspace { get; }

        public int VersionNumber { get; }

        public int CountHidden => m_Projects.Count;

        public IProjects Projects() => this;

        public Project ItemHidden(int index) => m_Projects[index];

        public string get_zenOnPath(tpZenPathType type) => type == tpZenPathType.tpProgramPath ? m_strProgramPath : m_strWorkspacePath;

        public void DebugPrint(string text, tpDebugPrintStyle style) => Console.WriteLine(text);

        /// <summary>
        /// Adds a hidden project whose VSTA module folder is strModulePath.
        /// </summary>
        public Project AddProject(string strGuid, string strName, string strModulePath, int nRTVersionNr)
        {
            Project project = new ManagedProject(strGuid, strName, strModulePath, nRTVersionNr);
            m_Projects.Add(project);
            return project;
        }

        private class ManagedProject : Project
        {
            private readonly string m_strModulePath;
            private readonly int m_nRTVersionNr;

            public ManagedProject(string strGuid, string strName, string strModulePath, int nRTVersionNr)
            {
                Guid = strGuid;
                Name = strName;
                m_strModulePath = strModulePath;
                m_nRTVersionNr = nRTVersionNr;
            }

            public string Guid { get; }

            public string Name { get; }

            public string get_ModulePath(tpModulePaths path) => m_strModulePath;

            public object get_DynProperties(string name) => name == "RTVersionNr" ? (object)m_nRTVersionNr : null;
        }
    }
}
