/*
 * Adapts a HandleEvent delegate to the IEventHandler interface, so inline code can be registered
 * wherever a handler object is expected; each event is passed straight to the delegate.
 */
namespace miriDor.Event.Core
{
    class InlineEventHandler : IEventHandler
    {
        private HandleEvent inlineHandler;

        public InlineEventHandler(HandleEvent evtHandler)
        {
            this.inlineHandler = evtHandler;
        }

        #region IEventHandler Members

        public void HandleEvent(AbstractEvent evt)
        {
            this.inlineHandler.Invoke(evt);
        }

        #endregion
    }
}
