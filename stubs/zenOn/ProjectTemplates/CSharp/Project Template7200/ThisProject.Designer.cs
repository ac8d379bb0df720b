// Generated part of the start-up class ThisProject, the project add-in's entry point.
using System;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace ProjectAddin
{
    [System.AddIn.AddIn("ProjectAddin")]
    public partial class ThisProject : IEntryPoint, IExtendedEntryPoint
    {
        internal IServiceProvider ServiceProvider;
        internal zenOn.IApplication Application;
        internal zenOn.Project Project;

        void IEntryPoint.Initialize(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            IHostItemProvider hostItems = (IHostItemProvider)serviceProvider.GetService(typeof(IHostItemProvider));
            Application = (zenOn.IApplication)hostItems.GetHostObject(typeof(zenOn.Application), "");
            Project = (zenOn.Project)hostItems.GetHostObject(typeof(zenOn.Project), HostItemCookie);
        }

        void IEntryPoint.InitializeDataBindings() { }

        void IEntryPoint.FinishInitialization() { Startup(); }

        void IEntryPoint.OnShutdown() { Shutdown(); }

        object IExtendedEntryPoint.GetEntryPointObject() { return this; }

        partial void Startup();

        partial void Shutdown();
    }
}
