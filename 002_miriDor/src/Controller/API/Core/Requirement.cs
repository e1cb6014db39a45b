namespace miriDor.Controller.API.Core
{
    /// <summary>
    /// Requirement an app places on the delivery of an event to its callback
    /// (velveto.requirement, set through container.require(...) after registering with "on").
    /// </summary>
    public enum Requirement
    {
        /// <summary>
        /// The callback runs when the event occurs.
        /// </summary>
        none = 0,

        /// <summary>
        /// Delivery is guaranteed: the event is stored as a command of the app and the callback
        /// runs when the command is executed (event types marked RequiredSupported).
        /// </summary>
        guaranteed = 1
    }
}
