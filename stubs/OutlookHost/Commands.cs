// Stand-in for Outlook as the add-in's host (see Program.cs): the Outlook user's actions the add-in's
// jobs react to, as console commands. Items are made and changed through the Outlook object model;
// mail arrives as a server would deliver it (through Redemption, then Outlook's NewMailEx).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    class Commands
    {
        const string Help = @"Commands (values with spaces in ""quotes"", #n = item n of the last list):
  deliver subject=... [from=...] [to=...] [body=...] [html=...] [attach=<file>]...   a mail arrives in the Inbox
  add appointment|task|contact Property=value ...   e.g. add appointment Subject=Review Start=""2030-05-01 10:00"" End=""2030-05-01 11:00""
  change #n|<entry id> Property=value ...           changes and saves an item
  open #n|<entry id>                                 opens the item in an inspector
  close [#n|<entry id>]                              closes the item's inspector (the last opened one)
  click <control id> [#n|<entry id>]                 clicks a ribbon button (with that item selected)
  folder <name>                                      switches the main window to a folder (Inbox, Calendar, Tasks/Sub, ...)
  list [folder]                                      lists the items of the current (or given) folder
  quit                                               closes Outlook (the add-in's Shutdown)";

        readonly AddInDomain host;
        readonly RDOSession session;
        readonly List<string> lastList = new List<string>();

        public Commands(AddInDomain host)
        {
            this.host = host;
            // a Redemption session on Outlook's own logon, as add-ins make them
            session = RedemptionLoader.new_RDOSession();
            session.MAPIOBJECT = host.Outlook.Session.MAPIOBJECT;
        }

        Outlook.Application App
        {
            get { return host.Outlook; }
        }

        public bool Run(string line)
        {
            var args = Tokenize(line);
            if (args.Count == 0)
                return true;
            switch (args[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "deliver":
                    Deliver(Values(args, 1));
                    break;
                case "add":
                    Add(args.Count > 1 ? args[1] : "", Values(args, 2));
                    break;
                case "change":
                    Change(Item(Arg(args, 1)), Values(args, 2));
                    break;
                case "open":
                    object item = Item(Arg(args, 1));
                    ((dynamic)item).Display(false);
                    Console.WriteLine("Opened " + Describe(item));
                    break;
                case "close":
                    CloseInspector(args.Count > 1 ? Item(args[1]) : null);
                    break;
                case "click":
                    Click(Arg(args, 1), args.Count > 2 ? Item(args[2]) : null);
                    break;
                case "folder":
                    SwitchFolder(Folder(Arg(args, 1)));
                    break;
                case "list":
                    List(args.Count > 1 ? Folder(args[1]) : App.ActiveExplorer().CurrentFolder);
                    break;
                case "quit":
                case "exit":
                    host.Quit();
                    return false;
                default:
                    Console.WriteLine("Unknown command " + args[0] + " ('help' lists the commands).");
                    break;
            }
            return true;
        }

        static string Arg(List<string> args, int index)
        {
            if (args.Count <= index)
                throw new ArgumentException("'" + args[0] + "' needs more arguments ('help' lists them)");
            return args[index];
        }

        /// <summary>Words of the line; "double quotes" keep spaces.</summary>
        static List<string> Tokenize(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                        result.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
                result.Add(current.ToString());
            return result;
        }

        /// <summary>The Name=value pairs from the index on, in order (a name may repeat).</summary>
        static List<KeyValuePair<string, string>> Values(List<string> args, int from)
        {
            return args.Skip(from).Select(a =>
            {
                int eq = a.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException("Expected Name=value, got " + a);
                return new KeyValuePair<string, string>(a.Substring(0, eq), a.Substring(eq + 1));
            }).ToList();
        }

        static string Value(List<KeyValuePair<string, string>> values, string name, string fallback = null)
        {
            var found = values.Where(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            return found.Count > 0 ? found.Last().Value : fallback;
        }

        /// <summary>A mail from outside arrives in the Inbox: unread, received now; then Outlook's NewMailEx.</summary>
        void Deliver(List<KeyValuePair<string, string>> values)
        {
            var inbox = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
            RDOMail mail = inbox.Items.Add("IPM.Note");
            DateTime now = DateTime.Now;
            mail.Sent = true;
            mail.UnRead = true;
            string from = Value(values, "from", "sender@example.net");
            string name, address;
            SplitAddress(from, out name, out address);
            mail.SenderName = name;
            mail.SenderEmailAddress = address;
            mail.Subject = Value(values, "subject", "");
            string html = Value(values, "html");
            if (html != null)
                mail.HTMLBody = html;
            else
                mail.Body = Value(values, "body", "");
            foreach (var to in (Value(values, "to") ?? session.CurrentUser.SMTPAddress).Split(';', ',').Where(t => t.Trim().Length > 0))
                mail.Recipients.Add(to.Trim());
            foreach (var file in values.Where(v => v.Key.Equals("attach", StringComparison.OrdinalIgnoreCase)))
                mail.Attachments.Add(file.Value);
            mail.SentOn = now;
            mail.ReceivedTime = now;
            mail["http://schemas.microsoft.com/mapi/proptag/0x1035001F"] = "<" + Guid.NewGuid().ToString("N") + "@example.net>";
            mail.Save();
            Console.WriteLine("Delivered " + mail.EntryID);
            // Outlook's NewMailEx takes a comma-separated string of entry ids, which can name
            // several items; here each delivery raises it with exactly one id.
            App.OnNewMailEx(mail.EntryID);
        }

        static void SplitAddress(string text, out string name, out string address)
        {
            int lt = text.IndexOf('<');
            if (lt >= 0 && text.EndsWith(">"))
            {
                address = text.Substring(lt + 1, text.Length - lt - 2).Trim();
                name = text.Substring(0, lt).Trim();
            }
            else
            {
                name = address = text.Trim();
            }
        }

        /// <summary>A new item, as made in Outlook's window: an appointment starts at the next full hour and lasts 30 minutes unless told otherwise.</summary>
        void Add(string kind, List<KeyValuePair<string, string>> values)
        {
            object item;
            switch (kind.ToLowerInvariant())
            {
                case "appointment":
                    var appt = (Outlook.AppointmentItem)App.CreateItem(Outlook.OlItemType.olAppointmentItem);
                    DateTime start = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
                    appt.Start = start;
                    appt.End = start.AddMinutes(30);
                    item = appt;
                    break;
                case "task":
                    item = App.CreateItem(Outlook.OlItemType.olTaskItem);
                    break;
                case "contact":
                    item = App.CreateItem(Outlook.OlItemType.olContactItem);
                    break;
                default:
                    throw new ArgumentException("add appointment|task|contact, not " + kind);
            }
            Change(item, values);
        }

        void Change(object item, List<KeyValuePair<string, string>> values)
        {
            var appt = item as Outlook.AppointmentItem;
            int duration = appt != null ? appt.Duration : 0;
            foreach (var v in values)
                Set(item, v.Key, v.Value);
            // as in Outlook, a new start keeps the appointment's length
            if (appt != null && Value(values, "Start") != null && Value(values, "End") == null && Value(values, "EndUTC") == null)
                appt.End = appt.Start.AddMinutes(duration);
            ((dynamic)item).Save();
            Console.WriteLine("Saved " + ((dynamic)item).EntryID);
        }

        /// <summary>Sets a property of the Outlook item, or of the same message through Redemption when Outlook's item has no such property.</summary>
        void Set(object item, string name, string text)
        {
            object target = item;
            var property = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                target = (object)session.GetRDOObjectFromOutlookObject(item);
                property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            }
            if (property == null || !property.CanWrite)
                throw new ArgumentException("The item has no property " + name + " to set");
            property.SetValue(target, Convert(text, property.PropertyType), null);
        }

        static object Convert(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text == "1";
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>An item by #n (of the last list) or by entry id.</summary>
        object Item(string reference)
        {
            string entryId = reference;
            if (reference.StartsWith("#"))
            {
                int n = int.Parse(reference.Substring(1), CultureInfo.InvariantCulture);
                if (n < 1 || n > lastList.Count)
                    throw new ArgumentException("No item " + reference + " in the last list");
                entryId = lastList[n - 1];
            }
            return App.Session.GetItemFromID(entryId);
        }

        /// <summary>A folder by path below the top of the default store (Inbox, Calendar/Team, ...).</summary>
        Outlook.MAPIFolder Folder(string path)
        {
            Outlook.MAPIFolder folder = App.Session.DefaultStore.GetRootFolder();
            foreach (string name in path.Split('/', '\\').Where(n => n.Length > 0))
                folder = folder.Folders[name];
            return folder;
        }

        /// <summary>The main window shows another folder (BeforeFolderSwitch, FolderSwitch).</summary>
        internal void SwitchFolder(Outlook.MAPIFolder folder)
        {
            var explorer = App.ActiveExplorer();
            explorer.CurrentFolder = folder;
            Console.WriteLine(explorer.CurrentFolder.EntryID == folder.EntryID ? "Showing " + folder.Name : "The switch to " + folder.Name + " was cancelled");
        }

        void List(Outlook.MAPIFolder folder)
        {
            lastList.Clear();
            var items = folder.Items;
            Console.WriteLine(folder.Name + ": " + items.Count + " item(s)");
            int n = 0;
            foreach (object item in items)
            {
                dynamic d = item;
                lastList.Add((string)d.EntryID);
                Console.WriteLine("  #" + (++n) + "  " + Describe(item) + "  " + d.EntryID);
            }
        }

        internal static string Describe(object item)
        {
            var appt = item as Outlook.AppointmentItem;
            if (appt != null)
                return "Appointment \"" + appt.Subject + "\" " + appt.Start.ToString("yyyy-MM-dd HH:mm") + " - " + appt.End.ToString("yyyy-MM-dd HH:mm");
            var task = item as Outlook.TaskItem;
            if (task != null)
                return "Task \"" + task.Subject + "\" " + task.Status + (task.DueDate.Year < 4501 ? " due " + task.DueDate.ToString("yyyy-MM-dd") : "");
            var contact = item as Outlook.ContactItem;
            if (contact != null)
                return "Contact \"" + contact.Subject + "\" " + contact.Email1Address;
            var mail = item as Outlook.MailItem;
            if (mail != null)
                return "Mail \"" + mail.Subject + "\" from " + mail.SenderEmailAddress + " to " + mail.To + (mail.Sent ? " " + mail.ReceivedTime.ToString("yyyy-MM-dd HH:mm") : " (unsent)")
                    + " \"" + (mail.Body ?? "").Split('\n')[0].Trim() + "\"";
            return ((dynamic)item).Class + " \"" + ((dynamic)item).Subject + "\"";
        }

        /// <summary>The user closes an item's window: the item's, else the one opened last.</summary>
        void CloseInspector(object item)
        {
            var open = App.Inspectors.Cast<Outlook.Inspector>().ToList();
            var inspector = item == null ? open.LastOrDefault() : open.LastOrDefault(i => (string)((dynamic)i.CurrentItem).EntryID == (string)((dynamic)item).EntryID);
            if (inspector == null)
                throw new ArgumentException(item == null ? "No item is open" : "The item is not open");
            // A user who closes a changed item's window in Outlook is asked whether to save; here
            // the inspector closes with the changes discarded and no prompt.
            inspector.Close(Outlook.OlInspectorClose.olDiscard);
            Console.WriteLine("Closed " + Describe(inspector.CurrentItem));
        }

        /// <summary>Selects the item (if given) in the main window, then clicks the ribbon control.</summary>
        void Click(string controlId, object item)
        {
            if (item != null)
            {
                var explorer = App.ActiveExplorer();
                explorer.ClearSelection();
                explorer.AddToSelection(item);
            }
            host.Ribbon.Click(controlId);
        }
    }
}
