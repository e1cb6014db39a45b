/*
 * Models one element of a ribbon XML tree and renders it as markup. Each node keeps two views of
 * its attributes and children: live ones, which every edit touches, and persistent ones, which
 * receive edits only while the node is not transient. BuildXml picks one of these views through
 * its flag. The tree is edited through AddNode, which replaces or merges children, and through
 * RemoveNodes, which prunes by namespace. FillMetadata must run before BuildXml or IsDynamic,
 * since both read NodeMetadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Settings;
using Newtonsoft.Json;

namespace miriDor.Controller.Outlook.Ribbon
{
    public class RibbonNode
    {
        /// <summary>
        /// Live child list; _persistentItemNodes follows it only for nodes that are not transient.
        /// </summary>
        private List<RibbonNode> _itemNodes;
        private List<RibbonNode> _persistentItemNodes;

        /// <summary>
        /// _attributes is the observable wrapper that callers edit; _persistentAttributes is the
        /// dictionary last passed to the setter, kept in step by the change handler.
        /// </summary>
        private IDictionary<string, object> _attributes;
        private IDictionary<string, object> _persistentAttributes;
        public RibbonNodeMetadata NodeMetadata { get; set; }

        public IDictionary<string, object> Attributes
        {
            get { return _attributes; }
            set
            {
                // Assigning a new map rebuilds the wrapper and hooks the handler again, so edits
                // made through Attributes reach the persistent map only while IsTransient is false
                // at the moment of the change.
                _attributes = new ObservableDictionary<string, object>(value);
                _persistentAttributes = value;
                ((ObservableDictionary<string, object>)_attributes).OnValueChange += (sender, args) =>
                {
                    if (!IsTransient)
                        _persistentAttributes[args.ChangedKey] = _attributes[args.ChangedKey];
                };
            }
        }
        public List<RibbonNode> ItemNodes
        {
            get { return _itemNodes; }
            set
            {
                // A transient node changes only the live list, so BuildXml(false) still renders
                // the earlier persistent children.
                _itemNodes = value;
                if (!IsTransient)
                    _persistentItemNodes = value;
            }
        }
        public string Type { get; set; }
        public string Id { get; set; }
        public string AppNamespace { get; set; }
        public bool IsMsoId { get; set; }

        public bool IsTopLevel { get; set; }

        public bool IsTransient { get; set; }

        /// <summary>
        /// Reads NodeMetadata, so FillMetadata or a direct assignment must come first.
        /// </summary>
        public bool IsDynamic => NodeMetadata.IsDynamic();

        /// <summary>
        /// Example: AppNamespace "app" and Id "btn" give "app_btn", the id written into the markup
        /// and used to match nodes in AddNode.
        /// </summary>
        public string UniqueNodeId => CalculateUniqueId(AppNamespace, Id);

        public RibbonNode()
        {
            // Goes through the setter so the wrapper and the persistent map both exist from
            // construction on.
            Attributes = new Dictionary<string, object>();
        }

        /// <summary>
        /// Registers an instance node that is not an Mso id with the runtime, then recurses; a node
        /// that is not registered itself still has its children visited.
        /// </summary>
        public virtual void RegisterNode(IRibbonRuntime runtime, bool updateRegistration = false)
        {
            if (IsInstanceNode() && !IsMsoId)
            {
                runtime.RegisterInstanceNode(this, updateRegistration);

                // if we are in updateRegistration we dont want to invalidate 
                if(!updateRegistration)
                    runtime.Invalidate(this, true);
            }
            
            if (ItemNodes != null)
            {
                foreach (var node in ItemNodes)
                {
                    node.RegisterNode(runtime, updateRegistration);
                }
            }
        }

        /// <summary>
        /// Builds a node of the same runtime type through its parameterless constructor and copies
        /// the fields; children are cloned recursively, while NodeMetadata is shared by reference.
        /// </summary>
        public virtual RibbonNode Clone()
        {
            var type = this.GetType();
            var result = Activator.CreateInstance(type) as RibbonNode;

            result.AppNamespace = AppNamespace;
            // Goes through the setter, so the clone gets its own wrapper and change handler around
            // the source's Attributes object.
            result.Attributes = Attributes;
            result.Id = Id;
            result.IsMsoId = IsMsoId;
            result.IsTopLevel = IsTopLevel;
            // IsTransient is copied before ItemNodes is assigned below, so a transient clone
            // leaves its persistent child list unset.
            result.IsTransient = IsTransient;
            result.NodeMetadata = NodeMetadata;
            result.Type = Type;
            result.ItemNodes = new List<RibbonNode>();
            if (ItemNodes != null)
            {
                foreach (var item in ItemNodes)
                {
                    result.ItemNodes.Add(item.Clone());
                }
            }

            return result;
        }

        /// <summary>
        /// Instance nodes that are not Mso ids replace any child with the same unique id. Other
        /// nodes merge into an existing child that matches by Id (Mso nodes) or by Type
        /// (containers): their children are added to that child recursively, so adding a container
        /// whose Type equals an existing child's folds its children into it.
        /// </summary>
        public virtual void AddNode(RibbonNode node)
        {
            if (ItemNodes == null)
                ItemNodes = new List<RibbonNode>();

            if (node.IsInstanceNode() && !node.IsMsoId)
            {
                // SingleOrDefault throws when two children share the id, so the list must hold at
                // most one match.
                var already = ItemNodes.SingleOrDefault(n => n.UniqueNodeId == node.UniqueNodeId);
                if (already != null)
                    ItemNodes.Remove(already);

                ItemNodes.Add(node);
            }
            else
            {
                var overlapping = node.IsMsoId ? 
                    ItemNodes.SingleOrDefault(n => n.Id == node.Id) : 
                    ItemNodes.SingleOrDefault(n => n.Type == node.Type);

                if (overlapping != null)
                {
                    // A merged node without a child list adds nothing.
                    foreach (var itemNode in node.ItemNodes ?? new List<RibbonNode>())
                    {
                        overlapping.AddNode(itemNode);
                    }
                }
                else
                    ItemNodes.Add(node);
            }
        }

        /// <summary>
        /// Prunes depth-first: each child first removes its own descendants from the namespace,
        /// then matching direct children are dropped, so whole subtrees of that namespace
        /// disappear.
        /// </summary>
        public virtual void RemoveNodes(string appNamespace)
        {
            if (ItemNodes != null)
            {
                foreach (var node in ItemNodes)
                {
                    node.RemoveNodes(appNamespace);
                }
                ItemNodes.RemoveAll(n => n.AppNamespace == appNamespace);;
            }
        }

        /// <summary>
        /// Resolves each child's metadata from its parent's by Type, top-down; the root's
        /// NodeMetadata must already be set.
        /// </summary>
        internal void FillMetadata()
        {
            if (ItemNodes == null) return;
            foreach (var item in ItemNodes)
            {
                item.NodeMetadata = NodeMetadata.GetChildMetadata(item.Type);
                item.FillMetadata();
            }
        }

        /// <summary>
        /// Renders this node as an XML element; the flag selects the live or persistent view for
        /// this node only, since children are rendered with the default view.
        /// </summary>
        public virtual string BuildXml(bool transient = false)
        {
            var itemNodes = transient ? _itemNodes : _persistentItemNodes;
            var attributes = transient ? _attributes : _persistentAttributes;

            //if not an instance node then probably a container node
            if (!IsInstanceNode())
            {
                // Container elements write every attribute inline, escaped, and always render
                // their children.
                var result = new StringBuilder("<" + Type);

                foreach (var key in attributes.Keys)
                {
                    result.Append(" ");
                    result.Append(key);
                    result.Append("=\"");
                    result.Append(System.Security.SecurityElement.Escape(Convert.ToString(attributes[key])));
                    result.Append("\"");
                }
                result.Append(">");

                if (itemNodes != null)
                {
                    foreach (var node in itemNodes)
                    {
                        result.Append(node.BuildXml());
                    }
                }

                result.Append("</" + Type + ">");
                return result.ToString();
            }
            else
            {
                // Instance elements get an id, inline attributes, an encoded tag and callback
                // attributes that name controller methods.
                var result = new StringBuilder("<" + Type);
                var supportedCallbacks = NodeMetadata.GetSupportedCallbacks();
                #region add type / idMso
                if (IsMsoId)
                {
                    result.Append(" idMso=\"" + Id + "\"");
                }
                else
                {
                    // Custom nodes get the namespaced unique id, except for the CT_MenuRoot schema
                    // type, which is written without any id.
                    if (NodeMetadata.SchemaTypeName != "CT_MenuRoot")
                        result.Append(" id=\"" + UniqueNodeId + "\"");
                }
                #endregion

                #region build attributes
                // Collects values for the tag attribute: attributes that can be updated later go
                // here instead of inline, and the namespace is added after the loop.
                Dictionary<string, string> tagValues = new Dictionary<string, string>();

                foreach (var key in attributes.Keys)
                {
                    // callbacks
                    if (supportedCallbacks.Contains(key))
                    {
                        // skipping callbacks and build them later into the xml string
                        continue;
                    }

                    // check for attributes that need to be exposed by get* callbacks 
                    if (NodeMetadata.SupportsAttributeUpdate(key))
                    {
                        tagValues[key] = attributes[key].ToString();
                    }
                    else
                    {
                        result.Append(" ");
                        result.Append(key);
                        result.Append("=\"");
                        result.Append(System.Security.SecurityElement.Escape(Convert.ToString(attributes[key])));
                        result.Append("\"");
                    }
                }
                // The namespace is always added, so the tag carries at least this entry even when
                // no attribute is updatable.
                tagValues["appNamespace"] = AppNamespace;

                // The tag is written only when the metadata allows a tag attribute; otherwise the
                // collected values are dropped.
                if (NodeMetadata.SupportsAttribute("tag",""))
                    result.Append(" tag=\"" + SerializeTag(tagValues) + "\"");

                #endregion

                #region build callbacks
                // Mso elements get no callback attributes at all.
                if (!IsMsoId)
                {
                    foreach (var cbk in supportedCallbacks)
                    {
                        // Leaves out callbacks that CheckCallbackForException rules out for the
                        // current attributes.
                        if (CheckCallbackForException(cbk)) continue;
                        string specializedCallback = null;
                        if (cbk == "onAction")
                        {
                            specializedCallback = GetSpecializedCallback(cbk);
                        }

                        result.Append(" ");
                        result.Append(cbk);
                        // Only onAction can be renamed; the controller turns the chosen name into
                        // the attribute value.
                        result.Append("=\"" + RibbonController.GetMethodNameForXmlAttribute(specializedCallback ?? cbk) + "\"");
                    }
                }
                #endregion


                result.Append(">");

                // Dynamic nodes are written without their children.
                if (!IsDynamic && itemNodes != null)
                {
                    foreach (var node in itemNodes)
                    {
                        result.Append(node.BuildXml());
                    }
                }

                result.Append("</" + Type + ">");
                return result.ToString();
            }
        }

        /// <summary>
        /// Picks the handler variant by control type: dropDown and gallery give onActionSelection,
        /// toggleButton and checkBox give onActionToggle, and any other type keeps the name passed
        /// in.
        /// </summary>
        private string GetSpecializedCallback(string cbk)
        {
            if (Type == "dropDown" || Type == "gallery")
            {
                return "onActionSelection";
            }
            else if (Type == "toggleButton" || Type == "checkBox")
            {
                return "onActionToggle";
            }
            else
            {
                return cbk;
            }
        }

        /// <summary>
        /// Returns true when a callback must be left out. The image getter is dropped when imageMso
        /// is set, and text getters are dropped when their attribute is absent. Item getters are
        /// dropped when the first child lacks the value, and each selected-item getter is dropped
        /// when the other selection attribute is present. It reads the live Attributes, not the
        /// view chosen in BuildXml.
        /// </summary>
        private bool CheckCallbackForException(string cbk)
        {
            switch (cbk)
            {
                case "getImage":
                    if (Attributes.ContainsKey("imageMso"))
                        return true;
                    break;
                case "getTitle":
                    if (!Attributes.ContainsKey("title"))
                        return true;
                    break;
                case "getSupertip":
                    if (!Attributes.ContainsKey("supertip"))
                        return true;
                    break;
                case "getDescription":
                    if (!Attributes.ContainsKey("description"))
                        return true;
                    break;
                case "getItemImage":
                    // Only the first child is checked, and a null ItemNodes counts as no
                    // children.
                    if (ItemNodes?.Count > 0 && !ItemNodes[0].Attributes.ContainsKey("image"))
                        return true;
                    break;
                case "getItemLabel":
                    if (ItemNodes?.Count > 0 && !ItemNodes[0].Attributes.ContainsKey("label"))
                        return true;
                    break;
                case "getItemSupertip":
                    if (ItemNodes?.Count > 0 && !ItemNodes[0].Attributes.ContainsKey("supertip"))
                        return true;
                    break;
                case "getSelectedItemID":
                    if (Attributes.ContainsKey("selectedItemIndex"))
                        return true;
                    break;
                case "getSelectedItemIndex":
                    if (Attributes.ContainsKey("selectedItemID"))
                        return true;
                    break;
                case "getItemHeight":
                    if (!Attributes.ContainsKey("itemHeight"))
                        return true;
                    break;
                case "getItemWidth":
                    if (!Attributes.ContainsKey("itemWidth"))
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// A node is an instance only when its Id has non-whitespace text; otherwise BuildXml
        /// treats it as a container.
        /// </summary>
        public bool IsInstanceNode()
        {
            return !string.IsNullOrWhiteSpace(Id);
        }

        public static string CalculateUniqueId(string appNamespace, string id)
        {
            return appNamespace + "_" + id;
        }

        /// <summary>
        /// Reverses SerializeTag: base64 text to JSON, then JSON to a string map.
        /// </summary>
        public static Dictionary<string, string> DeserializeTag(string tag)
        {
            var tagJson = StringUtil.DecodeFrom64(tag);

            var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(tagJson);
            return result;
        }

        /// <summary>
        /// Writes the map as compact JSON through the SkipDynamicNodeContent converter, then
        /// base64-encodes it so it fits in one attribute value.
        /// </summary>
        public static string SerializeTag(Dictionary<string,string> values)
        {
            var jsonTag = JsonConvert.SerializeObject(values, Formatting.None, new SkipDynamicNodeContent());

            return StringUtil.EncodeTo64(jsonTag);
        }

        /// <summary>
        /// The default does nothing; subclasses handle the callbacks routed to them.
        /// </summary>
        internal virtual void ExecuteCallback(RibbonCallback cbk, RibbonCallbackContext cbkCtx)
        {
        }
    }
}
