/*
 * Indexes states by their State value and forwards each state's OnChange through one OnStateChange
 * event. If two states share a value, the later one wins the lookup, though both still forward
 * changes.
 */
using System.Collections.Generic;

namespace miriDor.Controller.ApplicationState
{
    class StateManager : IStateManager
    {
        Dictionary<State, IState> stateDict;
        public StateManager(IEnumerable<IState> states)
        {
            stateDict = new Dictionary<State, IState>();
            foreach (IState state in states)
            {
                state.OnChange += new StateChangeHandler(state_OnChange);
                stateDict[state.State] = state;
            }
        }

        void state_OnChange(State state, bool newState)
        {
            if (OnStateChange != null)
                OnStateChange(state, newState);
        }


        public bool Is(State state)
        {
            // Evaluates on demand; a value with no registered state throws KeyNotFoundException.
            return stateDict[state].Evaluate();
        }

        #region IStateManager Members

        public event StateChangeHandler OnStateChange;

        #endregion
    }
}
