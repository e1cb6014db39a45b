/*
 * Answers questions about Office ribbon XML from the customUI schema embedded in the assembly:
 * which child elements a node may have, which attributes and callback attributes it accepts, and
 * whether it is a dynamic menu. GetCustomUIMetadata loads and compiles the schema once into static
 * fields and returns a wrapper around the root customUI element. Callers then walk down the tree
 * with GetChildMetadata, and each step wraps the child's schema element. Child lookup flattens the
 * content model of the element's complex type, taking direct elements plus elements nested one
 * level inside a choice. The root's child names are cached statically after the first IsTopLevel
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Ribbon
{
    public class RibbonNodeMetadata
    {
        /// <summary>
        /// Target namespace of the customUI schema; element lookups and callback type checks both
        /// match against it.
        /// </summary>
        public const string RibbonNamespace = "http://schemas.microsoft.com/office/2009/07/customui";
        public const string RibbonCallbackAttributeName = "ST_Delegate";
        public const string RibbonDynamicMenuName = "CT_DynamicMenu";

        /// <summary>
        /// Shared by all instances and filled once by GetCustomUIMetadata. The constructor is
        /// private, so every instance comes from that method or from a wrapper it returned, which
        /// means this is set whenever an instance method runs.
        /// </summary>
        private static XmlSchema ribbonSchema;
        private XmlSchemaElement currentNodeElement;
        private static XmlSchemaElement rootCustomUi;
        /// <summary>
        /// Lazily cached names of the root element's children, filled on the first IsTopLevel call.
        /// </summary>
        private static List<string> topLevels;

        private RibbonNodeMetadata(XmlSchemaElement node)
        {
            currentNodeElement = node;
        }

        public string SchemaTypeName
        {
            get { return currentNodeElement.ElementSchemaType.Name; }
        }

        public static RibbonNodeMetadata GetCustomUIMetadata()
        {
            // Loading runs only on the first call; later calls reuse the compiled schema and just
            // wrap the cached root element.
            if (ribbonSchema == null)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "miriDor.Controller.Outlook.Ribbon.customui14.xsd";

                // The schema is read from this embedded resource name, and a wrong name yields a
                // null stream.
                using (Stream xsdStream = assembly.GetManifestResourceStream(resourceName))
                {
                    ribbonSchema = XmlSchema.Read(xsdStream, ValidationCallback);
                    XmlSchemaSet schemaSet = new XmlSchemaSet();
                    schemaSet.Add(ribbonSchema);
                    // Compiling the set fills the post-compilation properties used below, such as
                    // ElementSchemaType, AttributeUses and ContentTypeParticle; without it those
                    // stay unset.
                    schemaSet.Compile();
                    XmlQualifiedName qName = new XmlQualifiedName("customUI", RibbonNamespace);
                    // The root is found by qualified name in the schema's global elements; if the
                    // schema has no such element, this is null.
                    rootCustomUi = ribbonSchema.Elements[qName] as XmlSchemaElement;
                }
            }
            return new RibbonNodeMetadata(rootCustomUi);
        }

        /// <summary>
        /// Handed to XmlSchema.Read so that schema problems are reported here instead of being
        /// raised as exceptions; they are ignored.
        /// </summary>
        private static void ValidationCallback(object sender, ValidationEventArgs args)
        {
        }

        public bool IsDynamic()
        {

            XmlSchemaComplexType type = currentNodeElement.ElementSchemaType as XmlSchemaComplexType;
            // Matches on the complex type's name, so any element declared with the dynamic menu
            // type counts, not only one named dynamicMenu.
            if (type != null && type.Name == RibbonNodeMetadata.RibbonDynamicMenuName)
                return true;
            return false;
        }

        /// <summary>
        /// Collects the names of attributes whose declared type is the ribbon delegate type in the
        /// ribbon namespace, that is, the callback attributes this element accepts; a simple-typed
        /// element yields an empty list.
        /// </summary>
        public List<string> GetSupportedCallbacks()
        {
            List<string> list = new List<string>();
            XmlSchemaComplexType type = currentNodeElement.ElementSchemaType as XmlSchemaComplexType;
            if (type != null)
            {
                foreach (XmlSchemaAttribute attrib in type.AttributeUses.Values)
                {
                    if (attrib.SchemaTypeName.Namespace == RibbonNodeMetadata.RibbonNamespace &&
                        attrib.SchemaTypeName.Name == RibbonNodeMetadata.RibbonCallbackAttributeName)
                        list.Add(attrib.Name);
                }
            }
            return list;
        }

        /// <summary>
        /// Checks wether an element of type type is a valid child of the root customUI Element
        /// </summary>
        /// <param name="type">Schema type</param>
        /// <returns></returns>
        public static bool IsTopLevel(string type)
        {
            if (topLevels != null)
                return topLevels.Contains(type);

            // The first call builds the cache from the root element's children; later calls only
            // search it.
            RibbonNodeMetadata node = GetCustomUIMetadata();
            topLevels = node.GetChildNames();
            return topLevels.Contains(type);
        }


        public RibbonNodeMetadata GetChildMetadata(string name)
        {
            // dynamicMenu is handled by name rather than through its content model: only menu is
            // accepted, and it is resolved as a global element of the schema.
            if (currentNodeElement.Name == "dynamicMenu")
            {
                if (name != "menu")
                    throw new Exception("RibbonError: dynamicMenu has only one possible child element -> menu");
                XmlSchemaObject obj = ribbonSchema.Elements[new System.Xml.XmlQualifiedName("menu", RibbonNamespace)];
                return new RibbonNodeMetadata(obj as XmlSchemaElement);
            }

            List<XmlSchemaElement> childs = GetChildElements(currentNodeElement);
            // SingleOrDefault throws if two children share the name. An unknown name wraps a null
            // element, so later member calls on that wrapper throw a NullReferenceException.
            XmlSchemaElement element = childs.SingleOrDefault(e => e.Name == name);
            return new RibbonNodeMetadata(element);
        }

        public List<string> GetChildNames()
        {
            List<XmlSchemaElement> childs = GetChildElements(currentNodeElement);
            return childs.Select(e => e.Name).ToList();

        }

        /// <summary>
        /// True when the complex type declares either the attribute or its get-prefixed form in
        /// namespace ns, for example label matches either label or getLabel.
        /// </summary>
        public bool SupportsAttribute(string attribute,string ns)
        {
            XmlSchemaComplexType type = currentNodeElement.ElementSchemaType as XmlSchemaComplexType;
            if (type != null && (type.AttributeUses.Contains(new XmlQualifiedName(attribute, ns)) 
                || type.AttributeUses.Contains(new XmlQualifiedName(GetGetter(attribute), ns))))
                return true;
            return false;
        }
        public bool SupportsAttributeUpdate(string attribute)
        {
            // Asks about the getter form with no namespace, so for label it passes getLabel, and
            // SupportsAttribute then tests getLabel and getGetLabel.
            return SupportsAttribute(GetGetter(attribute),"");
        }

        public string GetGetter(string attribute)
        {
            // Capitalises the first letter and prefixes get, so label becomes getLabel; an empty
            // name makes Substring throw.
            return "get" + attribute.Substring(0, 1).ToUpper() + attribute.Substring(1);
        }

        private List<XmlSchemaElement> GetChildElements(XmlSchemaElement parent)
        {
            XmlSchemaType type = parent.ElementSchemaType;
            // Simple types have no child elements, so only complex types are inspected.
            if (type is XmlSchemaComplexType)
            {
                return this.GetChildElementsFromComplexType(type as XmlSchemaComplexType);
            }

            return new List<XmlSchemaElement>();
        }

        private List<XmlSchemaElement> GetChildElementsFromComplexType(XmlSchemaComplexType schemaComplexType)
        {
            XmlSchemaParticle particle = schemaComplexType.ContentTypeParticle;
            List<XmlSchemaElement> results = new List<XmlSchemaElement>();
            // Only sequence and all content models are read; a top-level choice or any other
            // particle yields an empty list.
            if (particle is XmlSchemaSequence)
            {
                List<XmlSchemaElement> elements = GetChildElementsFromSequence(particle as XmlSchemaSequence);
                results.AddRange(elements);
            }
            else if (particle is XmlSchemaAll)
            {
                List<XmlSchemaElement> elements = GetChildElementsFromSchemaAll(particle as XmlSchemaAll);
                results.AddRange(elements);
            }

            return results;
        }
        private List<XmlSchemaElement> GetChildElementsFromSchemaAll(XmlSchemaAll xmlSchemaAll)
        {
            XmlSchemaObjectCollection items = xmlSchemaAll.Items;
            List<XmlSchemaElement> results = new List<XmlSchemaElement>();
            foreach (XmlSchemaObject item in items)
            {
                if (item is XmlSchemaElement)
                {
                    results.Add(item as XmlSchemaElement);
                }
                else if (item is XmlSchemaChoice)
                {
                    List<XmlSchemaElement> elements = GetChildElementsFromChoice(item as XmlSchemaChoice);
                    results.AddRange(elements);
                }
            }
            return results;
        }

        private List<XmlSchemaElement> GetChildElementsFromSequence(XmlSchemaSequence xmlSchemaSequence)
        {
            // Direct elements are taken as they are and choices are expanded one level; nested
            // sequences, groups or wildcards are skipped.
            XmlSchemaObjectCollection items = xmlSchemaSequence.Items;
            List<XmlSchemaElement> results = new List<XmlSchemaElement>();
            foreach (XmlSchemaObject item in items)
            {
                if (item is XmlSchemaElement)
                {
                    results.Add(item as XmlSchemaElement);
                }
                else if (item is XmlSchemaChoice)
                {
                    List<XmlSchemaElement> elements = GetChildElementsFromChoice(item as XmlSchemaChoice);
                    results.AddRange(elements);
                }
            }
            return results;
        }

        private List<XmlSchemaElement> GetChildElementsFromChoice(XmlSchemaChoice xmlSchemaChoice)
        {
            // Only direct element alternatives are returned; sequences or choices nested inside
            // the choice contribute nothing.
            XmlSchemaObjectCollection items = xmlSchemaChoice.Items;
            List<XmlSchemaElement> results = new List<XmlSchemaElement>();
            foreach (XmlSchemaObject item in items)
            {
                if (item is XmlSchemaElement)
                {
                    results.Add(item as XmlSchemaElement);
                }
            }
            return results;
        }
    }
}
