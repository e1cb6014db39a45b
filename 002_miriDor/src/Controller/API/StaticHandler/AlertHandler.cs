/*
 * Validates an alert and publishes it as a new AlertEvent through a publisher shared by all
 * instances. AddAlert, which JavaScript calls, and the static RaiseAlert for native callers both
 * run the same path. Both return false for invalid input and when no publisher has been injected
 * yet.
 */
namespace miriDor.Controller.API.StaticHandler
{
    using miriDor.Controller.API.Core.Handler;
    using miriDor.Settings;
    using miriDor.Controller.API.Annotations;
    using miriDor.Controller.API.Entities;
    using miriDor.Event.Core;
using miriDor.Controller.API.Events;
    using miriDor.Utilities.Logging;

    /// <summary>
    /// Exposes alert creation to apps as velveto.alert.add, and publishes new alerts as
    /// AlertCreated events.
    /// </summary>
    [JavascriptBinding("velveto.alert")]
    [JavascriptEnum("alertType", typeof(AlertType))]
    [EventBinding("new",  EventType.AlertCreated)]
    class AlertHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Static so that RaiseAlert can publish without an instance; it is set through the
        /// injected SetEventPublisher, and the most recent injection wins.
        /// </summary>
        private static IEventPublisher eventPublisher { get; set; }
        [Ninject.Inject]
        public void SetEventPublisher(IEventPublisher publisher)
        {
            eventPublisher = publisher;

        }


        [JavascriptMethod("add", MethodExecution.Synchronized)]
        public bool AddAlert(Alert alert)
        {
            return AlertHandler.CreateAlert(alert);
        }

        public static bool RaiseAlert(Alert alert)
        {

            return AlertHandler.CreateAlert(alert);
        }


        private static bool CreateAlert(Alert alert)
        {

            // A null alert, a blank or whitespace-only message, or type Alert_Unknown is rejected
            // and logged.
            if (alert == null || string.IsNullOrWhiteSpace(alert.message) || alert.type == AlertType.Alert_Unknown)
            {
                Logger.Log(ErrorTexts.AlertMandatoryInfoMissing, LogLevel.enduser, false, Severity.error, "velveto");
                return false;
            }

            if (eventPublisher != null)
            {
                // True means the event was handed to the publisher.
                eventPublisher.RaiseEvent(new AlertEvent(alert, ChangeType.New));
                return true;
            }
            else
            {

                Logger.Log("Event publisher null - should never happens", LogLevel.enduser, false, Severity.error, "velveto");
                return false;
            }
        }

    }
}
