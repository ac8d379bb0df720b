namespace VstaIntegration
{
    public partial class VstaApplicationIntegration
    {
        /// <summary>
        /// Starts the VSTA IDE on first use and hooks its build and shutdown events.
        /// </summary>
        private void EnsureIDE()
        {
            if (m_dte == null)
            {
                m_dte = new VSTADTEProvider.Interop.VSTADTEProviderClass().GetDTE("zenOn", 0);
                m_BuildEvents = m_dte.Events.BuildEvents;
                m_BuildEvents.OnBuildBegin += m_BuildEvents_OnBuildBegin;
                m_BuildEvents.OnBuildDone += BuildEvents_OnBuildDone;
                m_dteEvents = m_dte.Events.DTEEvents;
                m_dteEvents.OnBeginShutdown += dteEvents_OnBeginShutdown;
            }
        }

        /// <summary>
        /// Ends what Load and EnsureIDE started: the project add-ins and the workspace add-in are
        /// unloaded, the IDE's events unhooked and the IDE quit.
        /// </summary>
        private void Disconnect()
        {
            m_bIsShuttingDown = true;
            UnloadProjectAddin("");
            UnloadWorkspaceAddin();
            if (m_dte != null)
            {
                m_BuildEvents.OnBuildBegin -= m_BuildEvents_OnBuildBegin;
                m_BuildEvents.OnBuildDone -= BuildEvents_OnBuildDone;
                m_dteEvents.OnBeginShutdown -= dteEvents_OnBeginShutdown;
                m_dte.Quit();
                m_BuildEvents = null;
                m_dteEvents = null;
                m_dte = null;
            }
        }
    }
}
