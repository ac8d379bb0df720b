// Replacement for the .NET Framework's System.AddIn, which Mono lacks: add-ins are found, activated
// and shut down in the host's own process, with the members that the integration and its add-ins use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System.AddIn
{
    /// <summary>
    /// Marks an add-in's class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public AddInAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace System.AddIn.Hosting
{
    public enum AddInSecurityLevel
    {
        Internet,
        Intranet,
        FullTrust,
        Host
    }

    public static class AddInStore
    {
        /// <summary>
        /// Gives one token when the file holds a class of that full name, marked [AddIn], that
        /// implements the host view; none otherwise. The assembly is loaded from its bytes, so a
        /// rebuilt file loads fresh and the file stays unlocked.
        /// </summary>
        public static Collection<AddInToken> FindAddIn(Type hostViewOfAddIn, string pipelineRootFolderPath, string addInFilePath, string addInTypeName)
        {
            Collection<AddInToken> tokens = new Collection<AddInToken>();
            Type addInType = Assembly.Load(File.ReadAllBytes(addInFilePath)).GetType(addInTypeName);
            if (addInType != null && addInType.IsDefined(typeof(AddInAttribute), false) && hostViewOfAddIn.IsAssignableFrom(addInType))
            {
                tokens.Add(new AddInToken(addInType));
            }
            return tokens;
        }
    }

    public sealed class AddInToken
    {
        private readonly Type m_AddInType;

        internal AddInToken(Type addInType)
        {
            m_AddInType = addInType;
        }

        public T Activate<T>(AddInSecurityLevel trustLevel)
        {
            return Activate<T>(null, trustLevel);
        }

        public T Activate<T>(AddInProcess process, AddInSecurityLevel trustLevel)
        {
            object addIn = Activator.CreateInstance(m_AddInType);
            AddInController.Controllers.Add(addIn, new AddInController(addIn));
            return (T)addIn;
        }
    }

    public sealed class AddInController
    {
        internal static readonly Dictionary<object, AddInController> Controllers = new Dictionary<object, AddInController>();
        private readonly object m_AddIn;

        internal AddInController(object addIn)
        {
            m_AddIn = addIn;
        }

        /// <summary>
        /// Throws ArgumentException for an object that is not an active add-in.
        /// </summary>
        public static AddInController GetAddInController(object addInView)
        {
            AddInController controller;
            if (addInView == null || !Controllers.TryGetValue(addInView, out controller))
            {
                throw new ArgumentException("Not an active add-in.", nameof(addInView));
            }
            return controller;
        }

        public void Shutdown()
        {
            Controllers.Remove(m_AddIn);
        }
    }

    /// <summary>
    /// Stands in for the external add-in process: add-ins run in the host's process, so ProcessId
    /// is that process's id.
    /// </summary>
    public class AddInProcess
    {
        public event EventHandler<CancelEventArgs> ShuttingDown;

        public int ProcessId => Process.GetCurrentProcess().Id;

        public bool Start()
        {
            return true;
        }
    }
}
