namespace miriDor.Controller.Upgrade
{
    /// <summary>
    /// A migration bound for one version step, run at the given step of the upgrade.
    /// </summary>
    interface IUpgradeMigration
    {
        void ExecuteMigration(UpgradeType type);
    }
}
