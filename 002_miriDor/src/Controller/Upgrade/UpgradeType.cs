namespace miriDor.Controller.Upgrade
{
    /// <summary>
    /// The step of an upgrade a migration is run for.
    /// </summary>
    enum UpgradeType
    {
        PostDbUpgrade
    }
}
