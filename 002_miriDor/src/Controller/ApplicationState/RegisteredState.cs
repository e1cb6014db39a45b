/*
 * Counts the user as registered when the 'user.id' user parameter is non-null. OnChange is
 * declared but not raised in this class, so changes show only through Evaluate.
 */
using miriDor.Settings;

namespace miriDor.Controller.ApplicationState
{
    class RegisteredState : IState
    {
        #region IState Members

        public event StateChangeHandler OnChange;
        UserParameters userParameters;

        public RegisteredState(UserParameters param)
        {
            userParameters = param;
        }

        public State State
        {
            get { return State.Registered; }
        }

        public bool Evaluate()
        {
            if (userParameters["user.id"] == null)
                return false;
            else
                return true;
        }

        #endregion
    }
}
