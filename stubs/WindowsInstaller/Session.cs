// Stand-in for Microsoft.Deployment.WindowsInstaller (WiX DTF): Windows Installer is the host of
// the custom actions and is not here. This keeps the installer session's properties in memory and
// collects what the actions log, so an action can run from a plain program or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        SkipRemainingActions,
        NotExecuted
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
        public CustomActionAttribute() { }
        public CustomActionAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        private readonly List<string> log = new List<string>();

        /// <summary>Properties never set read as the empty string, as in Windows Installer.</summary>
        public string this[string property]
        {
            get { string value; return properties.TryGetValue(property, out value) ? value : ""; }
            set { properties[property] = value ?? ""; }
        }

        public IDictionary<string, string> Properties { get { return properties; } }

        public IList<string> Messages { get { return log; } }

        public void Log(string msg)
        {
            log.Add(msg);
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
    }
}
