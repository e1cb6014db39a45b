namespace miriDor.Action.Actions
{
    /// <summary>
    /// Raised by an action to report its progress.
    /// </summary>
    internal delegate void ActionStatusEvent(object sender, ActionStatusEventArgs e);
}
