/*
 * Runs one app with the Notifications authorization that subscribes to new alerts. It then adds a
 * valid alert, an alert with an empty message and a notification with an empty title. The test
 * checks which calls succeed, which alerts reach the subscriber, and what the host logs for the
 * rejected notification.
 */
using Xunit;

namespace velveto.Tests.Data
{
    public class AlertTests
    {
        private const string Ns = "com.example.alerts";

        [Fact]
        public void AlertsReachTheirSubscribersAndNotificationsNeedATitle()
        {
            string script = DataApp.Script(Ns,
                @"velveto.alert.on('new', function (t, alert) { L('alert ' + alert.type + ' ' + alert.message + ' ' + (alert.action && alert.action.description)); });",
                @"L('added ' + velveto.alert.add({ type: velveto.alert.alertType.warning, message: 'Disk almost full', action: { description: 'Clean up', url: 'http://127.0.0.1/' } }));
                  L('no message ' + velveto.alert.add({ type: velveto.alert.alertType.info, message: '' }));
                  L('no title ' + velveto.notification.show({ title: '', text: 'Body', click: function () { } }));");
            using (var host = DataApp.Start(Ns, script, "Notifications"))
            {
                // DataApp.Start has already waited for run() to log done, but delivery to the
                // subscriber is awaited separately here.
                host.WaitForLog("T alert ");
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("added true", lines);
                Assert.Contains("alert 2 Disk almost full Clean up", lines);
                Assert.Contains("no message false", lines);
                // The rejected alert must not reach the subscriber, so no line starting with
                // 'alert 3' may appear.
                Assert.DoesNotContain(lines, l => l.StartsWith("alert 3"));
                Assert.Contains("no title null", lines);
                Assert.Contains("The title of the notification must not be empty.", host.Log);
            }
        }
    }
}
