/*
 * Builds the Office ribbon customUI markup and keeps a separate list of root nodes for each ribbon
 * id. AddNode puts each root node under every id in its RenderTo list, and merges its children
 * into a node of the same type if one is already there. BuildXml then renders the list for one id.
 * SkipDynamicNodeContent writes a string dictionary as JSON without its "content" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Ribbon
{
    class CustomUINode : RibbonNode
    {
        /// <summary>
        /// Maps a ribbon id to the root nodes that are rendered for it.
        /// </summary>
        Dictionary<String, List<RibbonNode>> itemNodes;

        public CustomUINode()
        {
            itemNodes = new Dictionary<string, List<RibbonNode>>();
            this.Type = "customUI";
            this.NodeMetadata = RibbonNodeMetadata.GetCustomUIMetadata();
            this.Attributes = new Dictionary<string, object>() { { "xmlns", "http://schemas.microsoft.com/office/2009/07/customui" }, { "onLoad", "Ribbon_onLoad" } };
        }

        public Boolean HasRibbonNodes(string ribbonId)
        {
            return itemNodes.ContainsKey(ribbonId);
        }

        public string[] GetRibbonIds()
        {
            return itemNodes.Keys.ToArray<string>();
        }

        /// <summary>
        /// The id must be known, since the dictionary indexer throws for a missing key;
        /// HasRibbonNodes can check this first.
        /// </summary>
        public String BuildXml(string ribbonId)
        {
            this.ItemNodes = itemNodes[ribbonId];
            return this.BuildXml(false);
        }

        /// <summary>
        /// A root node whose RenderTo lists two ids gives the original to the first id and a clone
        /// to the next, so the lists never share one instance.
        /// </summary>
        public override void AddNode(RibbonNode node)
        {
            RibbonNode target;
            RibbonRootNode rootNode;

            if ((rootNode = node as RibbonRootNode) == null)
                throw new Exception("CustomUINode only allows root nodes as items!");

            foreach (var renderTo in rootNode.RenderTo)
            {
                if (itemNodes.ContainsKey(renderTo))
                {
                    List<RibbonNode> items = itemNodes[renderTo];
                    // Each list holds at most one node of each type, because a second node of that
                    // type is merged into the first one.
                    target = items.SingleOrDefault(n => n.Type == rootNode.Type);
                    if (target != null)
                    {//Merge nodes if node with that type already exists on this renderTo
                        foreach (var itemNode in rootNode.ItemNodes ?? new List<RibbonNode>())
                        {
                            target.AddNode(itemNode);
                        }
                    }
                    else
                    {//Just add if not
                        this.itemNodes[renderTo].Add(rootNode);
                    }
                }
                else
                {//renderTo list does not contain nodes yet
                    this.itemNodes[renderTo] = new List<RibbonNode>();
                    this.itemNodes[renderTo].Add(rootNode);
                }

                // Cloned after it is added, so a node merged or added for the next id is a
                // separate copy.
                if (rootNode.RenderTo.Length > 1)
                {
                    rootNode = rootNode.Clone() as RibbonRootNode;
                }
            }
        }

        /// <summary>
        /// Removes the namespace's nodes at every depth: first inside each root node, then the root
        /// nodes themselves.
        /// </summary>
        public override void RemoveNodes(string appNamespace)
        {
            foreach (var key in itemNodes.Keys)
            {
                foreach (var node in itemNodes[key])
                {
                    node.RemoveNodes(appNamespace);
                }
                itemNodes[key].RemoveAll(n => n.AppNamespace == appNamespace);
            }
        }


    }

    class SkipDynamicNodeContent : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            IDictionary<string, string> dict = (IDictionary<string, string>)value;

            foreach (string key in dict.Keys)
            {
                // Only the "content" key is left out; every other key is written with its value.
                if(key == "content")
                    continue;

                writer.WritePropertyName(key);
                serializer.Serialize(writer, dict[key]);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Matches only the exact Dictionary&lt;string, string&gt; type, not derived types or other
        /// dictionary types.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(Dictionary<String, String>))
                return true;
            return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
