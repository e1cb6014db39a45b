// Stand-in for Outlook's ribbon (Office's Fluent UI is not here): asks the add-in's
// IRibbonExtensibility for the custom UI XML of a ribbon id when that ribbon is first shown (the
// explorer's at start, an inspector's when such an item is opened), calls the customUI's onLoad with
// the IRibbonUI, reads labels through the get* callbacks, and on a click calls the control's
// onAction callback by name with the control (Id, Tag, Context = the window).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }

        public object Context { get; set; }

        public string Tag { get; set; }
    }

    class RibbonHost : IRibbonUI
    {
        public const string ExplorerRibbonId = "Microsoft.Outlook.Explorer";
        static readonly string[] clickable = { "button", "toggleButton", "checkBox" };

        readonly Outlook.Application outlook;
        readonly Dictionary<string, XElement> ribbons = new Dictionary<string, XElement>();
        readonly Dictionary<string, bool> pressed = new Dictionary<string, bool>();

        public IRibbonExtensibility Extensibility;

        /// <summary>Raised (on any thread) when the add-in invalidates the ribbon or a control.</summary>
        public event Action Invalidated;

        public RibbonHost(Outlook.Application outlook)
        {
            this.outlook = outlook;
        }

        /// <summary>The ribbon id Outlook uses for an inspector of the item.</summary>
        public static string InspectorRibbonId(object item)
        {
            if (item is Outlook.AppointmentItem)
                return "Microsoft.Outlook.Appointment";
            if (item is Outlook.TaskItem)
                return "Microsoft.Outlook.Task";
            if (item is Outlook.ContactItem)
                return "Microsoft.Outlook.Contact";
            if (item is Outlook.MeetingItem)
                return ((Outlook.MeetingItem)item).Sent ? "Microsoft.Outlook.MeetingRequest.Read" : "Microsoft.Outlook.MeetingRequest.Send";
            var mail = item as Outlook.MailItem;
            return mail != null && !mail.Sent ? "Microsoft.Outlook.Mail.Compose" : "Microsoft.Outlook.Mail.Read";
        }

        /// <summary>Asks the add-in for the ribbon's XML the first time the ribbon is shown.</summary>
        public void Load(string ribbonId)
        {
            if (Extensibility == null || ribbons.ContainsKey(ribbonId))
                return;
            ribbons[ribbonId] = null;
            string xml = Extensibility.GetCustomUI(ribbonId);
            if (string.IsNullOrWhiteSpace(xml))
            {
                Console.WriteLine("Ribbon " + ribbonId + ": no custom UI.");
                return;
            }
            XElement root = XElement.Parse(xml);
            ribbons[ribbonId] = root;
            Console.WriteLine("Ribbon " + ribbonId + ": " + Controls(ribbonId).Count() + " controls.");
            var onLoad = root.Attribute("onLoad");
            if (onLoad != null)
                Callback(onLoad.Value, this);
        }

        /// <summary>The clickable controls of a loaded ribbon.</summary>
        public IEnumerable<XElement> Controls(string ribbonId)
        {
            XElement root;
            if (!ribbons.TryGetValue(ribbonId, out root) || root == null)
                return Enumerable.Empty<XElement>();
            return root.Descendants().Where(e => e.Attribute("id") != null && clickable.Contains(e.Name.LocalName)).ToList();
        }

        IRibbonControl Control(XElement e, object context)
        {
            var tag = e.Attribute("tag");
            return new RibbonControl { Id = e.Attribute("id").Value, Tag = tag == null ? null : tag.Value, Context = context };
        }

        /// <summary>What the control shows: its label, else what getLabel answers, else its id.</summary>
        public string Label(XElement e, object context)
        {
            var label = e.Attribute("label");
            if (label != null)
                return label.Value;
            var getLabel = e.Attribute("getLabel");
            if (getLabel != null)
            {
                try
                {
                    return Convert.ToString(Callback(getLabel.Value, Control(e, context)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("getLabel of " + e.Attribute("id").Value + " failed: " + AddInDomain.Unwrap(ex).Message);
                }
            }
            return e.Attribute("id").Value;
        }

        /// <summary>The window a ribbon belongs to: the explorer, or the last opened inspector of that ribbon id.</summary>
        object ContextOf(string ribbonId)
        {
            if (ribbonId == ExplorerRibbonId)
                return outlook.ActiveExplorer();
            return outlook.Inspectors.Cast<Outlook.Inspector>().LastOrDefault(i => InspectorRibbonId(i.CurrentItem) == ribbonId);
        }

        /// <summary>Clicks a control of a loaded ribbon (or of a dynamic menu's content) by id.</summary>
        public void Click(string controlId)
        {
            foreach (var ribbon in ribbons.Where(r => r.Value != null).ToList())
            {
                object context = ContextOf(ribbon.Key);
                var e = Find(ribbon.Value, controlId, context);
                if (e == null)
                    continue;
                var control = Control(e, context);
                var onAction = e.Attribute("onAction");
                if (onAction == null)
                {
                    Console.WriteLine("Control " + controlId + " has no onAction.");
                    return;
                }
                Console.WriteLine("Click " + controlId + " (" + ribbon.Key + ") -> " + onAction.Value);
                if (e.Name.LocalName == "button")
                {
                    Callback(onAction.Value, control);
                }
                else
                {
                    bool now = !Pressed(e, control);
                    pressed[controlId] = now;
                    Callback(onAction.Value, control, now);
                }
                return;
            }
            Console.WriteLine("No control " + controlId + " in the ribbons loaded (" + string.Join(", ", ribbons.Keys) + ").");
        }

        bool Pressed(XElement e, IRibbonControl control)
        {
            var getPressed = e.Attribute("getPressed");
            if (getPressed != null)
                return Convert.ToBoolean(Callback(getPressed.Value, control));
            bool value;
            return pressed.TryGetValue(control.Id, out value) ? value : e.Attribute("pressed") != null && (bool)e.Attribute("pressed");
        }

        /// <summary>The control with the id; dynamic menus are opened (getContent) to look inside.</summary>
        XElement Find(XElement root, string controlId, object context)
        {
            foreach (var e in root.Descendants())
            {
                var id = e.Attribute("id");
                if (id != null && id.Value == controlId && clickable.Contains(e.Name.LocalName))
                    return e;
                if (id != null && e.Name.LocalName == "dynamicMenu" && e.Attribute("getContent") != null)
                {
                    string content = Convert.ToString(Callback(e.Attribute("getContent").Value, Control(e, context)));
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        var found = Find(XElement.Parse(content), controlId, context);
                        if (found != null)
                            return found;
                    }
                }
            }
            return null;
        }

        /// <summary>Calls the add-in's callback method of that name with the arguments.</summary>
        object Callback(string name, params object[] args)
        {
            var method = Extensibility.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null)
                throw new MissingMethodException(Extensibility.GetType().FullName, name);
            return method.Invoke(Extensibility, args);
        }

        public void Invalidate()
        {
            Invalidated?.Invoke();
        }

        public void InvalidateControl(string ControlID)
        {
            Invalidated?.Invoke();
        }
    }
}
