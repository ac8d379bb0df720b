// Replacement for the VSTA runtime: the add-in entry point and host services, and the external
// debugging registration.
using System;
using System.Runtime.Remoting;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    public interface IEntryPoint
    {
        void Initialize(IServiceProvider hostContext);
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }

    public interface IExtendedEntryPoint
    {
        object GetEntryPointObject();
    }

    public interface IHostItemProvider
    {
        object GetHostObject(Type primaryType, string primaryCookie);
    }

    public interface ITypeMapProvider
    {
        string GetCanonicalNameForType(Type type);
        Type GetTypeForCanonicalName(string canonicalName);
    }
}

namespace Microsoft.VisualStudio.Tools.Applications
{
    public interface IExternalDebugHost
    {
        int OnBeforeDebugStarting();
        void OnDebugStarting();
        void OnDebugStopping();
    }

    public static class AddInStoreExtensions
    {
        public static string DefaultPipelinePath => AppDomain.CurrentDomain.BaseDirectory;
    }

    public static class ExternalDebugging
    {
        /// <summary>
        /// Publishes the host through remoting and returns the URI under which it is registered.
        /// </summary>
        public static string RegisterExternalDebugHost(IExternalDebugHost host, string hostId)
        {
            return RemotingServices.Marshal((MarshalByRefObject)host, hostId + "/" + Guid.NewGuid().ToString("N") + "/DebugHost").URI;
        }
    }
}
