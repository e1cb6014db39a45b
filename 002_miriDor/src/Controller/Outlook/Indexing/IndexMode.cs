namespace miriDor.Controller.Outlook.Indexing
{
    /// <summary>
    /// Single: one folder; Delta: changes since the last scan; Full: everything, rebuilding the
    /// stored rows.
    /// </summary>
    enum IndexMode
    {
        Single,
        Delta,
        Full
    }
}
