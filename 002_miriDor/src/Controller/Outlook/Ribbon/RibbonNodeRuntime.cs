/*
 * Holds the ribbon tree and a registry of live ribbon nodes, and turns them into the XML files
 * Office loads. Root nodes enter through AddNode, which adds them to the customUI tree and then
 * calls the node's RegisterNode with this runtime. Individual nodes are stored in instanceNodes,
 * keyed by UniqueNodeId. Compile writes one XML file per ribbon id, and for each dynamic node it
 * writes a file of the child XML and stores a transient copy in the node's content attribute.
 * Invalidate recompiles and asks the Office ribbon set in Initialize to redraw one control or the
 * whole UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using miriDor.Settings;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Ribbon
{
    public class RibbonNodeRuntime : IRibbonRuntime
    {
        private CustomUINode customUINode;

        private Microsoft.Office.Core.IRibbonUI officeUI;

        /// <summary>
        /// Live nodes keyed by UniqueNodeId; Compile takes the dynamic ones from here, and
        /// Invalidate targets controls by the same key.
        /// </summary>
        private ConcurrentDictionary<string, RibbonNode> instanceNodes;
        
        public RibbonNodeRuntime()
        {
            instanceNodes = new ConcurrentDictionary<string, RibbonNode>();
            customUINode = new CustomUINode();
        }

        public void Initialize(Microsoft.Office.Core.IRibbonUI officeUI)
        {
            this.officeUI = officeUI;
        }

        public bool HasRibbonNodes(string ribbonId)
        {
            return customUINode.HasRibbonNodes(ribbonId);
        }

        public string[] GetAvailableRibbonIds()
        {
            return customUINode.GetRibbonIds();
        }

        private string BuildRibbonXml(string ribbonId)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + customUINode.BuildXml(ribbonId);
        }

        public void AddNode(RibbonRootNode node)
        {
            this.customUINode.AddNode(node);
            // The node is added to the tree before it is handed this runtime.
            node.RegisterNode(this);
        }

        public RibbonNode GetInstanceNode(string uniqueId)
        {
            // An unknown id returns null rather than throwing.
            if (this.instanceNodes.ContainsKey(uniqueId))
                return this.instanceNodes[uniqueId];
            return null;
        }

        public void RegisterInstanceNode(RibbonNode node, bool allowUpdate = false)
        {
            // A second registration with the same UniqueNodeId throws unless allowUpdate is set,
            // in which case the new node replaces the old one.
            if (this.instanceNodes.ContainsKey(node.UniqueNodeId) && !allowUpdate)
                throw new Exception("Unique ribbon id " + node.Id + " is already registered for app " + node.AppNamespace);
            this.instanceNodes[node.UniqueNodeId] = node;
        }

        public bool IsRegisteredInstanceNode(RibbonNode node)
        {
            return this.instanceNodes.ContainsKey(node.UniqueNodeId);
        }

        public void UnregisterInstanceNodes(string appNamespace)
        {
            // The keys are copied first so entries can be removed while the loop runs.
            List<string> idsToRemove = new List<string>(this.instanceNodes.Keys);

            foreach (string s in idsToRemove)
            {
                if (this.instanceNodes[s].AppNamespace == appNamespace)
                {
                    RibbonNode node = null;
                    this.instanceNodes.TryRemove(s, out node);
                }
            }
        }
        
        public void Compile()
        {
            string[] ids = GetAvailableRibbonIds();
            foreach(string id in ids)
            {
                string path = GetRibbonXmlPath(id);
                string xml = BuildRibbonXml(id);
                // Encoding.UTF8 matches the declaration added in BuildRibbonXml and writes a byte
                // order mark; false overwrites any existing file.
                using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    sw.Write(xml);
                    sw.Close();
                }
            }

            //Write xml for dynamic nodes
            List<RibbonNode> dynamicNodes = instanceNodes.Values.Where(n => n.IsDynamic).ToList();
            foreach (RibbonNode dynNode in dynamicNodes)
            {
                // The file gets the non-transient child XML, while the node's content attribute
                // holds the transient form built from the same children.
                string nonTransientXml = BuildDynamicChildNodeXml(dynNode, false);
                dynNode.Attributes["content"] = BuildDynamicChildNodeXml(dynNode, true);

                string path = GetDynamicRibbonXmlPath(dynNode.UniqueNodeId);
                using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    sw.Write(nonTransientXml);
                    sw.Close();
                }
            }
                 
        }

        public void Invalidate(RibbonNode node = null, bool noCompile = false)
        {
            // With no node and an attached UI, the whole ribbon is redrawn without recompiling.
            // With no node and no UI yet, control falls through to Compile and the control
            // invalidation is skipped.
            if (node == null && officeUI != null)
            {
                try
                {
                    officeUI.Invalidate();
                }
                catch (Exception e)
                {
                    Logger.LogWithException("Error while invalidating ribbon ui ", e, LogLevel.enduser, Severity.error);
                }
                return;
            }
            // noCompile lets callers refresh a control without rewriting the XML files.
            if(!noCompile)
                Compile();

            try
            {
                // Before Initialize has run, only the compile step takes effect.
                if(officeUI!=null)
                    officeUI.InvalidateControl(node.UniqueNodeId);
            }
            catch(Exception e)
            {
                Logger.LogWithException("Error while invalidating ribbon control " + node.UniqueNodeId, e, LogLevel.enduser, Severity.error);
            }
        }

        public static string GetRibbonXmlPath(string ribbonId)
        {
            return Path.Combine(Constants.OutlookRibbonXmlFolder, ribbonId + ".xml");
        }

        public static string GetDynamicRibbonXmlPath(string controlId)
        {
            // Uses the same folder and naming scheme as the ribbon files, keyed by the node's
            // unique id instead of a ribbon id.
            return Path.Combine(Constants.OutlookRibbonXmlFolder, controlId + ".xml");
        }

        private string BuildDynamicChildNodeXml(RibbonNode node, bool transient)
        {
            StringBuilder sb = new StringBuilder();

            foreach (RibbonNode child in node.ItemNodes)
            {
                // Each child gets the customUI namespace as an attribute so its fragment stands
                // alone as ribbon XML; the assignment remains on the child after this call.
                child.Attributes["xmlns"] = "http://schemas.microsoft.com/office/2009/07/customui";
                sb.Append(child.BuildXml(transient));
            }

            return sb.ToString();

        }

        
    }
}
