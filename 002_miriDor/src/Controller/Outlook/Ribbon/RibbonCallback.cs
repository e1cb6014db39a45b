namespace miriDor.Controller.Outlook.Ribbon
{
    /// <summary>
    /// Kind of ribbon callback handed to a node.
    /// </summary>
    enum RibbonCallback
    {
        OnAction,
        OnChange
    }
}
