/*
 * Carries a status text and a count of processed items, returned by GetArguments as a two-element
 * array in that order.
 */
using System;
using miriDor.Event.Core;

namespace miriDor.Action.Actions
{
    internal class ActionStatusEventArgs : IEventArguments
    {
        public string StatusMessage
        {
            get;
            set;
        }

        public int ItemsProcessed
        {
            get;
            set;
        }

        public object[] GetArguments()
        {
            return new object[] { StatusMessage, ItemsProcessed };
        }
    }
}
