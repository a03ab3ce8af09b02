/*
 * Builds the inputs the Office tests share and reads back what the exports wrote. It makes
 * BritezaObjects and links from flat name/value lists, a small project graph, title, column and
 * report configurations, and workbooks, a picture and .docx files in one temp folder. Read and
 * ReadDocx load a file into memory before opening it. Text renders a cell the way DataFormatter
 * shows it, so assertions compare displayed strings. The assembly attribute stops test classes
 * from running in parallel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Briteza.Base.Object;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briteza.Integration.Office.Tests
{
    /// <summary>
    /// Graphs, configurations and files the tests start from, and ways to read back what the jobs wrote.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// The folder is created on first use of the class. CreateDirectory also returns an
        /// existing folder, so files from earlier runs stay there.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "briteza-office-tests")).FullName;

        public static string NewPath(string ext)
        {
            // A GUID in N format is 32 hex digits, giving each call a new file name.
            return Path.Combine(Folder, Guid.NewGuid().ToString("N") + ext);
        }

        /// <summary>An object of that type with the given name/value pairs.</summary>
        public static T Obj<T>(string type, params string[] props) where T : BritezaObject, new()
        {
            T obj = new T { type = type };
            BritezaLink link = obj as BritezaLink;
            // For links the relation type is stored in lType as well.
            if (link != null) link.lType = type;
            // props is read as name, value pairs; a trailing name without a value is ignored.
            for (int i = 0; i + 1 < props.Length; i += 2) obj.SetPropVal(props[i], props[i + 1]);
            // The id joins the type and the name with a dash, e.g. Part-a.
            obj.id = type + "-" + obj.GetPropVal("name");
            return obj;
        }

        public static BritezaObject Obj(string type, params string[] props)
        {
            return Obj<BritezaObject>(type, props);
        }

        public static BritezaGraphNode Node(BritezaObject entity, BritezaLink relation, params BritezaGraphNode[] children)
        {
            BritezaGraphNode node = new BritezaGraphNode { entity = entity, relation = relation };
            foreach (BritezaGraphNode child in children)
            {
                // Sets both directions, the parent and the child list, in the order given.
                child.parent = node;
                node.children.Add(child);
            }
            return node;
        }

        /// <summary>
        /// Project P1 (relation Owns) with parts a (b, c below it) and d; c is "no_display", b is coloured red.
        /// </summary>
        public static BritezaGraph Graph()
        {
            // The tree has P1 under Owns at the top, a and d under Uses below it, and b and c
            // under a. a holds typed values for the formatting columns and the invalid date "bad".
            // c's Uses link has no count.
            BritezaGraph graph = new BritezaGraph();
            graph.roots.Add(Node(Obj("Project", "name", "P1", "kind", "A"), Obj<BritezaLink>("Owns", "owner", "Li"),
                Node(Obj("Part", "name", "a", "qty", "1.5", "kind", "A", "num", "7", "ok", "1", "when", "bad"), Obj<BritezaLink>("Uses", "count", "2"),
                    Node(Obj("Part", "name", "b", "*color", "16711680", "when", "2026-01-02"), Obj<BritezaLink>("Uses", "count", "3")),
                    Node(Obj("Part", "name", "c", "Ctype", "no_display"), Obj<BritezaLink>("Uses"))),
                Node(Obj("Part", "name", "d"), Obj<BritezaLink>("Uses", "count", "5"))));
            return graph;
        }

        public static BritezaObject Snapshot()
        {
            return Obj("Snapshot", "user", "王五");
        }

        /// <summary>Title cells: A1 from the entity, B1 from the relation, C1 and D1 from the snapshot.</summary>
        public static BritezaObject[] Titles()
        {
            // className picks the object a title reads from, the Owns relation or the Snapshot.
            // IsFromSnapshot reads from the snapshot passed to the export.
            return new[]
            {
                Obj("", "colName", "A1", "propName", "name"),
                Obj("", "colName", "B1", "propName", "owner", "className", "Owns"),
                Obj("", "colName", "C1", "propName", "user", "IsFromSnapshot", "true"),
                Obj("", "colName", "D1", "propName", "user", "IsFromSnapshot", "true", "className", "Snapshot"),
            };
        }

        /// <summary>Column cells of the report, header names in the row above the data.</summary>
        public static BritezaObject[] Columns()
        {
            return new[]
            {
                Obj("", "colName", "A", "DisplayName", "序号"),
                Obj("", "colName", "B", "DisplayName", "名称", "propName", "name"),
                Obj("", "colName", "C", "DisplayName", "数量", "propName", "count", "className", "Uses"),
                Obj("", "colName", "D", "DisplayName", "上级", "propName", "name", "className", "Part", "isParent", "1"),
                Obj("", "colName", "E", "DisplayName", "用量", "propName", "qty", "dataType", "System.Double", "ExtraFlag", "0.00"),
                Obj("", "colName", "F", "DisplayName", "类别", "propName", "kind", "dataType", "System.String", "ExtraFlag", "a：甲；b:乙"),
                Obj("", "colName", "G", "DisplayName", "编号", "propName", "num", "dataType", "System.Int64", "ExtraFlag", "000"),
                Obj("", "colName", "H", "DisplayName", "合格", "propName", "ok", "dataType", "System.Boolean"),
                Obj("", "colName", "I", "DisplayName", "日期", "propName", "when", "dataType", "System.DateTime", "DefaultValue", "无"),
            };
        }

        public static BritezaObject ReportCfg(params string[] props)
        {
            // beginrow 3 comes first, followed by the caller's name/value pairs.
            return Obj("", new[] { "beginrow", "3" }.Concat(props).ToArray());
        }

        /// <summary>A workbook with one sheet, Sheet1, as Excel makes it.</summary>
        public static string Workbook(string ext)
        {
            // .xls gives an HSSF workbook; any other extension gives XSSF.
            IWorkbook book = ext == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            // A1 holds a marker so tests can check that an export kept the existing content.
            book.CreateSheet("Sheet1").CreateRow(0).CreateCell(0).SetCellValue("模板");
            return Save(book, ext);
        }

        public static string Save(IWorkbook book, string ext)
        {
            string path = NewPath(ext);
            using (FileStream stream = File.Create(path)) book.Write(stream);
            return path;
        }

        public static IWorkbook Read(string path)
        {
            // Reading the bytes first leaves no open handle on the file, so a later export can
            // write to the same path.
            return WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(path)));
        }

        /// <summary>The text a cell shows ("" for none).</summary>
        public static string Text(ISheet sheet, string address)
        {
            // CellReference turns an address like B3 into zero-based row 2, column 1.
            NPOI.SS.Util.CellReference reference = new NPOI.SS.Util.CellReference(address);
            // A missing row or cell gives null here, which Text returns as an empty string.
            NPOI.SS.UserModel.ICell cell = sheet.GetRow(reference.Row)?.GetCell(reference.Col);
            return cell == null ? "" : new DataFormatter().FormatCellValue(cell);
        }

        /// <summary>The texts of a column's cells, from row to row.</summary>
        public static string[] Texts(ISheet sheet, string col, int from, int to)
        {
            // Both ends count: from 3 to 6 yields four texts, for rows 3, 4, 5 and 6.
            return Enumerable.Range(from, to - from + 1).Select(row => Text(sheet, col + row)).ToArray();
        }

        /// <summary>A small red PNG, the signature picture.</summary>
        public static string Picture()
        {
            string path = NewPath(".png");
            // The picture is 20 by 10 pixels, filled red and saved as PNG.
            using (Bitmap bitmap = new Bitmap(20, 10))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Red);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>A .docx with one paragraph for each bookmark: "name：" then the (empty) bookmark.</summary>
        public static string Docx(params string[] bookmarks)
        {
            XWPFDocument doc = new XWPFDocument();
            for (int i = 0; i < bookmarks.Length; i++)
            {
                // Each paragraph holds a text run with the label, then a bookmarkStart and a
                // bookmarkEnd that share id i, with nothing between them.
                CT_P paragraph = doc.Document.body.AddNewP();
                paragraph.AddNewR().AddNewT().Value = bookmarks[i] + "：";
                paragraph.Items.Add(new CT_Bookmark { id = i.ToString(), name = bookmarks[i] });
                // Items and ItemsElementName are parallel lists, so each added item needs its
                // matching element kind added right after it.
                paragraph.ItemsElementName.Add(ParagraphItemsChoiceType.bookmarkStart);
                paragraph.Items.Add(new CT_MarkupRange { id = i.ToString() });
                paragraph.ItemsElementName.Add(ParagraphItemsChoiceType.bookmarkEnd);
            }
            string path = NewPath(".docx");
            using (FileStream stream = File.Create(path)) doc.Write(stream);
            return path;
        }

        public static XWPFDocument ReadDocx(string path)
        {
            // Also loads from memory, as Read does.
            return new XWPFDocument(new MemoryStream(File.ReadAllBytes(path)));
        }

        /// <summary>The run that follows a bookmark's paragraph label.</summary>
        public static XWPFRun Run(XWPFDocument doc, string bookmark)
        {
            // Single requires exactly one paragraph that starts with the label. The last run is
            // taken, which is where a value written into the bookmark is expected.
            return doc.Paragraphs.Single(p => p.Text.StartsWith(bookmark + "：")).Runs.Last();
        }
    }
}
