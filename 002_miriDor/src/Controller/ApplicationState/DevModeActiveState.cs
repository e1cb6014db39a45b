/*
 * Reports whether the 'clientBranch' setting is 'DEVELOPER', reading the setting on each Evaluate.
 */
namespace miriDor.Controller.ApplicationState
{
    class DevModeActiveState : IState
    {
        #region IState Members

        public event StateChangeHandler OnChange;

        public DevModeActiveState()
        {
            miriDor.Properties.Settings.Default.SettingChanging += new System.Configuration.SettingChangingEventHandler(Default_SettingChanging);
        }

        /// <summary>
        /// Only a change to 'DEVELOPER' raises OnChange, and always with true; changing away from
        /// it raises nothing. SettingChanging fires before the value is stored, so Evaluate can
        /// still return the old value inside a handler.
        /// </summary>
        void Default_SettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            if (e.SettingKey == "clientBranch" && (string)e.NewValue == "DEVELOPER"
                && OnChange != null)
            {
                OnChange(this.State, true);
            }
        }

        public State State
        {
            get { return State.DevModeActive; }
        }

        public bool Evaluate()
        {
            return Properties.Settings.Default.clientBranch=="DEVELOPER";
        }

        #endregion
    }
}
