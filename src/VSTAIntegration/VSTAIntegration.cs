using System;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;

using Microsoft.VisualStudio.Tools.Applications.Runtime;

using Microsoft.VisualStudio.Tools.Applications;
using System.AddIn;
using System.IO;
using System.Security;

namespace VstaIntegration
{
    /// <summary>
    /// IHostItemProvider implementation that makes the host objects
    /// available to the add-ins.
    /// </summary>
    class HostItemProvider : IHostItemProvider, IDisposable
    {
        private zenOn.IApplication m_obApplication;

        public HostItemProvider(zenOn.IApplication application)
        {
            m_obApplication = application;
        }

        /// <summary>
        /// Clean up COM references.
        /// </summary>
      public  void Dispose()
        {
            // After this call the field is null, so any later GetHostObject request fails.
            Marshal.ReleaseComObject(m_obApplication);
            m_obApplication = null;
        }

        /// <summary>
        /// Make host objects available to the add-in.
        /// </summary>
        /// <param name="primaryType">The type of the host object being requested.</param>
        /// <param name="primaryCookie">A cookie identifying a specific instance of a host object.</param>
        /// <returns>The host object.</returns>
        public object GetHostObject(Type primaryType, string primaryCookie)
        {
            if (primaryType == typeof(zenOn.Application))
            {
                return m_obApplication;
            }
            else if (primaryType == typeof(zenOn.ZenWorkspace))
            {
                return m_obApplication.MyWorkspace;
            }
            else if (primaryType == typeof(zenOn.Project) && m_obApplication != null  )
            {
                if(m_obApplication.Projects().CountHidden > 0)
                {
                  // Projects() is called again on every pass, so the hidden project count and
                  // items are read afresh each time.
                  for (int i = 0 ; i<  m_obApplication.Projects().CountHidden; i ++ )
                      {
                      // The cookie is matched against each hidden project's Guid.
                      if (m_obApplication.Projects().ItemHidden(i).Guid == primaryCookie)
                          {
                          return m_obApplication.Projects().ItemHidden(i);
                          }
                      }
                  }
              }
           // Reached for any unmatched type and for a Project cookie that matches no hidden
           // project.
           throw new ArgumentOutOfRangeException("primaryType != " + typeof(zenOn.Application));
        }
    }

    public class Tools
    {
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(int hWnd);
        public static void LoadedAssemblies()
        { 
          foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies()) 
            {
            }

        }

        public static void CopyDirectory(string Src, string Dst)
        {
            // All errors are swallowed, so a failed copy leaves a partial tree with no report to
            // the caller.
            try
            {
                if (!Directory.Exists(Src)) return;
                // An empty Dst throws here and is swallowed by the outer catch, so nothing is
                // copied.
                if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                    Dst += Path.DirectorySeparatorChar;
                if (!Directory.Exists(Dst)) Directory.CreateDirectory(Dst);
                string[] Files = Directory.GetFileSystemEntries(Src);
                foreach (string Element in Files)
                {
                    // Sub directories
                    if (Directory.Exists(Element))
                        CopyDirectory(Element, Dst + Path.GetFileName(Element));
                    // Files in directory
                    else
                    {
                        // Each file is copied in its own try so that a locked or in-use file is
                        // skipped without stopping the rest of the tree.
                        try
                            {
                            // Existing files at the destination are overwritten.
                            File.Copy(Element, Dst + Path.GetFileName(Element), true);
                            }

                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    
    
    }

    public class COMUSED : IDisposable
    {
        private bool m_bDisposed;
        private  VstaApplicationIntegration obIntegration;
        /// <summary>
        /// Creates a COMUSED object.
        /// </summary>
        /// <param name="Integration">The integration whose host call counter is incremented.</param>
        public COMUSED(VstaApplicationIntegration Integration)
        {
            obIntegration = Integration;
            // The counter rises here and falls only in Dispose, so each instance must be disposed
            // once, typically through a using block, or the count stays raised.
            obIntegration.m_nCallFromHost++;
        }
        /// <summary>
        /// Decrements the host call counter of the integration.
        /// </summary>
        public void Dispose()
        {
            // Guards against a second Dispose lowering the counter twice for one call.
            if (!m_bDisposed)
            {
                obIntegration.m_nCallFromHost--;
                m_bDisposed = true;
            }
        }
    }


}
