using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;
using miriDor.Settings;
using Newtonsoft.Json;

namespace miriDor.Utilities.Logging
{
    /// <summary>
    /// Secondary logger that sends log messages to the log endpoint of the velveto server
    /// (/user/{id}/{hostName}/log). It only sends while the user parameter
    /// "settings.remoteLogger" is set, and never blocks the caller: messages are queued and posted
    /// one at a time by a thread of its own, so they never take the thread pool the add-in's other
    /// requests need, and failures are dropped (logging them would log them remotely again).
    /// </summary>
    internal class RemoteLogger : ISecondaryLogger
    {
        private UserParameters userParameters;
        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();

        public RemoteLogger(UserParameters userParameters)
        {
            this.userParameters = userParameters;
            new Thread(() =>
            {
                foreach (string data in queue.GetConsumingEnumerable())
                    Post(data);
            }) { IsBackground = true, Name = "RemoteLogger" }.Start();
        }

        public bool Enabled
        {
            get
            {
                try
                {
                    return userParameters[UserParameters.RemoteLoggerEnabled];
                }
                catch
                {
                    // No database yet (first start), so no setting either
                    return false;
                }
            }
        }

        public void Log(string message, Severity severity, LogLevel level, string appNamespace = "velveto")
        {
            Send(message, null, severity, level, appNamespace);
        }

        public void LogException(string message, Exception ex, Severity severity, LogLevel level, string appNamespace = "velveto")
        {
            Send(message, ex, severity, level, appNamespace);
        }

        private void Send(string message, Exception ex, Severity severity, LogLevel level, string appNamespace)
        {
            if (!Enabled)
                return;

            string data = JsonConvert.SerializeObject(new
            {
                message = message,
                exception = ex == null ? null : ex.ToString(),
                severity = severity.ToString(),
                level = level.ToString(),
                appNamespace = appNamespace,
                time = DateTime.UtcNow
            });

            queue.Add(data);
        }

        private void Post(string data)
        {
            try
            {
                string userId = userParameters[UserParameters.UserId];
                string content = "hostName=" + HttpUtility.UrlEncode(Environment.MachineName)
                               + "&action=log"
                               + "&data=" + HttpUtility.UrlEncode(data);

                var request = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/" + userId + "/" + Environment.MachineName + "/log",
                                                                "POST", content, userParameters, "application/x-www-form-urlencoded");
                using (var response = request.GetResponse())
                {
                }
            }
            catch
            {
                // Not registered yet, offline or server error: the message stays in the log file only
            }
        }
    }
}
