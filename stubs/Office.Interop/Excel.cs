// Stand-in for Excel automation (Microsoft.Office.Interop.Excel): Excel is a host program that can't run
// here and no registry serves its interop assembly. Only the members Briteza.Integration.Office calls are
// here; each does its work on the real .xls/.xlsx file through NPOI. On Windows the real Office interop
// assembly takes this project's place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlLineStyle { xlContinuous = 1 }
    public enum XlVAlign { xlVAlignCenter = -4108 }

    public class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        /// <summary>No Excel window here: no process to find from it.</summary>
        public int Hwnd { get { return 0; } }
        public Workbooks Workbooks { get; } = new Workbooks();
        /// <summary>
        /// Does nothing here, while Excel's Quit ends Excel. Visible and DisplayAlerts are only
        /// stored here, whereas in Excel they change its window and prompts.
        /// </summary>
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename)
        {
            return new Workbook(Load(Filename), Filename);
        }

        /// <summary>A new workbook: blank with one sheet, or a copy of the template file.</summary>
        public Workbook Add(object Template)
        {
            string path = Template as string;
            if (path != null)
            {
                return new Workbook(Load(path), null);
            }
            IWorkbook book = new XSSFWorkbook();
            book.CreateSheet("Sheet1");
            return new Workbook(book, null);
        }

        private static IWorkbook Load(string path)
        {
            return WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(path)));
        }
    }

    public class Workbook
    {
        internal readonly IWorkbook Book;
        private string m_path;

        internal Workbook(IWorkbook book, string path)
        {
            Book = book;
            m_path = path;
        }

        public Sheets Sheets { get { return new Sheets(this); } }

        public void Save()
        {
            using (FileStream stream = File.Create(m_path))
            {
                Book.Write(stream);
            }
        }

        /// <summary>
        /// Only Filename is used here: the file keeps the loaded workbook's format and gets no
        /// password. Excel's SaveAs writes the FileFormat asked for and applies Password.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            m_path = (string)Filename;
            Save();
        }

        /// <summary>
        /// Saves to the workbook's own path only when SaveChanges is true, and ignores Filename,
        /// which Excel uses as the name to save under.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (true.Equals(SaveChanges))
            {
                Save();
            }
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook m_book;

        internal Sheets(Workbook book)
        {
            m_book = book;
        }

        /// <summary>1-based, as in Excel.</summary>
        public Worksheet this[int Index] { get { return new Worksheet(m_book, m_book.Book.GetSheetAt(Index - 1)); } }

        public int Count { get { return m_book.Book.NumberOfSheets; } }

        public IEnumerator GetEnumerator()
        {
            return Enumerable.Range(1, Count).Select(i => this[i]).GetEnumerator();
        }
    }

    public class Worksheet
    {
        private readonly Workbook m_book;
        internal readonly ISheet Sheet;
        internal ICell Selected;

        internal Worksheet(Workbook book, ISheet sheet)
        {
            m_book = book;
            Sheet = sheet;
        }

        private int Index { get { return m_book.Book.GetSheetIndex(Sheet); } }

        public string Name
        {
            get { return Sheet.SheetName; }
            set { m_book.Book.SetSheetName(Index, value); }
        }

        /// <summary>The sheet after this one, null after the last.</summary>
        public object Next
        {
            get { return Index + 1 < m_book.Book.NumberOfSheets ? new Worksheet(m_book, m_book.Book.GetSheetAt(Index + 1)) : null; }
        }

        /// <summary>Range["B3", missing] is the cell at that address.</summary>
        public Range Range { get { return new Range(this, 0, 0); } }

        /// <summary>Cells[row, column] (1-based) is that cell; setting it sets its value.</summary>
        public Range Cells { get { return new Range(this, 0, 0); } }

        public Shapes Shapes { get { return new Shapes(this); } }

        /// <summary>Puts a copy of this sheet before the sheet Before, or after the sheet After.</summary>
        public void Copy(object Before, object After)
        {
            ISheet copy = m_book.Book.CloneSheet(Index);
            Worksheet before = Before as Worksheet;
            m_book.Book.SetSheetOrder(copy.SheetName, before != null ? before.Index : ((Worksheet)After).Index + 1);
        }

        public void Delete()
        {
            m_book.Book.RemoveSheetAt(Index);
        }

        public object Pictures(object Index)
        {
            return new Pictures(this);
        }

        internal int AddPicture(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            PictureType type = ext == ".png" ? PictureType.PNG : ext == ".gif" ? PictureType.GIF : ext == ".bmp" ? PictureType.BMP : PictureType.JPEG;
            return m_book.Book.AddPicture(File.ReadAllBytes(path), type);
        }
    }

    public class Range
    {
        private readonly Worksheet m_sheet;
        private readonly int m_row;
        private readonly int m_col;

        internal Range(Worksheet sheet, int row, int col)
        {
            m_sheet = sheet;
            m_row = row;
            m_col = col;
        }

        public Range this[string Cell1, object Cell2]
        {
            get
            {
                CellReference reference = new CellReference(Cell1.ToUpper());
                return new Range(m_sheet, reference.Row, reference.Col);
            }
        }

        public object this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(m_sheet, m_row + RowIndex - 1, m_col + ColumnIndex - 1); }
            set { new Range(m_sheet, m_row + RowIndex - 1, m_col + ColumnIndex - 1).Value = value; }
        }

        private ICell Cell
        {
            get
            {
                IRow row = m_sheet.Sheet.GetRow(m_row) ?? m_sheet.Sheet.CreateRow(m_row);
                return row.GetCell(m_col) ?? row.CreateCell(m_col);
            }
        }

        /// <summary>
        /// Values as Excel takes them: numbers and booleans stay so, a string starting with ' is text without it,
        /// one starting with = a formula, DBNull or null clears the cell.
        /// </summary>
        public object Value
        {
            // Excel reads a string it is given as if typed, but here "123" stays text. DateTime
            // and decimal are not primitive, so they are also written as text, where Excel stores
            // a date and a number.
            set
            {
                ICell cell = Cell;
                string text = value as string;
                if (value == null || value is DBNull)
                    cell.SetCellType(CellType.Blank);
                else if (value is bool)
                    cell.SetCellValue((bool)value);
                else if (value.GetType().IsPrimitive)
                    cell.SetCellValue(Convert.ToDouble(value));
                else if (text != null && text.StartsWith("'"))
                    cell.SetCellValue(text.Substring(1));
                else if (text != null && text.StartsWith("=") && text.Length > 1)
                    cell.SetCellFormula(text.Substring(1));
                else
                    cell.SetCellValue(value.ToString());
            }
        }

        /// <summary>
        /// RangeValueDataType is ignored here; Excel uses it to choose the value's format.
        /// </summary>
        public void set_Value(object RangeValueDataType, object value)
        {
            Value = value;
        }

        /// <summary>The text the cell shows.</summary>
        public string Text { get { return new DataFormatter().FormatCellValue(Cell); } }

        public void Select()
        {
            m_sheet.Selected = Cell;
        }

        public Borders Borders { get { return new Borders(this); } }
        public Interior Interior { get { return new Interior(this); } }
        public Font Font { get { return new Font(this); } }

        public XlVAlign VerticalAlignment
        {
            set { Restyle(style => style.VerticalAlignment = value == XlVAlign.xlVAlignCenter ? NPOI.SS.UserModel.VerticalAlignment.Center : NPOI.SS.UserModel.VerticalAlignment.Bottom); }
        }

        /// <summary>Gives the cell its own copy of its style, changed.</summary>
        internal void Restyle(Action<ICellStyle> change)
        {
            ICell cell = Cell;
            ICellStyle style = Book.CreateCellStyle();
            style.CloneStyleFrom(cell.CellStyle);
            change(style);
            cell.CellStyle = style;
        }

        /// <summary>Gives the cell its own copy of its font, changed (an .xlsx font's colour is not copied: NPOI reads only its index).</summary>
        internal void ReFont(Action<IFont> change)
        {
            IFont old = Cell.CellStyle.GetFont(Book);
            IFont font = Book.CreateFont();
            font.FontName = old.FontName;
            font.FontHeight = old.FontHeight;
            font.IsBold = old.IsBold;
            font.IsItalic = old.IsItalic;
            if (!(old is XSSFFont))
            {
                font.Color = old.Color;
            }
            change(font);
            Restyle(style => style.SetFont(font));
        }

        internal static void SetColor(IWorkbook book, Color color, Action<short> indexed, Action<XSSFColor> rgb)
        {
            HSSFWorkbook hssf = book as HSSFWorkbook;
            if (hssf != null)
                indexed(hssf.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B).Indexed);
            else
                rgb(new XSSFColor(new byte[] { color.R, color.G, color.B }));
        }

        internal IWorkbook Book { get { return m_sheet.Sheet.Workbook; } }
    }

    public class Borders
    {
        private readonly Range m_range;
        internal Borders(Range range) { m_range = range; }

        /// <summary>xlContinuous: thin borders on all four sides.</summary>
        public XlLineStyle LineStyle
        {
            set
            {
                BorderStyle border = value == XlLineStyle.xlContinuous ? BorderStyle.Thin : BorderStyle.None;
                m_range.Restyle(style => style.BorderTop = style.BorderBottom = style.BorderLeft = style.BorderRight = border);
            }
        }
    }

    public class Interior
    {
        private readonly Range m_range;
        internal Interior(Range range) { m_range = range; }

        /// <summary>A solid fill: a System.Drawing.Color, or a Win32 colour number.</summary>
        public object Color
        {
            set
            {
                System.Drawing.Color color = value is System.Drawing.Color ? (System.Drawing.Color)value : ColorTranslator.FromWin32(Convert.ToInt32(value));
                m_range.Restyle(style =>
                {
                    Range.SetColor(m_range.Book, color, index => style.FillForegroundColor = index, rgb => ((XSSFCellStyle)style).SetFillForegroundColor(rgb));
                    style.FillPattern = FillPattern.SolidForeground;
                });
            }
        }
    }

    public class Font
    {
        private readonly Range m_range;
        internal Font(Range range) { m_range = range; }

        public string Name
        {
            set { m_range.ReFont(font => font.FontName = value); }
        }

        /// <summary>A Win32 colour number (ColorTranslator.ToWin32).</summary>
        public object Color
        {
            set
            {
                System.Drawing.Color color = ColorTranslator.FromWin32(Convert.ToInt32(value));
                m_range.ReFont(font => Range.SetColor(m_range.Book, color, index => font.Color = index, rgb => ((XSSFFont)font).SetColor(rgb)));
            }
        }
    }

    public class Pictures
    {
        private readonly Worksheet m_sheet;
        internal Pictures(Worksheet sheet) { m_sheet = sheet; }

        /// <summary>Places the picture at the cell last selected.</summary>
        public object Insert(string Filename, object Converter)
        {
            // Stretches the picture over the one selected cell, whereas Excel inserts it at its
            // own size from the active cell. Converter is ignored.
            ICell cell = m_sheet.Selected;
            IClientAnchor anchor = m_sheet.Sheet.Workbook.GetCreationHelper().CreateClientAnchor();
            anchor.Col1 = cell.ColumnIndex;
            anchor.Row1 = cell.RowIndex;
            anchor.Col2 = cell.ColumnIndex + 1;
            anchor.Row2 = cell.RowIndex + 1;
            return m_sheet.Sheet.CreateDrawingPatriarch().CreatePicture(anchor, m_sheet.AddPicture(Filename));
        }
    }

    /// <summary>The sheet's named shapes (text boxes of an .xlsx).</summary>
    public class Shapes : IEnumerable
    {
        private readonly Worksheet m_sheet;
        internal Shapes(Worksheet sheet) { m_sheet = sheet; }

        /// <summary>
        /// Sees only the simple shapes of an .xlsx drawing, so .xls sheets, pictures and groups
        /// give none. Excel's Shapes holds every shape.
        /// </summary>
        internal IEnumerable<XSSFSimpleShape> All
        {
            get
            {
                XSSFSheet sheet = m_sheet.Sheet as XSSFSheet;
                XSSFDrawing drawing = sheet == null ? null : sheet.GetDrawingPatriarch();
                return drawing == null ? Enumerable.Empty<XSSFSimpleShape>() : drawing.GetShapes().OfType<XSSFSimpleShape>();
            }
        }

        /// <summary>Range[name] is the shape of that name.</summary>
        public ShapeRange Range { get { return new ShapeRange(m_sheet, All); } }

        public IEnumerator GetEnumerator()
        {
            return All.Select(shape => new Shape(shape.GetCTShape().nvSpPr.cNvPr.name)).GetEnumerator();
        }
    }

    public class Shape
    {
        internal Shape(string name) { Name = name; }
        public string Name { get; }
    }

    public class ShapeRange
    {
        private readonly Worksheet m_sheet;
        internal readonly List<XSSFSimpleShape> Items;

        internal ShapeRange(Worksheet sheet, IEnumerable<XSSFSimpleShape> shapes)
        {
            m_sheet = sheet;
            Items = shapes.ToList();
        }

        public ShapeRange this[object Index]
        {
            // A name that matches no shape gives an empty range, on which later calls do nothing;
            // Excel's Range raises an error instead.
            get { return new ShapeRange(m_sheet, Items.Where(shape => string.Equals(shape.GetCTShape().nvSpPr.cNvPr.name, (string)Index, StringComparison.OrdinalIgnoreCase))); }
        }

        public TextFrame2 TextFrame2 { get { return new TextFrame2(this); } }
        public FillFormat Fill { get { return new FillFormat(m_sheet, this); } }
    }

    public class TextFrame2
    {
        internal TextFrame2(ShapeRange shapes) { TextRange = new TextRange2(shapes); }
        public TextRange2 TextRange { get; }
    }

    public class TextRange2
    {
        private readonly ShapeRange m_shapes;
        internal TextRange2(ShapeRange shapes) { m_shapes = shapes; }

        /// <summary>The characters from Start for Length; (-1, -1) is all of them, the only range used here.</summary>
        public TextRange2 this[int Start, int Length] { get { return this; } }

        public string Text
        {
            set { m_shapes.Items.ForEach(shape => shape.SetText(value)); }
        }

        public Font2 Font { get { return new Font2(m_shapes); } }
    }

    public class Font2
    {
        private readonly ShapeRange m_shapes;
        internal Font2(ShapeRange shapes) { m_shapes = shapes; }

        public string Name
        {
            set { m_shapes.Items.SelectMany(shape => shape.TextParagraphs).SelectMany(paragraph => paragraph.TextRuns).ToList().ForEach(run => run.SetFont(value)); }
        }
    }

    public class FillFormat
    {
        private readonly Worksheet m_sheet;
        private readonly ShapeRange m_shapes;

        internal FillFormat(Worksheet sheet, ShapeRange shapes)
        {
            m_sheet = sheet;
            m_shapes = shapes;
        }

        /// <summary>Shows the picture over the shape, in its place.</summary>
        public void UserPicture(string PictureFile)
        {
            // Excel fills the shape itself. Here the shape keeps its own fill beneath, and the
            // image data is added again on each call.
            foreach (XSSFSimpleShape shape in m_shapes.Items)
            {
                shape.GetDrawing().CreatePicture((XSSFClientAnchor)shape.GetAnchor(), m_sheet.AddPicture(PictureFile));
            }
        }
    }
}
