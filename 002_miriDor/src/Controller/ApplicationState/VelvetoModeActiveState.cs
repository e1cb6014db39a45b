/*
 * Tracks the boolean 'velvetoInternal' setting: Evaluate reads it each time, and a pending change
 * to it raises OnChange with the new value.
 */
namespace miriDor.Controller.ApplicationState
{
    class VelvetoModeActiveState : IState
    {
        #region IState Members

        public event StateChangeHandler OnChange;

        public VelvetoModeActiveState()
        {
            miriDor.Properties.Settings.Default.SettingChanging += new System.Configuration.SettingChangingEventHandler(Default_SettingChanging);
        }

        /// <summary>
        /// New values that are not bool, such as null, are ignored; the event fires before the
        /// setting is stored.
        /// </summary>
        void Default_SettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            // A switch to true or to false is reported with the new value.
            if (e.SettingKey == "velvetoInternal" && e.NewValue is bool)
            {
                if (OnChange != null)
                    OnChange(this.State, (bool)e.NewValue);
            }
        }

        public State State
        {
            get { return State.VelvetoModeActive; }
        }

        public bool Evaluate()
        {
            return Properties.Settings.Default.velvetoInternal;
        }

        #endregion
    }
}
