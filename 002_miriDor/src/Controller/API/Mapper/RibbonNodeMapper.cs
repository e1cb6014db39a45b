/*
 * Turns a script object into a RibbonNode tree. A type that RibbonNodeMetadata treats as top level
 * gives a RibbonRootNode with metadata from the custom UI metadata and an optional renderTo string
 * array. Any other type gives a JavascriptRibbonNode whose metadata comes from the parent's
 * metadata, passed through the shared parentNodeMetadata field. Each other key then becomes child
 * items (mapped recursively), the id, a callback or a primitive attribute. Only the
 * script-to-native direction is supported.
 */
using CefGlue;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Mapper
{
    [CustomMapper(typeof(RibbonNode))]
    internal class RibbonNodeMapper : ICustomObjectMapper
    {
        //for now we use a global parent node, because it is created synchronously and no other thread should be in mapping right now
        RibbonNodeMetadata parentNodeMetadata = null;

        public IJavascriptObjectMapper CoreMapper { get; set; }

        public object GetNativeObject(CefGlue.CefV8Value javascriptValue, Type expectedType, Model.DataProvider.IDataContext entityDataContext, API.Core.IJavascriptContext ctx)
        {
            RibbonNode node;
            CefV8Value typeJS = javascriptValue.GetValue("type");
            // A missing or non-string type leaves type null, which takes the non-root branch
            // below.
            string type = typeJS.IsString ? typeJS.GetStringValue() : null;
            if (type != null && RibbonNodeMetadata.IsTopLevel(type))
            {
                //This is a root node
                node = new RibbonRootNode();
                node.NodeMetadata = RibbonNodeMetadata.GetCustomUIMetadata().GetChildMetadata(type);
                if (javascriptValue.HasValue("renderTo"))
                {
                    ((node as RibbonRootNode)).RenderTo = (string[])CoreMapper.GetNativeObject(
                                javascriptValue.GetValue("renderTo"), typeof(string[]), entityDataContext, ctx);
                }
            }
            else
            {
                //not a root node
                if (javascriptValue.HasValue("renderTo"))
                    throw new Exception("Error while building ribbon: renderTo attribute only allowed on root");
                node = new JavascriptRibbonNode();
                // The field is null when a non-root node is mapped at the top of a call, and such
                // a node is left without metadata.
                if (parentNodeMetadata != null)
                {
                    node.NodeMetadata = parentNodeMetadata.GetChildMetadata(type);
                }
            }
            node.Type = type;
            node.AppNamespace = ctx.CurrentAppNamespace;
            foreach (string key in javascriptValue.GetKeys().AsEnumerable())
            {
                switch (key)
                {
                    case "renderTo":
                    case "type":
                        continue;
                    case "items":
                        CefV8Value itemArray = javascriptValue.GetValue(key);
                        if (!itemArray.IsArray)
                            throw new Exception("Value items of RibbonNode is not of type array!");
                        node.ItemNodes = new List<RibbonNode>();
                        for (int i = 0; i < itemArray.GetArrayLength(); i++)
                        {
                            // The field is set again before each child because each recursive call
                            // clears it on return; without this, the second child would see null
                            // and get no metadata.
                            parentNodeMetadata = node.NodeMetadata; // set for sub item parsing
                            RibbonNode child = this.GetNativeObject(itemArray.GetValue(i), expectedType, entityDataContext, ctx) as RibbonNode;
                            node.ItemNodes.Add(child);
                        }
                        continue;
                    case "id":
                    case "idMso":
                        CefV8Value idVal = javascriptValue.GetValue(key);
                        // If both id and idMso are present, the key iterated later sets Id, and
                        // IsMsoId stays true once idMso has been seen.
                        node.Id = (string)CoreMapper.GetNativePrimitive(idVal);
                        if (key == "idMso")
                            node.IsMsoId = true;
                        continue;
                    default:
                        CefV8Value value = javascriptValue.GetValue(key);
                        // Script functions become callbacks bound to the current context; all
                        // other values are stored as primitives under their key in Attributes.
                        if (value.IsFunction)
                            node.Attributes[key] = CoreMapper.CreateJavascriptFunction(value, ctx);
                        else
                            node.Attributes[key] = CoreMapper.GetNativePrimitive(value);
                        continue;
                }
            }
            // Cleared so the next mapping does not inherit a parent from this one.
            parentNodeMetadata = null;
            return node;
        }

        public CefV8Value GetCefV8Value(object nativeObject)
        {
            throw new NotSupportedException();
        }

        public void AddPrototypeTemplate(Type entityType, JavascriptPrototypeTemplate protoTmpl)
        {
            throw new NotSupportedException();
        }
    }
}
