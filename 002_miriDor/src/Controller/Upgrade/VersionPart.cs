namespace miriDor.Controller.Upgrade
{
    /// <summary>
    /// The parts of two versions that must be equal for an upgrade binding to match.
    /// </summary>
    enum VersionPart
    {
        All,
        Major,
        MajorMinor,
        MajorMinorBuild
    }
}
