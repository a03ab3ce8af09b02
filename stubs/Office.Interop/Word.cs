// Stand-in for Word automation (Microsoft.Office.Interop.Word): Word is a host program that can't run here
// and no registry serves its interop assembly. Only the members Briteza.Integration.Office calls are here;
// each does its work on the real .docx file through NPOI's XWPF. On Windows the real Office interop
// assembly takes this project's place.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Office.Core;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.Model;
using NPOI.XWPF.UserModel;

namespace Microsoft.Office.Core
{
    public enum MsoPresetTextEffect { msoTextEffect1 = 0 }
    public enum MsoTriState { msoFalse = 0 }
}

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone = 0 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1 }

    /// <summary>A colour as Word takes it: 0x00BBGGRR (ColorTranslator.ToOle).</summary>
    public enum WdColor { }

    public class Application
    {
        public bool Visible { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; }
        public Documents Documents { get; } = new Documents();
        public Document ActiveDocument { get { return Documents.Opened.Last(); } }

        /// <summary>
        /// Forgets open documents without saving, whatever SaveChanges says; Word's Quit saves them
        /// when asked to.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Documents.Opened.Clear();
        }
    }

    public class Documents
    {
        internal readonly List<Document> Opened = new List<Document>();

        public int Count { get { return Opened.Count; } }

        /// <summary>
        /// Only FileName is read here; ReadOnly, the passwords, Visible and the rest are ignored.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            string path = (string)FileName;
            Document document = new Document(this, new XWPFDocument(new MemoryStream(File.ReadAllBytes(path))), path);
            Opened.Add(document);
            return document;
        }
    }

    public class Document
    {
        private readonly Documents m_owner;
        private readonly XWPFDocument m_doc;
        private readonly string m_path;

        internal Document(Documents owner, XWPFDocument doc, string path)
        {
            m_owner = owner;
            m_doc = doc;
            m_path = path;
        }

        /// <summary>The document's bookmarks, in the body and its tables; hidden ones (_GoBack, …) left out as Word does.</summary>
        public Bookmarks Bookmarks
        {
            get { return new Bookmarks(m_doc, Paragraphs(m_doc.Document.body.Items.OfType<CT_P>(), m_doc.Document.body.Items.OfType<CT_Tbl>())); }
        }

        /// <summary>One section: the document's own.</summary>
        public IEnumerable Sections { get { return new[] { new Section(m_doc) }; } }

        public void Save()
        {
            using (FileStream stream = File.Create(m_path))
            {
                m_doc.Write(stream);
            }
        }

        /// <summary>
        /// Drops the document without saving, whatever SaveChanges says; Word saves it when
        /// SaveChanges asks for that.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            m_owner.Opened.Remove(this);
        }

        private static IEnumerable<CT_P> Paragraphs(IEnumerable<CT_P> paragraphs, IEnumerable<CT_Tbl> tables)
        {
            return paragraphs.Concat(tables.SelectMany(table => table.GetTrList()).SelectMany(row => row.GetTcList())
                .SelectMany(cell => Paragraphs(cell.GetPList(), cell.GetTblList())));
        }
    }

    public class Bookmarks : IEnumerable
    {
        private readonly List<Bookmark> m_items;

        internal Bookmarks(XWPFDocument doc, IEnumerable<CT_P> paragraphs)
        {
            m_items = paragraphs.SelectMany(paragraph => paragraph.GetBookmarkStartList().Where(start => !start.name.StartsWith("_"))
                .Select(start => new Bookmark(new XWPFParagraph(paragraph, doc), paragraph, start))).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class Bookmark
    {
        internal Bookmark(XWPFParagraph paragraph, CT_P ctParagraph, CT_Bookmark start)
        {
            Name = start.name;
            Range = new Range(paragraph, ctParagraph, start);
        }

        public string Name { get; }
        public Range Range { get; }
    }

    /// <summary>What stands between a bookmark's start and its end in its paragraph.</summary>
    public class Range
    {
        private readonly XWPFParagraph m_paragraph;
        private readonly CT_P m_ctParagraph;
        private readonly CT_Bookmark m_start;

        internal Range(XWPFParagraph paragraph, CT_P ctParagraph, CT_Bookmark start)
        {
            m_paragraph = paragraph;
            m_ctParagraph = ctParagraph;
            m_start = start;
        }

        private ArrayList Items { get { return m_ctParagraph.Items; } }

        /// <summary>The items after the bookmark's start, up to its end or the end of the paragraph.</summary>
        private List<object> Inside
        {
            get
            {
                return Items.Cast<object>().Skip(Items.IndexOf(m_start) + 1)
                    .TakeWhile(item => !(item is CT_MarkupRange && ((CT_MarkupRange)item).id == m_start.id)).ToList();
            }
        }

        internal List<XWPFRun> Runs { get { return Inside.OfType<CT_R>().Select(run => new XWPFRun(run, (IRunBody)m_paragraph)).ToList(); } }

        /// <summary>Puts one new run in place of what the bookmark held.</summary>
        internal XWPFRun Replace()
        {
            foreach (CT_R run in Inside.OfType<CT_R>())
            {
                int index = Items.IndexOf(run);
                Items.RemoveAt(index);
                m_ctParagraph.ItemsElementName.RemoveAt(index);
            }
            CT_R added = new CT_R();
            int at = Items.IndexOf(m_start) + 1;
            Items.Insert(at, added);
            m_ctParagraph.ItemsElementName.Insert(at, ParagraphItemsChoiceType.r);
            return new XWPFRun(added, (IRunBody)m_paragraph);
        }

        public string Text
        {
            // Only runs are removed, and the bookmark's start and end stay around the new text.
            // Word deletes the whole range's content and the bookmark itself when a bookmark's
            // range text is set.
            set { Replace().SetText(value); }
        }

        public Font Font { get { return new Font(this); } }
        public InlineShapes InlineShapes { get { return new InlineShapes(this); } }
    }

    public class Font
    {
        private readonly Range m_range;
        internal Font(Range range) { m_range = range; }

        public string Name
        {
            set { m_range.Runs.ForEach(run => run.FontFamily = value); }
        }

        public WdColor Color
        {
            set
            {
                System.Drawing.Color color = ColorTranslator.FromOle((int)value);
                m_range.Runs.ForEach(run => run.SetColor(string.Format("{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B)));
            }
        }
    }

    public class InlineShapes
    {
        private readonly Range m_range;
        internal InlineShapes(Range range) { m_range = range; }

        /// <summary>Puts the picture, at its own size, in place of what the bookmark held.</summary>
        public object AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            // LinkToFile, SaveWithDocument and Range are ignored. Size counts pixels at 96 dpi
            // (9525 EMU each), where Word uses the image's stored resolution.
            string ext = Path.GetExtension(FileName).ToLower();
            PictureType type = ext == ".png" ? PictureType.PNG : ext == ".gif" ? PictureType.GIF : ext == ".bmp" ? PictureType.BMP : PictureType.JPEG;
            using (Image image = Image.FromFile(FileName))
            using (FileStream stream = File.OpenRead(FileName))
            {
                const int emuPerPixel = 9525;
                return m_range.Replace().AddPicture(stream, (int)type, Path.GetFileName(FileName), image.Width * emuPerPixel, image.Height * emuPerPixel);
            }
        }
    }

    public class Section
    {
        private readonly XWPFDocument m_doc;
        internal Section(XWPFDocument doc) { m_doc = doc; }

        public HeadersFooters Headers { get { return new HeadersFooters(m_doc); } }
    }

    public class HeadersFooters
    {
        private readonly XWPFDocument m_doc;
        internal HeadersFooters(XWPFDocument doc) { m_doc = doc; }

        /// <summary>
        /// Index is ignored; each index gives the document's default header.
        /// </summary>
        public HeaderFooter this[WdHeaderFooterIndex Index] { get { return new HeaderFooter(m_doc); } }
    }

    public class HeaderFooter
    {
        internal HeaderFooter(XWPFDocument doc) { Shapes = new Shapes(doc); }
        public Shapes Shapes { get; }
    }

    public class Shapes
    {
        private readonly XWPFDocument m_doc;
        internal Shapes(XWPFDocument doc) { m_doc = doc; }

        /// <summary>
        /// Word's way to a watermark: the text, as a VML text effect in the font given, fitted to a large
        /// rotated shape behind the page, put in the default header.
        /// </summary>
        public object AddTextEffect(MsoPresetTextEffect PresetTextEffect, string Text, string FontName, float FontSize,
            MsoTriState FontBold, MsoTriState FontItalic, float Left, float Top, ref object Anchor)
        {
            // Returns null where Word returns the new shape. FontSize, bold, italic, Left, Top,
            // Anchor and the preset are ignored.
            if (m_doc.Document.body.sectPr == null)
            {
                m_doc.Document.body.sectPr = new CT_SectPr { headerReference = new List<CT_HdrFtrRef>(), footerReference = new List<CT_HdrFtrRef>() };
            }
            XWPFHeaderFooterPolicy policy = new XWPFHeaderFooterPolicy(m_doc);
            XWPFHeader header = policy.GetDefaultHeader() ?? policy.CreateHeader(XWPFHeaderFooterPolicy.DEFAULT);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<v:shape xmlns:v='urn:schemas-microsoft-com:vml' xmlns:o='urn:schemas-microsoft-com:office:office' o:spt='136' type='#_x0000_t136'"
                + " fillcolor='silver' stroked='f' style='position:absolute;width:415pt;height:207.5pt;rotation:315;z-index:-251654144;"
                + "mso-position-horizontal:center;mso-position-horizontal-relative:margin;mso-position-vertical:center;mso-position-vertical-relative:margin'>"
                + "<v:path textpathok='t'/><v:textpath on='t' fitshape='t'/></v:shape>");
            XmlElement textPath = (XmlElement)xml.DocumentElement.LastChild;
            textPath.SetAttribute("string", Text);
            textPath.SetAttribute("style", string.Format("font-family:\"{0}\";font-size:1pt", FontName));
            CT_Picture pict = header._getHdrFtr().AddNewP().AddNewR().AddNewPict();
            pict.Items.Add(xml.DocumentElement);
            pict.ItemsElementName.Add(ItemsChoiceType9.vml);
            return null;
        }
    }
}
