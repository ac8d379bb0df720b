using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VSTAReflectionHelper
{
    /// <summary>
    /// Created in a throw-away AppDomain whose ApplicationName is "&lt;add-in assembly&gt;#&lt;what&gt;", so
    /// the add-in assembly is read only inside that domain. ToString answers, for a start-up class
    /// name, its macros (public instance methods without parameters declared on it) separated by
    /// spaces, and for "Wizards" the add-in's public Form classes in namespace WorkspaceAddin, each
    /// class name followed by '|'.
    /// </summary>
    public class ReflectionHelper : MarshalByRefObject
    {
        private readonly string m_strResult = "";

        public ReflectionHelper()
        {
            string strApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
            int nSeparator = strApplicationName.LastIndexOf('#');
            string strAssembly = strApplicationName.Substring(0, nSeparator);
            string strWhat = strApplicationName.Substring(nSeparator + 1);
            Assembly assembly = Assembly.Load(File.ReadAllBytes(strAssembly));
            if (strWhat == "Wizards")
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.Namespace == "WorkspaceAddin" && type.IsSubclassOf(typeof(Form)))
                    {
                        m_strResult += type.Name + "|";
                    }
                }
                return;
            }
            Type startUpClass = assembly.GetType(Path.GetFileNameWithoutExtension(strAssembly) + "." + strWhat, true);
            foreach (MethodInfo method in startUpClass.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!method.IsSpecialName && method.GetParameters().Length == 0)
                {
                    m_strResult += method.Name + " ";
                }
            }
        }

        public override string ToString()
        {
            return m_strResult;
        }
    }
}
