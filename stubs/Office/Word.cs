// Stand-in for Word interop (Microsoft.Office.Interop.Word): the document that edits an Outlook
// item's body (Inspector.WordEditor), its application and selection. Word is not here; the
// selection is the whole body (as after "select all"), its WordOpenXML a flat OPC package of it.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        readonly Application application;

        internal Document(Func<string> body)
        {
            application = new Application(new Selection(body));
        }

        public Application Application
        {
            get { return application; }
        }
    }

    public class Application
    {
        readonly Selection selection;

        internal Application(Selection selection)
        {
            this.selection = selection;
        }

        public Selection Selection
        {
            get { return selection; }
        }
    }

    public class Selection
    {
        readonly Func<string> body;

        internal Selection(Func<string> body)
        {
            this.body = body;
        }

        public string Text
        {
            get { return body() ?? ""; }
        }

        /// <summary>The selection as a flat OPC WordprocessingML package, one paragraph per line.</summary>
        public string WordOpenXML
        {
            get
            {
                XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XNamespace rels = "http://schemas.openxmlformats.org/package/2006/relationships";
                // Splits only on \n after folding \r\n, so a lone \r, which is Word's paragraph
                // mark in Selection.Text, stays inside the text; each line becomes one unformatted
                // run.
                var paragraphs = Text.Replace("\r\n", "\n").Split('\n').Select(line =>
                    new XElement(w + "p", new XElement(w + "r", new XElement(w + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), line))));
                // Only the relationships part and document.xml are built; Word's own WordOpenXML
                // also carries parts such as styles and fonts.
                var doc = new XDocument(
                    new XProcessingInstruction("mso-application", "progid=\"Word.Document\""),
                    new XElement(pkg + "package", new XAttribute(XNamespace.Xmlns + "pkg", pkg),
                        new XElement(pkg + "part",
                            new XAttribute(pkg + "name", "/_rels/.rels"),
                            new XAttribute(pkg + "contentType", "application/vnd.openxmlformats-package.relationships+xml"),
                            new XElement(pkg + "xmlData",
                                new XElement(rels + "Relationships",
                                    new XElement(rels + "Relationship",
                                        new XAttribute("Id", "rId1"),
                                        new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                                        new XAttribute("Target", "word/document.xml"))))),
                        new XElement(pkg + "part",
                            new XAttribute(pkg + "name", "/word/document.xml"),
                            new XAttribute(pkg + "contentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"),
                            new XElement(pkg + "xmlData",
                                new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w),
                                    new XElement(w + "body", paragraphs))))));
                return doc.Declaration + doc.ToString();
            }
        }
    }
}
