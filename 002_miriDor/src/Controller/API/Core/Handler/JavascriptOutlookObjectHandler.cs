/*
 * Exposes Outlook item operations to JavaScript. Each method marked JavascriptMethod reads the
 * calling entity and branches on its inspectorId, where a blank id means the item is not open in a
 * window. Open items are reached through the injected OutlookController's inspector and the
 * Outlook or Word interop objects it exposes. Closed items are loaded by entry and store id
 * through a Redemption session. The loader methods share state through the inspector's
 * ProgressHandler, so completeLoader only works after showLoader on the same window. Close
 * callbacks from onClose are kept per inspector id in callbackHandler until that inspector closes.
 */
using CefGlue;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Ninject;
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.Outlook;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.View.OutlookIntegration;
using miriDor.View.WindowCore;

namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// T must be an OutlookEntity with a parameterless constructor.
    /// </summary>
    internal class JavascriptOutlookObjectHandler<T> : JavascriptObjectHandler<T>, INativeHandler where T : OutlookEntity, new()
    {
        /// <summary>
        /// JavaScript close callbacks keyed by inspector id, one entry per inspector; a later
        /// onClose call on the same inspector overwrites the earlier callback.
        /// </summary>
        Dictionary<String, Mapping.IJavascriptExecutable> callbackHandler;
        public enum InsertLocation
        {
            Top, Bottom, ReplyBeforeQuoted
        }

        public enum TextFormat{
            PlainText, WordMarkup, Markdown
        }

        /// <summary>
        /// Filled by Ninject property injection after the constructor has run, so it cannot be used
        /// from the constructor.
        /// </summary>
        [Inject]
        public IApplicationContext OutlookController
        {
            get;
            set;
        }

        public JavascriptOutlookObjectHandler()
            : base()
        {
            callbackHandler = new Dictionary<string, Mapping.IJavascriptExecutable>();
        }

        #region JavascriptMethods
        [JavascriptMethod("attach", MethodExecution.Synchronized)]
        public void Attach(String externalData)
        {
            // For an item that is not open, the data goes into the entity's own fields and then to
            // AttachAppData; an entity that is neither a calendar item nor a task throws only
            // after those fields have already been set.
            OutlookEntity item = CallingObject as OutlookEntity;

            // not opened
            if (string.IsNullOrWhiteSpace(item.inspectorId))
            {
                item.appNamespace = Controller.CurrentAppNamespace;
                item.externalId = OutlookEntity.GenerateTemporaryId();
                item.externalData = externalData;

                if (item is CalendarItem || item is miriDor.Model.Entities.Task)
                {
                    OutlookController.AttachAppData(item);
                } 
                else
                {
                    throw new Exception("Only tasks & calendar items can be attached at the moment. Contact us if you need more :)");
                }
            }
            // opened, add directly to mailitem
            else
            {
                OutlookInspector inspector = OutlookController.GetInspector(item.inspectorId);
                dynamic currentItem = inspector.CurrentItem;

                // The check is on the live interop item, not the entity type, so meeting items are
                // accepted here as well as appointments and tasks.
                if (!(currentItem is Microsoft.Office.Interop.Outlook.AppointmentItem || currentItem is Microsoft.Office.Interop.Outlook.TaskItem ||
                      currentItem is Microsoft.Office.Interop.Outlook.MeetingItem))
                {
                    throw new Exception("Only tasks & calendar items can be attached at the moment. Contact us if you need more :)");
                }

                Microsoft.Office.Interop.Outlook.UserProperties props = currentItem.UserProperties;
                // Each attach on an open item adds the namespace and external-id user properties
                // to the item and assigns a new temporary id.
                Microsoft.Office.Interop.Outlook.UserProperty outlook_namespace = props.Add("velvetoNamespace", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                Microsoft.Office.Interop.Outlook.UserProperty outlook_extId = props.Add("velvetoExternalId", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                
                outlook_namespace.Value = Controller.CurrentAppNamespace;
                outlook_extId.Value = OutlookEntity.GenerateTemporaryId();

                // The external-data property is only created when data is given, so blank data
                // leaves no such property on the item.
                if (!string.IsNullOrWhiteSpace(externalData))
                {
                    Microsoft.Office.Interop.Outlook.UserProperty outlook_extData = props.Add("velvetoExternalData", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    outlook_extData.Value = externalData;
                    ComUtil.FinalReleaseObject(outlook_extData);
                }
                
                // The property wrappers are fully released once their values are set, while the
                // item itself only gets a normal release.
                ComUtil.FinalReleaseObjects(outlook_extId, outlook_namespace);
                ComUtil.ReleaseObjects(currentItem);
            }
        }

        [JavascriptMethod("showMessageBox", MethodExecution.Synchronized)]
        public void ShowMessageBox(String text)
        {
            OutlookEntity item = CallingObject as OutlookEntity;

            if (string.IsNullOrWhiteSpace(item.inspectorId)) {
                throw new Exception("MsgBox can only be shown on open item windows (inspectors)");
            }

            OutlookInspector insp = OutlookController.GetInspector(item.inspectorId);

            if (insp == null)
            {
                throw new Exception("Showing MsgBox not possible: inspectorId was not found");
            }

            // The inspector's Win32 window is the owner, so the box belongs to that item window.
            System.Windows.Forms.MessageBox.Show(insp.GetWin32Window(), text);
        }

        [JavascriptMethod("showLoader", MethodExecution.Synchronized)]
        public ProgressHandler ShowLoader(ProgressProvider[] providers = null)
        {
            // providers = null if js loader will be used

            OutlookEntity item = CallingObject as OutlookEntity;
            if (string.IsNullOrWhiteSpace(item.inspectorId)) {
                throw new Exception("Loader can only be shown on open item windows (inspectors)");
            }

            var inspector = OutlookController.GetInspector(item.inspectorId);

            if (inspector == null)
            {
                throw new Exception("Showing loader not possible: inspectorId was not found");
            }

            var handle = inspector.GetHandle();
            // The bar is hosted inside the first child window of class AfxWndW under the inspector
            // window.
            var child = SafeNativeMethods.FindWindowEx(handle,IntPtr.Zero, "AfxWndW", null);

            // The handler is stored on the inspector before the UI thread starts, so
            // completeLoader can reach it as soon as showLoader returns.
            var progressHandler = new ProgressHandler(providers);
            inspector.ProgressHandler = progressHandler;

            // The bar gets its own STA thread with its own message loop, which the WPF HwndSource
            // needs; the loop runs until the inspector's close handler ends it.
            SecureThread t = new SecureThread(delegate()
            {
                var bar = new NProgressNet.ProgressBar();
                bar.Width = 10;

                var hwndSourceParams = new System.Windows.Interop.HwndSourceParameters();
                hwndSourceParams.ParentWindow = child;
                hwndSourceParams.SetPosition(0, 0);
                hwndSourceParams.WindowStyle = 0x50000000; // WS_CHILD | WS_VISIBLE

                var s = new System.Windows.Interop.HwndSource(hwndSourceParams);
                var c = OutlookInfo.NavigationBackColor;
                
                bar.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));

                s.RootVisual = bar;
                s.SizeToContent = System.Windows.SizeToContent.Width;

                // The width starts at 10 and is then set to the host window's width;
                // SizeToContent.Width lets the HwndSource follow the bar's width.
                var newRect = SafeNativeMethods.GetWindowRectange(child);
                bar.Width = newRect.Width;

                // Subclassing the host window lets resizes keep the bar exactly as wide as the
                // host.
                var sub = new SubclassedWindow(false);
                sub.SizeChanged += new EventHandler(delegate(object s1, EventArgs s2)
                {
                    // SizeChanged may arrive outside the bar's thread, so the width update is
                    // marshalled through the bar's Dispatcher.
                    bar.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
                    {
                        bar.Width = SafeNativeMethods.GetWindowRectange(child).Width;
                    }), null);
                });

                sub.AssignHandle(child);

                // DELEGATE FOR PROGRESS HANDLER EVENTS
                EventHandler<ProgressHandlerEventArgs> progress = null;
                EventHandler<EventArgs> progressFin = null;

                progress = new EventHandler<ProgressHandlerEventArgs>(delegate(object sender, ProgressHandlerEventArgs args)
                {
                    bar.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
                    {
                        // MAXIMUM = 95%
                        int newPercentage = (int) (args.Percentage * 0.95);
                        // Progress tops out below full until Complete: 100 becomes 95, and 50
                        // becomes 47.5, which the cast truncates to 47.
                        bar.SetPercentage(newPercentage);
                    }), null);
                });

                progressFin = new EventHandler<EventArgs>(delegate(object sender, EventArgs args)
                {
                    bar.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
                    {
                        // Only the finish event fills the bar completely.
                        bar.Complete();
                    }), null);
                });

                progressHandler.OnProgressChange += progress;
                progressHandler.OnProgressFinish += progressFin;

                System.Windows.Forms.ApplicationContext context = new System.Windows.Forms.ApplicationContext();

                // HANDLERS
                EventHandler closeHandler = null;
                // On inspector close the handler tears everything down in one pass: it releases
                // the subclassed window, ends the message loop so the thread exits, and unhooks
                // itself and both progress events. It also disposes every provider.
                closeHandler = new EventHandler(delegate(object sender, EventArgs args)
                {
                    bar = null;
                    s = null;

                    sub.ReleaseHandle();

                    context.ExitThread();
                    inspector.OnClose -= closeHandler;

                    if (providers != null)
                    {
                        foreach (ProgressProvider provider in providers)
                        {
                            provider.Dispose();
                        }
                    }

                    progressHandler.OnProgressChange -= progress;
                    progressHandler.OnProgressFinish -= progressFin;
                });

                inspector.OnClose += closeHandler;

                System.Windows.Forms.Application.Run(context);
            }, ApartmentState.STA);
            t.Start(TaskPrio.CoreAndUI);

            // The handler is returned to JavaScript only when no providers were given; with
            // providers, progress comes from them and the call returns null.
            if (providers == null) return progressHandler;

            return null;
        }

        [JavascriptMethod("completeLoader", MethodExecution.Synchronized)]
        public void CompleteLoader()
        {
            OutlookEntity item = CallingObject as OutlookEntity;

            if (string.IsNullOrWhiteSpace(item.inspectorId)) {
                throw new Exception("Loader can only be completed on open item windows (inspectors)");
            }

            OutlookInspector insp = OutlookController.GetInspector(item.inspectorId);

            if (insp == null)
            {
                throw new Exception("Completing loader not possible: inspectorId was not found");
            }

            if (insp.ProgressHandler == null)
            {
                throw new Exception("Completing loader not possible: no loader was found");
            }

            // This handler was stored by a prior showLoader on the same inspector.
            insp.ProgressHandler.Complete();
        }

        [JavascriptMethod("onClose", MethodExecution.Synchronized)]
        public void OnClose(CefV8Value handler)
        {
            OutlookEntity item = CallingObject as OutlookEntity;

            if (string.IsNullOrWhiteSpace(item.inspectorId)) {
                throw new Exception("Event registration only possible on open item windows (inspectors)");
            }

            OutlookInspector insp = OutlookController.GetInspector(item.inspectorId);
            if (insp == null)
            {
                throw new Exception("Event registration not possible: inspectorId was not found");
            }

            // The callback is wrapped together with the current JavaScript context so it can be
            // run later from the close event.
            callbackHandler[item.inspectorId] = ObjectMapper.CreateJavascriptFunction(handler, Controller.CurrentContext);
            // If onClose is called twice on one inspector the proxy is subscribed twice, but the
            // first invocation removes the entry, so the second finds no key and the callback
            // still runs once.
            insp.OnClose += this.inspector_OnDeactivate;
        }

        [JavascriptMethod("send", MethodExecution.Synchronized)]
        public void SendMail()
        {
            T obj = GetCallerObject();

            if (string.IsNullOrWhiteSpace(obj.inspectorId))
            {
                throw new APIException("InsertWordMarkup can only be called on open items!");
            }

            OutlookInspector insp = OutlookController.GetInspector(obj.inspectorId);
            // The open item is treated as a mail item, and the interop Send sends it directly.
            Microsoft.Office.Interop.Outlook._MailItem item = insp.CurrentItem as Microsoft.Office.Interop.Outlook._MailItem;
            item.Send();

            ComUtil.FinalReleaseObject(item);
        }

        [JavascriptMethod("insertHtml", MethodExecution.Synchronized)]
        public void InsertHtml(String html)
        {
            var obj = GetCallerObject();
            // Only closed items are edited here, through a Redemption session opened from the
            // stored entry and store ids.
            if (!string.IsNullOrWhiteSpace(obj.inspectorId))
            {
                throw new APIException("InsertHtml can not be called on open items!");
            }

            RDOSession session = OutlookController.MapiProvider.CreateSession();
            RDOMail m = session.GetMessageFromID(obj.entryId, obj.storeId);
            int bodyFormat = m.BodyFormat;

            // The HTML goes right after the opening body tag, matching only an all-lowercase or
            // all-uppercase tag, and Replace affects every occurrence; without either tag the HTML
            // is prepended to the whole body.
            if (m.HTMLBody.Contains("<body>"))
            {
                m.HTMLBody = m.HTMLBody.Replace("<body>", "<body>" + html);
            }
            else if (m.HTMLBody.Contains("<BODY>"))
            {
                m.HTMLBody = m.HTMLBody.Replace("<BODY>", "<BODY>" + html);
            }
            else
            {
                m.HTMLBody = html + m.HTMLBody;
            }


            // convert voodoo formatting to real one :) [outlook's "correct" is wrong]
            if (bodyFormat == 1)
            {
                var font = OutlookInfo.ReadingPaneFont;
                // Example: a 10 pt Arial reading pane font gives <P STYLE="font-size: 10pt"><FONT
                // FACE="Arial">, which replaces every <P><FONT SIZE=2> in the body.
                String replaceText = "<P STYLE=\"font-size: " + font.fontSize + "pt\"><FONT FACE=\"" + font.fontFace + "\">";

                m.HTMLBody = m.HTMLBody.Replace("<P><FONT SIZE=2>", replaceText);
            }

            m.Save();

            // Both the message and the session are fully released after saving.
            ComUtil.FinalReleaseObjects(m, session);
        }

        [JavascriptMethod("removeAttachments", MethodExecution.Synchronized)]
        public void RemoveAttachments()
        {
            var obj = GetCallerObject();

            if (string.IsNullOrWhiteSpace(obj.inspectorId))
            {
                RDOSession session = OutlookController.MapiProvider.CreateSession();
                RDOMail m = session.GetMessageFromID(obj.entryId, obj.storeId);
                RDOAttachments att = m.Attachments;

                if (att != null)
                {
                    int count = att.Count;

                    // Attachment indexes are 1-based and shift down after each removal, so index 1
                    // is removed Count times, with Count read once before the loop.
                    for (int i = 1; i <= count; i++)
                    {
                        att.Remove(1);
                    }
                }

                m.Subject = m.Subject;
                m.Save();

                ComUtil.FinalReleaseObjects(att, m, session);
            }
            else 
            {
                var inspector = OutlookController.GetInspector(obj.inspectorId);
                dynamic item = inspector.CurrentItem;
                var atts = item.Attachments as Microsoft.Office.Interop.Outlook.Attachments;

                // Non-mail items and rich-text mail are saved before their attachments are
                // deleted.
                if (!(item is Microsoft.Office.Interop.Outlook.MailItem) || (item as Microsoft.Office.Interop.Outlook.MailItem).BodyFormat == Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText)
                {
                    item.Save();
                }

                // This uses the same shifting 1-based index pattern as the closed-item branch but
                // re-reads Count on each pass; each attachment wrapper is released right after
                // Delete.
                while (atts.Count > 0)
                {
                    Microsoft.Office.Interop.Outlook.Attachment att = atts[1];
                    att.Delete();
                    ComUtil.FinalReleaseObject(att);
                }

                ComUtil.FinalReleaseObjects(atts, item);
            }
        }

        [JavascriptMethod("getSelection", MethodExecution.Synchronized)]
        public String GetSelection(TextFormat format)
        {
            var obj = GetCallerObject();

            if (string.IsNullOrWhiteSpace(obj.inspectorId))
            {
                throw new APIException("getSelection can only be called on open items!");
            }

            var inspector = OutlookController.GetInspector(obj.inspectorId);
            // The selection is read through the inspector's Word editor, and it is taken from the
            // Word application rather than from the document.
            var doc = inspector.WordEditor as Microsoft.Office.Interop.Word.Document;

            if (doc == null)
            {
                throw new APIException("WordEditor not supported for this mail!");
            }

            var app = doc.Application;
            var s = app.Selection;

            String data = "";

            // Any other format, Markdown included, leaves data as the empty string.
            if (format == TextFormat.PlainText)
            {
                data = s.Text;
            }
            else if (format == TextFormat.WordMarkup)
            {
                data = s.WordOpenXML;
            }

            // The Word objects are released before the text is returned.
            ComUtil.FinalReleaseObjects(s, app, doc);

            return data;
        }
        #endregion

        #region EventHandlerProxies
        /// <summary>
        /// Runs when an inspector closes and only acts if a callback exists for that inspector: it
        /// runs the callback with no arguments, removes it and unsubscribes, so each registration
        /// fires once.
        /// </summary>
        private void inspector_OnDeactivate(object sender, EventArgs e)
        {
            OutlookInspector inspector = sender as OutlookInspector;

            // change it here (inspector closed)
            if (callbackHandler.ContainsKey(inspector.InspectorId))
            {
                callbackHandler[inspector.InspectorId].Execute(new object[] { });

                callbackHandler.Remove(inspector.InspectorId);
                inspector.OnClose -= this.inspector_OnDeactivate;
            }
        }

        #endregion
    }
}
