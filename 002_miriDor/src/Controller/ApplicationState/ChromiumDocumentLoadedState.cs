/*
 * An application state that turns true once the browser controller reports a loaded document, and
 * stays true after that. It raises OnChange with true on each DocumentLoaded event.
 */
using System;
using miriDor.View.Chromium;
using CefGlue.WebBrowser;

namespace miriDor.Controller.ApplicationState
{
    class ChromiumDocumentLoadedState : IState
    {
        bool state = false;
        /// <summary>
        /// Must be built before the first load completes, because a load that finished earlier is
        /// never seen.
        /// </summary>
        public ChromiumDocumentLoadedState(ChromiumController controller)
        {
            controller.DocumentLoaded += new EventHandler<CefDocumentCompletedEventArgs>(controller_DocumentLoaded);
        }

        void controller_DocumentLoaded(object sender, CefDocumentCompletedEventArgs e)
        {
            state = true;
            if (OnChange != null)
                OnChange(State,true);
        }

        #region IState Members

        public event StateChangeHandler OnChange;

        public State State
        {
            get { return State.ChromiumDocumentLoaded; }
        }

        public bool Evaluate()
        {
            return state;
        }

        #endregion
    }
}
