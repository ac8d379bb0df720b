// Generated part of the start-up class MyWorkspace, the workspace add-in's entry point.
using System;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace WorkspaceAddin
{
    [System.AddIn.AddIn("WorkspaceAddin")]
    public partial class MyWorkspace : IEntryPoint, IExtendedEntryPoint
    {
        internal IServiceProvider ServiceProvider;
        internal zenOn.IApplication Application;
        internal zenOn.ZenWorkspace Workspace;

        void IEntryPoint.Initialize(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            IHostItemProvider hostItems = (IHostItemProvider)serviceProvider.GetService(typeof(IHostItemProvider));
            Application = (zenOn.IApplication)hostItems.GetHostObject(typeof(zenOn.Application), "");
            Workspace = (zenOn.ZenWorkspace)hostItems.GetHostObject(typeof(zenOn.ZenWorkspace), HostItemCookie);
        }

        void IEntryPoint.InitializeDataBindings() { }

        void IEntryPoint.FinishInitialization() { Startup(); }

        void IEntryPoint.OnShutdown() { Shutdown(); }

        object IExtendedEntryPoint.GetEntryPointObject() { return this; }

        partial void Startup();

        partial void Shutdown();

        public void StartWizard(string className)
        {
            ((System.Windows.Forms.Form)GetType().Assembly.CreateInstance(className)).Show();
        }
    }
}
