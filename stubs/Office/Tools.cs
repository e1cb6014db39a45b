// Stand-in for VSTO (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook): the base class of an
// Outlook add-in's ThisAddIn. The host program plays the VSTO runtime through IStartup, in the
// order VSTO uses: set Application, Initialize (which calls the add-in's InternalStartup, where a
// VSTO add-in hooks Startup and Shutdown), ask for the ribbon (RequestService ->
// CreateRibbonExtensibilityObject), OnStartup (raises Startup) and, at the end, OnShutdown.
using System;
using System.Reflection;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    /// <summary>How the host drives an add-in (VSTO's runtime calls the same steps).</summary>
    public interface IStartup
    {
        void Initialize();

        void FinishInitialization();

        void OnStartup();

        void OnShutdown();
    }

    public abstract class AddInBase : IStartup
    {
        public event EventHandler Startup;

        public event EventHandler Shutdown;

        /// <summary>Calls the add-in's InternalStartup, as the designer part of a VSTO add-in does.</summary>
        protected virtual void Initialize()
        {
            var internalStartup = GetType().GetMethod("InternalStartup", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (internalStartup != null)
                internalStartup.Invoke(this, null);
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The add-in's ribbon; none unless the add-in overrides it.</summary>
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        /// <summary>The object the host asks for by interface id (IRibbonExtensibility: the ribbon).</summary>
        public object RequestService(Guid serviceGuid)
        {
            return serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;
        }

        void IStartup.Initialize()
        {
            Initialize();
        }

        void IStartup.FinishInitialization()
        {
            FinishInitialization();
        }

        void IStartup.OnStartup()
        {
            OnStartup();
        }

        void IStartup.OnShutdown()
        {
            OnShutdown();
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    /// <summary>Base of an Outlook add-in's ThisAddIn; the host sets Application before Initialize.</summary>
    public abstract class OutlookAddInBase : AddInBase
    {
        public Microsoft.Office.Interop.Outlook.Application Application { get; set; }
    }
}
