/*
 * Recurring action whose initialize, processing and cleanup steps do nothing, so every run
 * succeeds. Because IsValid always returns true, ActionManager never removes it after a successful
 * run, and its trigger stays registered; SetRecurrableCondition throws NotSupportedException.
 */
using System;
using DotNetOpenAuth.OAuth2;
using Newtonsoft.Json;
using miriDor.Action.Actions;
using miriDor.Action.ActionCore;
using miriDor.Model.DataProvider;
using miriDor.Utilities.Logging;
using miriDor.Controller.API.Apps;
using miriDor.Settings;
using miriDor.Event.Core;
using Ninject;

namespace miriDor.Action.Actions
{
    /// <summary>
    /// Recurrable action for the synchronisation of apps
    /// </summary>
    internal class AppSynchronisation : AbstractAction, IActionRecurrable
    {
        private AppFacade appFacade
        {
            get;set;
        }

        public AppSynchronisation(AppFacade appFacade)
            : base("AppSynchronisation")
        {
            this.appFacade = appFacade;
        }

        protected override void Initialize()
        {
            
        }

        protected override bool DoProcessing()
        {
            return true;
        }

        protected override void ProcessingCleanUp()
        {
        }

        bool IActionRecurrable.IsValid()
        {
            return true;
        } 

        void IActionRecurrable.SetRecurrableCondition()
        {
            throw new NotSupportedException();
        }
    }
}
