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

        void Default_SettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            // Only a switch to true is reported; a switch to false raises nothing.
            if (e.SettingKey == "velvetoInternal" && e.NewValue is bool && (bool)e.NewValue == true)
            {
                if (OnChange != null)
                    OnChange(this.State, true);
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
