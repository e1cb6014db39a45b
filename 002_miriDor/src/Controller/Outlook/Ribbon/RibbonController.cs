/*
 * Serves Outlook's ribbon customization. Office asks GetCustomUI for each ribbon's XML and then
 * calls the Ribbon_ methods named in that XML; the ribbonCallbacks table maps each callback
 * attribute to the method that serves it. Every getter first asks the ribbon runtime for a live
 * RibbonNode by control ID. Until InitializeRuntime supplies a runtime, or when no node is
 * registered, it falls back to the XML cached in preRuntimeInformation and to the serialized tag
 * on the control. Action and change callbacks go through HandleCallback, which turns the control's
 * Outlook context (explorer, selection or inspector) into a RibbonCallbackContext of entities and
 * runs the node's callback. Refresh invalidates the ribbon so Office queries the getters again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Model.ApiEntities;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using miriDor.Model.Entities;
using System.Runtime.InteropServices;
using Redemption;
using System.Threading.Tasks;
using System.Drawing;
using miriDor.View.OutlookIntegration;
using miriDor.Controller.Outlook;
using miriDor.Model.EntityCore;
using System.Reflection;
using miriDor.Controller.API.Apps;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Ribbon
{
    /// <summary>
    /// Office reaches GetCustomUI and every Ribbon_ callback through COM late binding, so the class
    /// and its public callback methods must be visible to COM.
    /// </summary>
    [ComVisible(true)]
    public class RibbonController : IRibbonExtensibility
    {
        /// <summary>
        /// Set by Ribbon_onLoad when Office hands over the ribbon; Refresh and the runtime's
        /// Initialize both need it, and it is null before onLoad runs.
        /// </summary>
        private IRibbonUI ribbon;
        /// <summary>
        /// Null until InitializeRuntime runs. Every getter tests it first to choose between live
        /// RibbonNode attributes and the cached pre-runtime XML.
        /// </summary>
        private IRibbonRuntime ribbonRuntime;
        private AppFacade appFacade;
        IApplicationContext outlookController;
        /// <summary>
        /// Parsed ribbon XML keyed by ribbon ID (from GetCustomUI) or by dynamic control ID (from
        /// Ribbon_getContent). Each key is parsed only on its first load, and FindXmlNode searches
        /// every cached document.
        /// </summary>
        Dictionary<string, XmlDocument> preRuntimeInformation;

        /// <summary>
        /// Becomes true when a loaded ribbon XML starts with the initial-XML marker; while no
        /// runtime node exists, Ribbon_getEnabled then reports every control as disabled.
        /// </summary>
        bool firstRun = false;

        public RibbonController()
        { 
            // Must exist before GetCustomUI runs, because Office can ask for ribbon XML right
            // after construction.
            preRuntimeInformation = new Dictionary<string, XmlDocument>();
            // Fills the static callback table so GetMethodNameForXmlAttribute can resolve
            // attribute names as soon as an instance exists.
            AssignMethods();
        }

        /// <summary>
        /// Attaches the ribbon runtime, facade and Outlook context after the add-in has loaded. If
        /// Office has not called Ribbon_onLoad yet, ribbon is still null here; onLoad later repeats
        /// Initialize with the real ribbon, so the two calls may arrive in either order.
        /// </summary>
        internal void InitializeRuntime(IRibbonRuntime runtime, AppFacade facade, IApplicationContext controller)
        {
            ribbonRuntime = runtime;
            ribbonRuntime.Initialize(ribbon);
            this.appFacade = facade;
            this.outlookController = controller;

        }

        /// <summary>
        /// Static, so every constructed RibbonController replaces the whole table. Lookups only
        /// read method names, which are the same for every instance.
        /// </summary>
        private static Dictionary<string, MulticastDelegate> ribbonCallbacks;
            

        /// <summary>
        /// Builds the table from ribbon XML callback attribute names to delegates. The delegate
        /// type of each entry fixes the parameter list Office uses for that callback.
        /// </summary>
        public void AssignMethods()
        {
            ribbonCallbacks = new Dictionary<string, MulticastDelegate>();

            // Keys are the attribute names used in ribbon XML. Both onAction variants and onChange
            // end in HandleCallback and differ only in the parameters they pass on.
            ribbonCallbacks["onAction"] = new VoidMethod(Ribbon_onAction);
            ribbonCallbacks["onActionSelection"] = new VoidSelectionMethod(Ribbon_onAction_Selection);
            ribbonCallbacks["onActionToggle"] = new VoidBoolMethod(Ribbon_onAction_Toggle);
            ribbonCallbacks["onChange"] = new VoidStringMethod(Ribbon_onChange);

            ribbonCallbacks["getTitle"] = new StringMethod(Ribbon_getTitle);
            ribbonCallbacks["getImage"] = new ImageMethod(Ribbon_getImage);

            //bool
            ribbonCallbacks["getEnabled"] = new BoolMethod(Ribbon_getEnabled);

            //string
            ribbonCallbacks["getDescription"] = new StringMethod(Ribbon_getDescription);
            ribbonCallbacks["getLabel"] = new StringMethod(Ribbon_getLabel);
            ribbonCallbacks["getKeytip"] = new StringMethod(Ribbon_getKeytip);

            //RibbonControlSize
            ribbonCallbacks["getSize"] = new SizeMethod(Ribbon_getSize);

            ribbonCallbacks["getScreentip"] = new StringMethod(Ribbon_getScreentip);
            ribbonCallbacks["getSupertip"] = new StringMethod(Ribbon_getSupertip);

            //bool
            ribbonCallbacks["getVisible"] = new BoolMethod(Ribbon_getVisible);
            ribbonCallbacks["getShowImage"] = new BoolMethod(Ribbon_getShowImage);
            ribbonCallbacks["getShowLabel"] = new BoolMethod(Ribbon_getShowLabel);
            ribbonCallbacks["getPressed"] = new BoolMethod(Ribbon_getPressed);

            ribbonCallbacks["getItemCount"] = new IntMethod(Ribbon_getItemCount);
            ribbonCallbacks["getItemID"] = new ItemStringMethod(Ribbon_getItemID);
            ribbonCallbacks["getItemImage"] = new ItemImageMethod(Ribbon_getItemImage);
            ribbonCallbacks["getItemLabel"] = new ItemStringMethod(Ribbon_getItemLabel);
            ribbonCallbacks["getItemScreentip"] = new ItemStringMethod(Ribbon_getItemScreenTip);
            ribbonCallbacks["getItemSupertip"] = new ItemStringMethod(Ribbon_getItemSuperTip);

            ribbonCallbacks["getText"] = new StringMethod(Ribbon_getText);
            ribbonCallbacks["getSelectedItemID"] = new StringMethod(Ribbon_getSelectedItemID);
            ribbonCallbacks["getSelectedItemIndex"] = new IntMethod(Ribbon_getSelectedItemIndex);
            ribbonCallbacks["getContent"] = new StringMethod(Ribbon_getContent);

            ribbonCallbacks["getItemHeight"] = new IntMethod(Ribbon_getItemHeight);
            ribbonCallbacks["getItemWidth"] = new IntMethod(Ribbon_getItemWidth);

        }

        //Method definitions
        private delegate void VoidMethod(IRibbonControl control);
        /// <summary>
        /// One delegate type per callback signature Office uses: plain control, control plus
        /// selection, toggle state, text, or item index, each with its return type.
        /// </summary>
        private delegate void VoidSelectionMethod(IRibbonControl control, string selectedId, int selectedIndex);
        private delegate void VoidBoolMethod(IRibbonControl control, bool pressed);
        private delegate void VoidStringMethod(IRibbonControl control, string text);
        private delegate string StringMethod(IRibbonControl control);
        private delegate Microsoft.Office.Core.RibbonControlSize SizeMethod(IRibbonControl control);
        private delegate bool BoolMethod(IRibbonControl control);
        private delegate int IntMethod(IRibbonControl control);
        private delegate System.Drawing.Image ImageMethod(IRibbonControl control);
        private delegate string ItemStringMethod(IRibbonControl control, int index);
        private delegate System.Drawing.Image ItemImageMethod(IRibbonControl control, int index);

        /// <summary>
        /// Returns the name of the method bound to a ribbon XML callback attribute, for example
        /// "getLabel" gives "Ribbon_getLabel". Unknown attributes give null.
        /// </summary>
        public static string GetMethodNameForXmlAttribute(string attribute)
        {
            if(ribbonCallbacks.ContainsKey(attribute))
            {
                MulticastDelegate methodDelegate = ribbonCallbacks[attribute];
                // Each entry is a single delegate, so the first invocation-list element is the
                // method itself.
                var delObj = methodDelegate.GetInvocationList();
                var del = delObj[0];

                return del.Method.Name;
            }
            else return null;
        }


        #region IRibbonExtensibility Members

        /// <summary>
        /// Returns the custom ribbon XML from the ribbon XML file
        /// </summary>
        /// <param name="ribbonID">Ribbon id of this instance, e.g. Microsoft.Mail.Compose</param>
        /// <returns>XML as string</returns>
        public string GetCustomUI(string ribbonID)
        {
            // The path comes from the ribbon ID Office passes, for example a compose-mail ribbon.
            // A missing file yields an empty string, which means no customization for that ribbon.
            string xmlPath = RibbonNodeRuntime.GetRibbonXmlPath(ribbonID);
            if (File.Exists(xmlPath))
            {
                string ribbonXml = null;
                using (StreamReader sr = File.OpenText(xmlPath))
                {
                    ribbonXml = sr.ReadToEnd();
                    // The literal prefix marks the initial XML written before any app has
                    // contributed controls. Seeing it switches firstRun on, and nothing here
                    // switches it back off.
                    if (ribbonXml.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!-- InitialXml -->")) //Hack for determining initial load
                        firstRun = true;
                    
                    // Only the first XML loaded for a ribbon ID is cached. A later GetCustomUI for
                    // the same ID returns the fresh text but keeps the earlier parsed document for
                    // fallback lookups.
                    if(!preRuntimeInformation.ContainsKey(ribbonID))
                    {
                        var doc = new XmlDocument();
                        // With no resolver, loading does not fetch external DTDs or entities
                        // referenced from the file.
                        doc.XmlResolver = null;
                        doc.LoadXml(ribbonXml);
                        preRuntimeInformation[ribbonID] = doc;
                    }
                }
                // The raw text is returned exactly as read; the parsed copy serves only the
                // pre-runtime getters.
                return ribbonXml;    
            }
            else
                return "";
        }

        #endregion


        /// <summary>
        /// Converts the Office callback context into entities for the app callback. Explorers yield
        /// the inline response or the current selection, selections yield mail items or
        /// attachments, and inspectors yield their single current item with a target chosen by item
        /// kind. A MAPI session is opened for the whole call and released at the end.
        /// </summary>
        RibbonCallbackContext GetRibbonContext(IRibbonControl control, RibbonCallback callbackType)
        {
            var context = new RibbonCallbackContext();

            // The session is used to build entities for saved items and is released once at the
            // bottom, after every branch has run.
            RDOSession session = outlookController.MapiProvider.CreateSession();
            dynamic obj = control.Context;
            if (obj is Microsoft.Office.Interop.Outlook.Explorer)
            {
                // The version check guards ActiveInlineResponse, which is read only on Outlook
                // versions 15 and above.
                if (OutlookInfo.OutlookVersion >= 15)
                {
                    dynamic inlineResponse = (obj as Microsoft.Office.Interop.Outlook.Explorer).ActiveInlineResponse;
                    if (inlineResponse != null)
                    {
                        context.ribbonTarget = RibbonTarget.ExplorerInlineResponse;
                        // The inline reply has no inspector window, so it is registered as one to
                        // get an inspectorId. That ID is stored on the entity so later calls can
                        // find the same draft.
                        string inspectorId = outlookController.RegisterInlineInspector(obj as Microsoft.Office.Interop.Outlook.Explorer);
                        context.items = new OutlookEntity[1];
                        context.items[0] = outlookController.GetOutlookEntityFromInspector(inspectorId, inlineResponse);
                        (context.items[0] as OutlookEntity).inspectorId = inspectorId;

                        ComUtil.FinalReleaseObjects(inlineResponse);
                    }
                }
                // The target is still Default here only when no inline response was taken above,
                // so the regular explorer selection is used instead.
                if(context.ribbonTarget == RibbonTarget.Default)
                {
                    context.ribbonTarget = RibbonTarget.Explorer;
                    try
                    {
                        Microsoft.Office.Interop.Outlook.Selection selection = (obj as Microsoft.Office.Interop.Outlook.Explorer).Selection;
                        if (selection != null)
                        {

                            //Build entities for all selected items
                            context.items = new OutlookEntity[selection.Count];
                            // Outlook collections are 1-based; item i goes to array slot i - 1.
                            // Example: a selection of three mails fills slots 0, 1 and 2. Each COM
                            // item is released as soon as its entity exists.
                            for (int i = 1; i <= selection.Count; i++)                               
                            {
                                dynamic item = selection[i];
                                context.items[i - 1] = outlookController.GetOutlookEntityFromNative(item, session);
                                ComUtil.FinalReleaseObjects(item);                                
                            }
                        }
                        // Releases the selection and the explorer itself. The catch below releases
                        // the explorer too, so neither path keeps it referenced.
                        ComUtil.FinalReleaseObjects(selection, obj);
                    }
                    catch (Exception)
                    {
                        // Any failure while reading the selection leaves an empty item array, so
                        // callbacks still run with no entities instead of a partial list.
                        context.items = new OutlookEntity[0];
                        ComUtil.FinalReleaseObject(obj);
                    }
                }
            }
            else if(obj is Microsoft.Office.Interop.Outlook.Selection)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.Selection selection = obj as Microsoft.Office.Interop.Outlook.Selection;
                    if (selection != null)
                    {
                        // Attachment selections produce EmailAttachment entities; any other
                        // selection class is treated as a list of Outlook items.
                        if (selection.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olAttachmentSelection)
                        {
                            context.ribbonTarget = RibbonTarget.AttachmentSelection;
                            context.items = new EmailAttachment[selection.Count];
                            dynamic databag = (obj as Microsoft.Office.Interop.Outlook.AttachmentSelection).Parent;
                            string inspectorId = null;
                            // An inspector is registered only when the parent item has unsaved
                            // changes. For saved parents every attachment entity gets a null
                            // inspectorId.
                            if(!databag.Saved) { 
                                inspectorId = outlookController.RegisterInspector(databag.GetInspector);
                            }
                            ComUtil.FinalReleaseObject(databag);
                            for (int i = 1; i <= selection.Count; i++)
                            {
                                // Each COM attachment is converted and released at once; all
                                // entities share the parent's inspectorId.
                                var attachment = selection[i] as Microsoft.Office.Interop.Outlook.Attachment;
                                context.items[i-1] = attachment.AsAttachmentEntity();
                                (context.items[i - 1] as EmailAttachment).inspectorId = inspectorId;
                                ComUtil.FinalReleaseObjects(attachment);
                            }
                        }
                        else
                        {
                            // The same item-by-item build as the explorer branch: 1-based COM
                            // indices map to 0-based slots.
                            context.ribbonTarget = RibbonTarget.Explorer;

                            //Build entities for all selected items
                            context.items = new OutlookEntity[selection.Count];

                            for (int i = 1; i <= selection.Count; i++)
                            {
                                dynamic item = selection[i];
                                context.items[i-1] = outlookController.GetOutlookEntityFromNative(item, session);
                                ComUtil.FinalReleaseObjects(item);
                            }
                        }
                    }
                    ComUtil.FinalReleaseObject(selection);
                }
                catch (Exception)
                {
                    // Unlike the explorer branch, the selection object is not released on failure;
                    // only the item array is reset to empty.
                    context.items = new OutlookEntity[0];
                }
            }
            else if (obj is Microsoft.Office.Interop.Outlook.Inspector)
            {
                Microsoft.Office.Interop.Outlook.Inspector inspector =  obj as Microsoft.Office.Interop.Outlook.Inspector;
                // The target follows the item type; an item of none of the tested types leaves
                // ribbonTarget unchanged.
                dynamic item = inspector.CurrentItem;
                if (item is Microsoft.Office.Interop.Outlook.AppointmentItem)
                    context.ribbonTarget = RibbonTarget.Appointment;
                else if (item is Microsoft.Office.Interop.Outlook.TaskItem)
                    context.ribbonTarget = RibbonTarget.Task;
                else if (item is Microsoft.Office.Interop.Outlook.ContactItem)
                    context.ribbonTarget = RibbonTarget.Contact;
                else if (item is Microsoft.Office.Interop.Outlook.MeetingItem)
                {
                    Microsoft.Office.Interop.Outlook.MeetingItem meeting = item as Microsoft.Office.Interop.Outlook.MeetingItem;
                    // Sent meetings are read views: responses of any kind share one target, and
                    // requests get their own. Other classes leave the target unchanged.
                    if (meeting.Sent)
                    {
                        if (meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponsePositive ||
                            meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponseTentative ||
                            meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponseNegative)
                            context.ribbonTarget = RibbonTarget.MeetingResponseRead;
                        else if (meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingRequest)
                            context.ribbonTarget = RibbonTarget.MeetingRequestRead;
                    }
                    else
                    {
                        // Unsent items are compose views. Accept and tentative drafts share one
                        // target, while decline drafts are split further below.
                        if (meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingRequest)
                            context.ribbonTarget = RibbonTarget.MeetingRequestCompose;
                        else if (meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponsePositive ||
                                    meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponseTentative)
                            context.ribbonTarget = RibbonTarget.MeetingResponseCompose;
                        else if (meeting.Class == Microsoft.Office.Interop.Outlook.OlObjectClass.olMeetingResponseNegative)
                        {
                            // A boolean named property read through PropertyAccessor separates a
                            // decline carrying a counter-proposal from a plain decline.
                            var pa = meeting.PropertyAccessor;
                            // True selects MeetingResponseCounterProposal; false selects the
                            // ordinary response-compose target.
                            if((bool)pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8257000B"))
                                context.ribbonTarget = RibbonTarget.MeetingResponseCounterProposal;
                            else
                                context.ribbonTarget = RibbonTarget.MeetingResponseCompose;
                            // Only the accessor is released here; the meeting item itself is
                            // released with item below.
                            ComUtil.ReleaseObjects(pa);
                        }
                    }

                }
                else if (item is Microsoft.Office.Interop.Outlook.MailItem)
                {
                    Microsoft.Office.Interop.Outlook.MailItem mail = item as Microsoft.Office.Interop.Outlook.MailItem;
                    if (mail.Sent)
                    {
                        context.ribbonTarget = RibbonTarget.MailRead;
                    }
                    else
                        context.ribbonTarget = RibbonTarget.MailCompose;
                }
                // An inspector always yields one entity. The inspector is registered so the entity
                // can carry its inspectorId.
                context.items = new OutlookEntity[1];
                string inspectorId = outlookController.RegisterInspector(inspector);
                // Unsaved items are built from the open inspector, saved ones from the stored item
                // through the MAPI session.
                if (!item.Saved)
                    context.items[0] = outlookController.GetOutlookEntityFromInspector(inspectorId, item);
                else
                    context.items[0] = outlookController.GetOutlookEntityFromNative(item, session);
                (context.items[0] as OutlookEntity).inspectorId = inspectorId;
                ComUtil.FinalReleaseObjects(item);
            }

            // Released after all branches; every path above finished its own COM item cleanup
            // before this point.
            ComUtil.FinalReleaseObjects(session);

            return context;
        }

        /// <summary>
        /// Reads a property by dispatch ID through late-bound reflection on the COM item. A
        /// COMException is logged and reported as not modified (false).
        /// </summary>
        private bool IsItemModified(object item)
        {
            Type t = item.GetType();

            // The "[DispID=n]" member name makes InvokeMember address the COM dispatch ID directly
            // rather than a named member.
            string flagName = string.Format("[DispID={0}]", 0xF024);
            bool ModifiedFlag = false;
            try
            {
                ModifiedFlag = (bool)t.InvokeMember(flagName,
                System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, item, null);
            }
            catch (COMException ex)
            {
                Logger.LogWithException("Error while checking inspector item for changed indicator", ex, LogLevel.enduser, severity: Severity.error);
            }
            
            return ModifiedFlag;
        }

        /// <summary>
        /// Same two-source pattern as the other getters: without a runtime node, the width comes
        /// from the control tag or XML (default 0); otherwise from the node attribute, or 0 when it
        /// is absent.
        /// </summary>
        public int Ribbon_getItemWidth(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<int>(control, "itemWidth", 0);
            }
            // The direct cast requires the runtime to store itemWidth as a boxed int; a string
            // value would throw here.
            if (ribbonNode.Attributes.ContainsKey("itemWidth"))
                return (int)ribbonNode.Attributes["itemWidth"];
            else
                return 0;
        }

        public int Ribbon_getItemHeight(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) || 
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<int>(control, "itemHeight", 0);
            }
            if (ribbonNode.Attributes.ContainsKey("itemHeight"))
                return (int)ribbonNode.Attributes["itemHeight"];
            else
                return 0;
        }

        /// <summary>
        /// Dynamic menus ask for their content by control ID. Before the runtime exists, the
        /// content is read from the control's dynamic XML file and cached for later item lookups.
        /// </summary>
        public string Ribbon_getContent(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null)) {
                // Returning an empty string when the file is missing gives Office empty menu
                // content rather than an error.
                string dynXmlPath = RibbonNodeRuntime.GetDynamicRibbonXmlPath(control.Id);
                if (File.Exists(dynXmlPath))
                {
                    string ribbonXml = null;
                    using (StreamReader sr = File.OpenText(dynXmlPath))
                    {
                        ribbonXml = sr.ReadToEnd();
                        // Caching under the control ID lets FindXmlNode and FindXmlItemNode
                        // resolve children of this dynamic menu before the runtime is ready.
                        if (!preRuntimeInformation.ContainsKey(control.Id))
                        {
                            var doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(ribbonXml);
                            preRuntimeInformation[control.Id] = doc;
                        }
                        return ribbonXml;
                    }
                }
                else
                    return String.Empty;
            }
            // The runtime path reads content without a ContainsKey check, so it relies on every
            // dynamic node carrying a content attribute.
            return (string) ribbonNode.Attributes["content"];
        }

        /// <summary>
        /// Selected index for dropdowns and galleries, defaulting to 0 from both sources.
        /// </summary>
        public int Ribbon_getSelectedItemIndex(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<int>(control, "selectedItemIndex", 0);
            }
            if (ribbonNode.Attributes.ContainsKey("selectedItemIndex"))
                return (int) ribbonNode.Attributes["selectedItemIndex"];
            else
                return 0;
        }

        /// <summary>
        /// Selected item ID, defaulting to an empty string. ToString accepts a runtime value of any
        /// type.
        /// </summary>
        public string Ribbon_getSelectedItemID(IRibbonControl control)
        {
            RibbonNode ribbonNode;

            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<string>(control, "selectedItemID", "");
            }
            if (ribbonNode.Attributes.ContainsKey("selectedItemID"))
                return ribbonNode.Attributes["selectedItemID"].ToString();
            else
                return "";
        }

        /// <summary>
        /// Office calls this once the ribbon is created. If the runtime was attached earlier it is
        /// re-initialized with the now-known ribbon.
        /// </summary>
        public void Ribbon_onLoad(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            if (ribbonRuntime != null)
                ribbonRuntime.Initialize(ribbon);

        }

        /// <summary>
        /// Text of an edit box or combo box, from the node's text attribute or the pre-runtime XML,
        /// else empty.
        /// </summary>
        public string Ribbon_getText(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<string>(control, "text", "");
            }
            if (ribbonNode.Attributes.ContainsKey("text"))
                return ribbonNode.Attributes["text"].ToString();
            else
                return "";
        }

        /// <summary>
        /// Item-level supertip. Before the runtime exists, it is read from the index-th child of
        /// the control's cached XML node; afterwards from the runtime's ItemNodes list. Each
        /// failure is logged and returns null.
        /// </summary>
        public string Ribbon_getItemSuperTip(IRibbonControl control, int index)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // FindXmlItemNode indexes raw child nodes, so index refers to position among the
                // cached node's children.
                var xmlItem = FindXmlItemNode(control.Id, index);
                if (xmlItem != null)
                {
                    var attrib = xmlItem.Attributes.GetNamedItem("supertip");
                    if (attrib != null)
                        return attrib.Value;
                    else
                    {
                        Logger.Log("Error in ribbon callback getItemSupertip: Item " + index + " of node " + control.Id + " does not have an supertip-attribute!", LogLevel.enduser, severity: Severity.error);
                        return null;
                    }
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemSupertip!", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
                
            }
            else
            {
                // An index at or past the item count is logged and answered with null rather than
                // thrown.
                if (index < ribbonNode.ItemNodes.Count)
                {
                    RibbonNode itemNode = ribbonNode.ItemNodes[index];
                    return itemNode.Attributes["supertip"].ToString();
                }
                else
                {
                    Logger.Log("Error in ribbon callback getItemSupertip: Requested item " + index + " is > than runtime item count", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }

        }

        /// <summary>
        /// Item screentip; the pre-runtime path falls back to the item's label. Example: an item
        /// with label="Open" and no screentip shows "Open".
        /// </summary>
        public string Ribbon_getItemScreenTip(IRibbonControl control, int index)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                var xmlItem = FindXmlItemNode(control.Id, index);
                if (xmlItem != null)
                {
                    var attrib1 = xmlItem.Attributes.GetNamedItem("screentip");
                    var attrib2 = xmlItem.Attributes.GetNamedItem("label");

                    // Picks the screentip attribute when present, otherwise the label; null only
                    // when both are missing.
                    var ret = attrib1 ?? attrib2;

                    if (ret != null)
                        return ret.Value;
                    else
                    {
                        Logger.Log("Error in ribbon callback getItemScreentip: Item " + index + " of node " + control.Id + " does not have an screentip or label-attribute!", LogLevel.enduser, severity: Severity.error);
                        return null;
                    }
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemScreentip!", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }
            else
            {
                if (index < ribbonNode.ItemNodes.Count)
                {
                    RibbonNode itemNode = ribbonNode.ItemNodes[index];
                    return itemNode.Attributes["screentip"].ToString();
                }
                else
                {
                    Logger.Log("Error in ribbon callback getItemScreentip: Requested item " + index + " is > than runtime item count", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }

        }

        /// <summary>
        /// Item label from the cached XML child or the runtime item node, with the same
        /// logging-and-null handling as the other item getters.
        /// </summary>
        public string Ribbon_getItemLabel(IRibbonControl control, int index)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                var xmlItem = FindXmlItemNode(control.Id, index);
                if (xmlItem != null)
                {
                    var attrib = xmlItem.Attributes.GetNamedItem("label");
                    if (attrib != null)
                        return attrib.Value;
                    else
                    {
                        Logger.Log("Error in ribbon callback getItemLabel: Item " + index + " of node " + control.Id + " does not have an label-attribute!", LogLevel.enduser, severity: Severity.error);
                        return null;
                    }
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemLabel!", LogLevel.enduser, severity: Severity.error);
                    return null;
                }


            }
            else
            {
                if (index < ribbonNode.ItemNodes.Count)
                {
                    RibbonNode itemNode = ribbonNode.ItemNodes[index];
                    return itemNode.Attributes["label"].ToString();
                }
                else
                {
                    Logger.Log("Error in ribbon callback getItemLabel: Requested item " + index + " is > than runtime item count", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }

        }
        
        /// <summary>
        /// Item image. Both paths resolve the image file relative to the owning app's folder
        /// through GetAppImage.
        /// </summary>
        public System.Drawing.Image Ribbon_getItemImage(IRibbonControl control, int index)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                var xmlItem = FindXmlItemNode(control.Id, index);
                if (xmlItem != null)
                {
                    var attrib = xmlItem.Attributes.GetNamedItem("image");
                    if (attrib != null)
                    {
                        // The app namespace is not in the XML item, so it is taken from the
                        // serialized tag of the parent control.
                        var tags = RibbonNode.DeserializeTag(control.Tag);
                        return GetAppImage(tags["appNamespace"], attrib.Value, control.Id);
                    }
                    else
                    {
                        Logger.Log("Error in ribbon callback getItemImage: Item " + index + " of node " + control.Id + " does not have an image-attribute!", LogLevel.enduser, severity: Severity.error);
                        return null;
                    }
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemImage!", LogLevel.enduser, severity: Severity.error);
                    return null;
                }


            }
            else
            {
                if (index < ribbonNode.ItemNodes.Count)
                {
                    RibbonNode itemNode = ribbonNode.ItemNodes[index];
                    // Runtime items carry their own AppNamespace, so no tag lookup is needed here.
                    return GetAppImage(itemNode.AppNamespace, itemNode.Attributes["image"].ToString(), control.Id);
                }
                else
                {
                    Logger.Log("Error in ribbon callback getItemID: Requested item " + index + " is > than runtime item count", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Item ID. Failures return an empty string instead of null.
        /// </summary>
        public string Ribbon_getItemID(IRibbonControl control, int index)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                var xmlItem = FindXmlItemNode(control.Id, index);
                if (xmlItem != null)
                {
                    var attrib = xmlItem.Attributes.GetNamedItem("id");
                    if (attrib != null)
                        return attrib.Value;
                    else
                    {
                        Logger.Log("Error in ribbon callback getItemID: Item " + index + " of node " + control.Id + " does not have an id-attribute!", LogLevel.enduser, severity: Severity.error);
                        return "";
                    }
                        
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemID!", LogLevel.enduser, severity: Severity.error);
                    return "";
                }
                

            }
            else
            {
                if (index < ribbonNode.ItemNodes.Count)
                {
                    // Runtime items answer with their UniqueNodeId, not the declared id attribute,
                    // so onAction_Selection receives the runtime's unique ID.
                    string retVal = ribbonNode.ItemNodes[index].UniqueNodeId;
                    return retVal;
                }
                else
                {
                    Logger.Log("Error in ribbon callback getItemID: Requested item " + index + " is > than runtime item count", LogLevel.enduser, severity: Severity.error);
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns the index-th child of the cached XML node for the parent control, or null with a
        /// log entry when the parent is unknown or the index is out of range.
        /// </summary>
        private XmlNode FindXmlItemNode(string parentControlId, int index)
        {
            var parentNode = this.FindXmlNode(parentControlId);
            if (parentNode != null)
            {
                var items = parentNode.ChildNodes;
                // Example: a parent with two children and index 2 fails this check and is logged.
                if (index < items.Count)
                    return items[index];
                else {
                    Logger.Log("Could not get item node: Requested item " + index + " for " + parentControlId + " is > than item count", LogLevel.enduser, severity: Severity.error);
                    return null;
                }
                        
            }
            else
            {
                Logger.Log("Could not find corresponsing XML item node for " + parentControlId, LogLevel.enduser, severity: Severity.error);
                return null;
            }
        }
        
        /// <summary>
        /// Item count. Before the runtime exists, it counts the cached node's children named item;
        /// afterwards the runtime items of Type "item".
        /// </summary>
        public int Ribbon_getItemCount(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                var node = this.FindXmlNode(control.Id);
                if (node != null)
                {
                    var children = node.ChildNodes;
                    int count = 0;
                    foreach (XmlNode child in children)
                    {
                        // Children with any other local name are skipped.
                        if (child.LocalName == "item")
                            count++;
                    }
                    return count;
                }
                else
                {
                    Logger.Log("Could not find corresponsing XML node for " + control.Id + " in getItemCount!", LogLevel.enduser, severity: Severity.error);
                    return 0;
                }
                    

            }
            else
            {
                // Item nodes of any other type are excluded from the count.
                return ribbonNode.ItemNodes.Count(child => (child.Type == "item"));
            }
        }

        /// <summary>
        /// Pressed state of a toggle, false when unknown. The runtime value goes through TryBool so
        /// string values are accepted with a logged warning.
        /// </summary>
        public bool Ribbon_getPressed(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<bool>(control, "pressed", false);
            }
            else
            {
                // A missing pressed attribute short-circuits to false before TryBool is called.
                return ((ribbonNode.Attributes.ContainsKey("pressed")) &&
                        (TryBool(ribbonNode.Attributes["pressed"], false, "pressed", ribbonNode)));
            }
        }

        /// <summary>
        /// Visibility defaults to true everywhere, so controls stay shown unless something
        /// explicitly hides them.
        /// </summary>
        public bool Ribbon_getVisible(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<bool>(control, "visible", true);
            }
            else
            {
                // Reduces to: no visible attribute gives true; otherwise TryBool with default true
                // decides. Example: a stored string "false" parses to false and a warning is
                // logged.
                return (((ribbonNode.Attributes.ContainsKey("visible")) &&
                        (TryBool(ribbonNode.Attributes["visible"] , true, "visible", ribbonNode))) || (!ribbonNode.Attributes.ContainsKey("visible")));
            }
        }

        /// <summary>
        /// Supertip with a fallback chain: supertip, then screentip, then label, then title. At
        /// runtime the app's title is the last resort.
        /// </summary>
        public string Ribbon_getSupertip(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // When the XML lacks supertip, this handler takes the fallback from the control's
                // own tag values in the same order, ending in an empty string.
                return LoadValueFromXml<string>(control, "supertip", "", (node, tags, defaultVal) =>
                {
                    string attr1 = tags.ContainsKey("screentip") ? tags["screentip"] : null;
                    string attr2 = tags.ContainsKey("label") ? tags["label"] : null;
                    string attr3 = tags.ContainsKey("title") ? tags["title"] : null;

                    string ret = attr1 ?? attr2 ?? attr3;
                    return ret ?? "";
                });
            }
            // The first attribute present wins; later ones are never consulted.
            if (ribbonNode.Attributes.ContainsKey("supertip"))
                return (ribbonNode.Attributes["supertip"]).ToString();
            if (ribbonNode.Attributes.ContainsKey("screentip"))
                return (ribbonNode.Attributes["screentip"]).ToString();
            if (ribbonNode.Attributes.ContainsKey("label"))
                return (ribbonNode.Attributes["label"]).ToString();
            if (ribbonNode.Attributes.ContainsKey("title"))
                return (ribbonNode.Attributes["title"]).ToString();
            
            //default
            return appFacade.GetApp(ribbonNode.AppNamespace).title;
            
        }

        /// <summary>
        /// Screentip falls back to label, then title, and at runtime finally to the app's title.
        /// </summary>
        public string Ribbon_getScreentip(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // The pre-runtime fallback reads label and title from the control's tag and
                // returns an empty string when both are absent.
                return LoadValueFromXml<string>(control, "screentip", "", (node, tags, defaultVal) =>
                {
                    string attr1 = tags.ContainsKey("label") ? tags["label"] : null;
                    string attr2 = tags.ContainsKey("title") ? tags["title"] : null;

                    string ret = attr1 ?? attr2;
                    return ret ?? "";
                });
            }
            if (ribbonNode.Attributes.ContainsKey("screentip"))
                return (ribbonNode.Attributes["screentip"]).ToString();
            if (ribbonNode.Attributes.ContainsKey("label"))
                return (ribbonNode.Attributes["label"]).ToString();
            if (ribbonNode.Attributes.ContainsKey("title"))
                return (ribbonNode.Attributes["title"]).ToString();
            else
                return appFacade.GetApp(ribbonNode.AppNamespace).title;
        }

        /// <summary>
        /// Only the exact string "large" selects the large size; any other value or no value gives
        /// regular.
        /// </summary>
        public Microsoft.Office.Core.RibbonControlSize Ribbon_getSize(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // ConvertRibbonXmlValue applies the same "large" rule to values from the tag or
                // the XML.
                return LoadValueFromXml<Microsoft.Office.Core.RibbonControlSize>(control, "size", Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular);
            }
            if (ribbonNode.Attributes.ContainsKey("size"))
            {
                // Comparison is case-sensitive, so "Large" yields the regular size.
                if (ribbonNode.Attributes["size"].ToString() == "large")
                    return Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
                else
                    return Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            }
            else
                return Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
        }

        /// <summary>
        /// Keytip. Without an explicit keytip, one is built from the first letter of the app title
        /// and the first letter of the node ID.
        /// </summary>
        public string Ribbon_getKeytip(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<string>(control, "keytip", "");
            }
            if (ribbonNode.Attributes.ContainsKey("keytip"))
                return ribbonNode.Attributes["keytip"].ToString();
            else
            {
                var app = appFacade.GetApp(ribbonNode.AppNamespace);
                // Example: app title "Notes" and node ID "save" give the keytip "Ns".
                return app.title.Substring(0, 1) + ribbonNode.Id.Substring(0, 1);
            }
        }

        /// <summary>
        /// Description. A missing attribute at runtime is logged as an unexpected call and returns
        /// null.
        /// </summary>
        public string Ribbon_getDescription(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // The pre-runtime default is null, not an empty string.
                return LoadValueFromXml<string>(control, "description", null);
            }
            if (ribbonNode.Attributes.ContainsKey("description"))
                return ribbonNode.Attributes["description"].ToString();
            else
            {
                Logger.Log("Unexpected call to getDescription: was called even though no description attribute was specified!", LogLevel.enduser, false, Severity.error, ribbonNode.AppNamespace);
                return null;
            }
        }

        /// <summary>
        /// Enabled state, defaulting to true; TryBool accepts string values with a warning.
        /// </summary>
        public bool Ribbon_getEnabled(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // While the initial-marker XML is loaded and no runtime node answers, every
                // control reports disabled, so no action can start before apps are loaded.
                if (firstRun)
                    return false;
                return LoadValueFromXml<bool>(control, "enabled", true);
            }
            if (ribbonNode.Attributes.ContainsKey("enabled"))
            {
                object attr = ribbonNode.Attributes["enabled"];
                return TryBool(attr, true, "enabled", ribbonNode);
            }
            else
                return true;
        }

        /// <summary>
        /// Title, usually of menu separators or dynamic controls. A missing attribute is logged and
        /// returns null.
        /// </summary>
        public string Ribbon_getTitle(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<string>(control, "title", null);
            }
            // For dynamic nodes the title is read from the first item node. This assumes a dynamic
            // node has at least one item.
            if (ribbonNode.IsDynamic)
                ribbonNode = ribbonNode.ItemNodes[0];

            if (ribbonNode.Attributes.ContainsKey("title"))
                return ribbonNode.Attributes["title"].ToString();
            else
            {
                Logger.Log("Unexpected call to getTitle: was called even though no title attribute was specified!", LogLevel.enduser, false, Severity.error, ribbonNode.AppNamespace);
                return null;
            }
        }

        /// <summary>
        /// Show-label flag. If not set explicitly, it is true exactly when a label exists.
        /// </summary>
        public bool Ribbon_getShowLabel(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // The pre-runtime fallback checks only the control's tag for a label. Example: a
                // tag with a label but no showLabel, and no showLabel in the XML, returns true.
                return LoadValueFromXml<bool>(control, "showLabel", false, (node, tags, defValue) => {

                    return tags.ContainsKey("label") ? true : false;
                });
            }
            else
            {
                // An explicit showLabel wins and is read with default true.
                if (ribbonNode.Attributes.ContainsKey("showLabel"))
                {
                    object attr = ribbonNode.Attributes["showLabel"];
                    return TryBool(attr, true, "showLabel", ribbonNode);
                }
                else
                {
                    // Without showLabel, having a label attribute alone decides.
                    if (ribbonNode.Attributes.ContainsKey("label"))
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Label from the node or the pre-runtime sources; a missing runtime label is logged and
        /// yields null.
        /// </summary>
        public string Ribbon_getLabel(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<string>(control, "label", null);
            }
            if (ribbonNode.Attributes.ContainsKey("label"))
            {
                string label = ribbonNode.Attributes["label"].ToString();
                return label;
            }
            else
            {
                Logger.Log("Unexpected call to getLabel: was called even though no label attribute was specified!", LogLevel.enduser, false, Severity.error, ribbonNode.AppNamespace);
                return null;
            }
        }

        /// <summary>
        /// Show-image flag. If not set explicitly, it is true when an image or imageMso is present.
        /// </summary>
        public bool Ribbon_getShowImage(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                // The pre-runtime fallback takes image from the control tag but imageMso from the
                // XML node itself, so built-in Office icons count as images.
                return LoadValueFromXml<bool>(control, "showImage", false, (node, tags, defValue) => {

                    
                    string imageTag = tags.ContainsKey("image") ? tags["image"] : null;
                    // node is the XML element passed in by LoadValueFromXml, so imageMso is read
                    // from the cached XML.
                    var imageMsoAttrib = node.Attributes.GetNamedItem("imageMso");

                    if(imageTag == null && imageMsoAttrib == null)
                        return false;
                    else
                        return true;
                });
            }
            else
            {
                // An explicit showImage wins and is read with default true.
                if (ribbonNode.Attributes.ContainsKey("showImage"))
                {
                    object attr = ribbonNode.Attributes["showImage"];
                    return TryBool(attr, true, "showImage", ribbonNode);
                }
                else
                {
                    // Either an app image or a built-in Office image makes the image visible.
                    if ((ribbonNode.Attributes.ContainsKey("image")) || (ribbonNode.Attributes.ContainsKey("imageMso")))
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Reads a runtime attribute as a bool. A real bool is returned as is, a string is parsed
        /// with a logged warning or error, and any other type logs an error and returns defaultVal.
        /// </summary>
        bool TryBool(object attr, bool defaultVal, string paramName, RibbonNode node)
        {
            // Only a boxed bool avoids logging.
            if (attr is bool)
                return (bool)attr;
            // Strings are tolerated because ribbon attributes may arrive as text. A successful
            // parse is still logged so app authors see they used the wrong type.
            if (attr is string)
            {
                bool ret = defaultVal;
                bool success = Boolean.TryParse((attr as string), out ret);
                if (success)
                {
                    Logger.Log("Parameter " + paramName + " of ribbon " + node.Id + " should be of type bool!", LogLevel.enduser, false, Severity.warning, node.AppNamespace);
                    return ret;
                }
                else
                {
                    Logger.Log("Parameter " + paramName + " of ribbon " + node.Id + " should be of type bool!", LogLevel.enduser, false, Severity.error, node.AppNamespace);
                    return ret;
                }

            }
            else
            {
                // Numbers, nulls and other objects fall back to defaultVal.
                Logger.Log("Parameter " + paramName + " of ribbon " + node.Id + " should be of type bool!", LogLevel.enduser, false, Severity.error, node.AppNamespace);
                return defaultVal;
            }
        }

        /// <summary>
        /// Converts a string value from a tag or the XML into the callback's return type. Null
        /// values, unsupported types and failed parses all return defaultVal.
        /// </summary>
        T ConvertRibbonXmlValue<T>(string value, Dictionary<string, string> tags, IRibbonControl control, T defaultVal)
        {
            if (value == null)
                return defaultVal;

            Type type = typeof(T);
            // The dynamic casts let one generic method return a string or an Image without boxing
            // conversions.
            if (type == typeof(string))
                return (T)(value as dynamic);
            else if(type == typeof(bool))
            {
                bool boolVal;
                bool success = bool.TryParse(value, out boolVal);
                if (success)
                    return (T)Convert.ChangeType(boolVal, typeof(T));
            }
            else if (type == typeof(int))
            {
                int intVal;
                bool success = int.TryParse(value, out intVal);
                if (success)
                    return (T)Convert.ChangeType(intVal, typeof(T));
            }
            else if (type == typeof(Microsoft.Office.Core.RibbonControlSize))
            {
                // Any size string other than "large" falls through to defaultVal, which callers
                // set to regular.
                if (value == "large")
                    return (T)Convert.ChangeType(Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge, typeof(T));

            }
            else if (type == typeof(System.Drawing.Image))
            {
                // Image values are file names inside the app's folder; the app namespace must be
                // present in the tags or the indexer throws.
                dynamic img = GetAppImage(tags["appNamespace"], value, control.Id);
                if (img != null)
                {
                    return (T)(img as dynamic);
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Supplies a value when the attribute is absent from the XML node. It receives the node
        /// and the control's own tags so it can derive the value from related attributes.
        /// </summary>
        delegate T AttributeMissingHandler<T>(XmlNode node, Dictionary<string, string> tags, T defaultValue);

        /// <summary>
        /// Searches every cached ribbon document for the control and returns the first match in
        /// dictionary enumeration order, or null when none matches.
        /// </summary>
        XmlNode FindXmlNode(string controlId)
        {
            foreach(string appId in preRuntimeInformation.Keys)
            {
                var doc = preRuntimeInformation[appId];
                // Matches any element whose id or msoId equals the control ID, so both custom
                // controls and repurposed built-in controls are found.
                var node = doc.SelectSingleNode("//*[@id = '" + controlId + "'] | //*[@msoId = '" + controlId + "']");
                if (node != null)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Pre-runtime lookup in a fixed order: the control instance's tag, then the tag attribute
        /// of its XML node, then the node's attribute of the same name, then the missing-attribute
        /// handler, then defaultVal.
        /// </summary>
        T LoadValueFromXml<T>(IRibbonControl control, string attribute, T defaultVal, AttributeMissingHandler<T> attrNotFoundHandler = null)
        {
            Dictionary<string, string> tags = null;

            //use instance tag
            if (control.Tag != null)
            {
                // Values written on the control instance's own tag take precedence over everything
                // from the XML.
                tags = RibbonNode.DeserializeTag(control.Tag);
                if (tags.ContainsKey(attribute))
                    return ConvertRibbonXmlValue<T>(tags[attribute], tags, control, defaultVal);
            }

            // The tag stored in the XML can differ from the instance tag, so it is checked as a
            // second source.
            var xmlNode = FindXmlNode(control.Id);
            if (xmlNode != null)
            {
                var tag = xmlNode.Attributes.GetNamedItem("tag");
                if (tag != null)
                {
                    var oldTags = RibbonNode.DeserializeTag(tag.Value);
                    if (oldTags.ContainsKey(attribute))
                    {
                        return ConvertRibbonXmlValue<T>(oldTags[attribute], oldTags, control, defaultVal);
                    }
                }
            }

            // Looks the node up again for the direct-attribute step. tags here is still the
            // instance tag, and it is null when the control had none.
            xmlNode = FindXmlNode(control.Id);
            if (xmlNode != null)
            {
                // A direct XML attribute is used only when neither tag supplied the value.
                var attrib = xmlNode.Attributes.GetNamedItem(attribute);
                if (attrib != null)
                {
                    return ConvertRibbonXmlValue<T>(attrib.Value, tags, control, defaultVal);
                }
                else if (attrNotFoundHandler != null)
                    return attrNotFoundHandler(xmlNode, tags, defaultVal);
            }

            return defaultVal;
            
        }

        /// <summary>
        /// Loads an app image from the apps folder. A traversal check on the namespace and file
        /// name, a missing file and an unreadable image each log and return null instead of
        /// throwing into Office.
        /// </summary>
        System.Drawing.Image GetAppImage(string appNamespace, string image, string controlId)
        {
            try
            {
                // The check runs before the path is built, so a rejected name never reaches the
                // file system.
                FileUtil.CheckAppPathForTraversal(appNamespace, image);
            }
            catch(Exception ex)
            {
                Logger.LogWithException("Path traversal detected in of ribbon " + controlId, ex, LogLevel.enduser, severity: Severity.error);
                return null;
            }
            // Example: namespace "notes" and image "icon.png" resolve to the notes subfolder of
            // the apps folder.
            var path = Path.Combine(Constants.AppsFolder, appNamespace, image);
            if (File.Exists(path))
            {
                try
                {
                    // Image.FromFile keeps the file open for as long as the image object lives.
                    return System.Drawing.Image.FromFile(path);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while loading image from file of ribbon " + controlId, ex, LogLevel.enduser, severity: Severity.error);
                    return null;
                }
            }
            else
            {
                Logger.Log("Error (file not found) while loading image from file of ribbon " + controlId, LogLevel.enduser, severity: Severity.error);
                return null;
            }
        }

        /// <summary>
        /// Image of a control. Without a runtime node it comes from the tag or XML via
        /// ConvertRibbonXmlValue; otherwise from the node's image attribute; null when neither has
        /// one.
        /// </summary>
        public System.Drawing.Image Ribbon_getImage(IRibbonControl control)
        {
            RibbonNode ribbonNode;
            if ((ribbonRuntime == null) ||
                ((ribbonNode = ribbonRuntime.GetInstanceNode(control.Id)) == null))
            {
                return LoadValueFromXml<System.Drawing.Image>(control, "image", null);
            }
            
            if (ribbonNode.Attributes.ContainsKey("image"))
            {
                // A non-string image value turns into null here and reaches GetAppImage as null.
                string image = ribbonNode.Attributes["image"] as string;
                return GetAppImage(ribbonNode.AppNamespace, image, ribbonNode.Id);
            }
            return null;
        }

        
        /// <summary>
        /// Dropdown and gallery selection: the selected ID and index are handed to the app as
        /// callback parameters under those names.
        /// </summary>
        public void Ribbon_onAction_Selection(IRibbonControl control, string selectedId, int selectedIndex)
        {
            Dictionary<string, object> param = new Dictionary<string, object>() { {"selectedId", selectedId}, {"selectedIndex", selectedIndex}
            };
            
            HandleCallback(control, param, RibbonCallback.OnAction);
        }

        /// <summary>
        /// Toggle buttons pass the new pressed state as the parameter pressed.
        /// </summary>
        public void Ribbon_onAction_Toggle(IRibbonControl control, bool pressed)
        {
            Dictionary<string, object> param = new Dictionary<string, object>() { {"pressed", pressed}
            };
            HandleCallback(control, param, RibbonCallback.OnAction);
        }

        /// <summary>
        /// Plain buttons pass no parameters.
        /// </summary>
        public void Ribbon_onAction(IRibbonControl control)
        {
            HandleCallback(control, new Dictionary<string, object>(), RibbonCallback.OnAction);
        }

        /// <summary>
        /// Common path for every action and change callback. It checks that the runtime and the
        /// control's node exist, builds the Outlook context, merges the callback parameters and
        /// runs the node's callback. Failures are reported to the user and never thrown back to
        /// Office.
        /// </summary>
        private void HandleCallback(IRibbonControl control, Dictionary<string, object> param, RibbonCallback cbk)
        {
            // Before InitializeRuntime no app can act, so the user is asked to retry instead of
            // seeing an error.
            if (ribbonRuntime == null)
            {
                MessageBox.Show("The app is not loaded yet, please try again in a few moments!", "App not loaded",MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            RibbonNode node = ribbonRuntime.GetInstanceNode(control.Id);
            // A missing runtime node means the app has not registered the control yet or is
            // inactive. The app's active flag picks which of the two messages is shown.
            if (node == null)
            {
                Dictionary<string, string> tags = RibbonNode.DeserializeTag(control.Tag);
                App app = appFacade.GetApp(tags["appNamespace"]);
                if (app.active)
                    MessageBox.Show("The app is not loaded yet, please try again in a few moments!", "App not loaded", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                else
                    MessageBox.Show("The app is currently inactive. Please activate the app in the velveto settings menu and try again.", "App inactive", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                return;
            }
            try
            {
                // Context building is inside the try, so COM failures while reading the selection
                // or inspector also end in the error message below.
                RibbonCallbackContext context = GetRibbonContext(control, cbk);
                foreach (string key in param.Keys)
                {
                    // Callback parameters are added on top of whatever the context already holds
                    // and overwrite entries with the same key.
                    context.parameters[key] = param[key];
                }
                node.ExecuteCallback(cbk, context);
            }
            catch (Exception ex)
            {
                // The app namespace comes from the control tag so the exception is logged against
                // the app that owns the control.
                Dictionary<string, string> tags = RibbonNode.DeserializeTag(control.Tag);
                Logger.LogAppException("Error in app ribbon " + cbk + " processing for " + control.Id, ex, tags["appNamespace"]);
                App app = appFacade.GetApp(tags["appNamespace"]);
                MessageBox.Show("The action could not be executed because " + app.title + " caused an error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Edit and combo boxes pass the entered text under the parameter text and use the OnChange
        /// callback type.
        /// </summary>
        public void Ribbon_onChange(IRibbonControl control, string text)
        {
            Dictionary<string, object> param = new Dictionary<string, object>() { {"text", text}
            };
            HandleCallback(control, param, RibbonCallback.OnChange);
        }

        /// <summary>
        /// Invalidate makes Office query every callback again. It needs Ribbon_onLoad to have set
        /// ribbon first.
        /// </summary>
        public void Refresh()
        {
            ribbon.Invalidate();
        }
    }
}
