/*
 * Runs ExcelHelper against real files: exporting a graph to a new or template-based workbook,
 * writing matched values into cells, placing signatures, and reading sheets back as a DataTable or
 * a list of objects. Each test builds inputs through TestData, calls one ExcelHelper entry point,
 * then reopens the written file with TestData.Read and compares the texts the cells show. Output
 * files get fresh names in the temp folder. Only the report template is copied into the
 * application's template folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Briteza.Base.Configuration;
using Briteza.Base.Object;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Briteza.Integration.Office.Tests
{
    public class ExcelHelperTests
    {
        /// <summary>
        /// The key sets data to start at row 2, plus the template switch and file name. Each value
        /// describes one column. A has no innername and islink 2 and is expected to get outline
        /// numbers. B and D read entity properties (islink 0). C reads the relation's count (islink
        /// 1) with default 0. D maps values through pairs that use both full-width and ASCII
        /// separators. E has only a default.
        /// </summary>
        private static KeyValuePair<BritezaObject, IList<BritezaObject>> ExportCfg(string useTemplate, string templateName)
        {
            return new KeyValuePair<BritezaObject, IList<BritezaObject>>(
                TestData.Obj("", "beginrow", "2", "usetemplate", useTemplate, "templatename", templateName),
                new List<BritezaObject>
                {
                    TestData.Obj("", "displayname", "序号", "column", "A", "islink", "2"),
                    TestData.Obj("", "displayname", "名称", "column", "B", "innername", "Name", "islink", "0"),
                    TestData.Obj("", "displayname", "数量", "column", "C", "innername", "count", "islink", "1", "default", "0"),
                    TestData.Obj("", "displayname", "类别", "column", "D", "innername", "kind", "islink", "0", "map", "A：甲；B:乙"),
                    TestData.Obj("", "displayname", "备注", "column", "E", "innername", "note", "islink", "0", "default", "-"),
                });
        }

        [Fact]
        public void ExprotGraph2Excel_WritesConfiguredColumnsIntoANewWorkbook()
        {
            string path = TestData.NewPath(".xlsx");
            BritezaGraph graph = TestData.Graph();
            // children[1] of the root is part d, so D6 should show the unmapped value C as it is.
            graph.roots[0].children[1].entity.SetPropVal("kind", "C");

            ExcelHelper.ExprotGraph2Excel(path, graph, ExportCfg("0", ""));

            IWorkbook book = TestData.Read(path);
            Assert.Equal(1, book.NumberOfSheets);
            ISheet sheet = book.GetSheet("Project-P1");
            // Headers go in row 1, one above the first data row, on a single sheet named from the
            // root's type and name.
            Assert.Equal(new[] { "序号", "名称", "数量", "类别", "备注" }, "ABCDE".Select(c => TestData.Text(sheet, c + "1")));
            // The root is exported and c is kept here. P1 is 1, a is 1.1, b and c are 1.1.1 and
            // 1.1.2, d is 1.2, and row 7 stays empty.
            Assert.Equal(new[] { "1", "1.1", "1.1.1", "1.1.2", "1.2", "" }, TestData.Texts(sheet, "A", 2, 7));
            Assert.Equal(new[] { "P1", "a", "b", "c", "d" }, TestData.Texts(sheet, "B", 2, 6));
            // Counts come from each node's relation. Owns and c's Uses carry none, so those rows
            // fall back to the default 0.
            Assert.Equal(new[] { "0", "2", "3", "0", "5" }, TestData.Texts(sheet, "C", 2, 6));
            Assert.Equal(new[] { "甲", "甲", "", "", "C" }, TestData.Texts(sheet, "D", 2, 6));
            Assert.Equal(new[] { "-", "-", "-", "-", "-" }, TestData.Texts(sheet, "E", 2, 6));
            // The number in A2 must be stored as a string cell, not a numeric one.
            Assert.Equal(CellType.String, sheet.GetRow(1).GetCell(0).CellType);
        }

        [Fact]
        public void ExprotGraph2Excel_FromReportTemplate_AndItsErrors()
        {
            // The template is looked up by file name in a report folder under the application's
            // template path. It is saved in the temp folder first and then copied there.
            string dir = SinglePathMgr.GetInstance().GetTemplatePath_App() + "\\report";
            Directory.CreateDirectory(dir);
            XSSFWorkbook template = new XSSFWorkbook();
            // This marker in J10 must reach the output, which shows the template was the starting
            // point.
            template.CreateSheet("Sheet1").CreateRow(9).CreateCell(9).SetCellValue("模板");
            string templateName = Path.GetFileName(TestData.Save(template, ".xlsx"));
            File.Copy(Path.Combine(TestData.Folder, templateName), Path.Combine(dir, templateName));
            string path = TestData.NewPath(".xlsx");
            BritezaGraph graph = TestData.Graph();
            graph.roots[0].entity.SetPropVal("kind", "C");

            ExcelHelper.ExprotGraph2Excel(path, graph, ExportCfg("1", templateName));

            ISheet sheet = TestData.Read(path).GetSheet("Project-P1");
            Assert.Equal("模板", TestData.Text(sheet, "J10"));
            // The template keeps the layout: headers are still in row 1 and data starts in row 2.
            Assert.Equal(new[] { "名称", "P1", "a" }, TestData.Texts(sheet, "B", 1, 3));
            Assert.Equal(new[] { "C", "甲" }, TestData.Texts(sheet, "D", 2, 3));

            // Three failures are checked, each a plain Exception with a known message: a template
            // name that is not in the folder, a configuration with no columns, and a null graph.
            Exception missing = Assert.Throws<Exception>(() => ExcelHelper.ExprotGraph2Excel(path, TestData.Graph(), ExportCfg("1", "none.xlsx")));
            Assert.Contains("模板文件丢失", missing.Message);
            var empty = new KeyValuePair<BritezaObject, IList<BritezaObject>>(TestData.Obj(""), new List<BritezaObject>());
            Assert.Contains("输出配置为空", Assert.Throws<Exception>(() => ExcelHelper.ExprotGraph2Excel(path, TestData.Graph(), empty)).Message);
            Assert.Contains("输出数据为空", Assert.Throws<Exception>(() => ExcelHelper.ExprotGraph2Excel(path, null, ExportCfg("0", ""))).Message);
        }

        [Fact]
        public void Write_PutsMatchedGraphValuesIntoCells()
        {
            string path = TestData.Workbook(".xlsx");
            BritezaGraphNode root = TestData.Graph().roots[0];
            BritezaObject[] cfg =
            {
                TestData.Obj("", "MatchClass", "part", "MatchProp", "name", "WriteLocation", "B3"),
                TestData.Obj("", "MatchClass", "Uses", "MatchProp", "count", "WriteLocation", "c4"),
                TestData.Obj("", "MatchClass", "Project", "MatchProp", "none", "WriteLocation", "D5"),
            };

            // Each file path maps to the nodes to match against; here they are part a and the
            // project root.
            new ExcelHelper().Write(new Dictionary<string, IList<BritezaGraphNode>> { { path, new[] { root.children[0], root } } }, cfg);

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            // A1 keeps the workbook's marker. "part" matches Part regardless of case and puts a's
            // name in B3. The lower-case address c4 still lands in C4, holding the Uses count 2.
            // The project has no property "none", so D5 stays empty.
            Assert.Equal(new[] { "模板", "a", "2", "" }, new[] { "A1", "B3", "C4", "D5" }.Select(a => TestData.Text(sheet, a)));
        }

        [Fact]
        public void Signature_WritesNamesTimesPicturesAndFonts()
        {
            XSSFWorkbook template = new XSSFWorkbook();
            XSSFDrawing drawing = (XSSFDrawing)template.CreateSheet("Sheet1").CreateDrawingPatriarch();
            // The text box is named through its underlying XML so that the signer with
            // NameLocation SignBox can find it.
            drawing.CreateTextbox(new XSSFClientAnchor(0, 0, 0, 0, 5, 5, 7, 7)).GetCTShape().nvSpPr.cNvPr.name = "SignBox";
            string path = TestData.Save(template, ".xlsx");
            // Face and size go before the bar and the colour after it, the form String2FontColor
            // reads.
            const string font = "DejaVu Serif, 12pt|#FF0000";
            List<BritezaObject> signers = new List<BritezaObject>
            {
                TestData.Obj("", "NameLocation", "B2", "TimeLocation", "C2", "SignContent", "张三", "TimeContent", "2026-12-11", "Font", font),
                TestData.Obj("", "NameLocation", "D2", "*SignPicturePathFile", TestData.Picture()),
                TestData.Obj("", "NameLocation", "E2", "SignContent", "李四", "Font", font, "UseTemplateFont", "TRUE"),
                TestData.Obj("", "NameLocation", "SignBox", "SignContent", "王五", "Font", font),
            };

            new ExcelHelper().Signature(new Dictionary<string, IList<BritezaObject>> { { path, signers } });

            XSSFWorkbook book = (XSSFWorkbook)TestData.Read(path);
            XSSFSheet sheet = (XSSFSheet)book.GetSheetAt(0);
            // Reads a cell's font in row 2. a[0] - 'A' turns the column letter into a zero-based
            // index, so B gives 1.
            Func<string, XSSFFont> fontAt = a => (XSSFFont)sheet.GetRow(1).GetCell(a[0] - 'A').CellStyle.GetFont(book);
            // D2 gets a picture instead of text, so its text is empty.
            Assert.Equal(new[] { "张三", "2026-12-11", "", "李四" }, new[] { "B2", "C2", "D2", "E2" }.Select(a => TestData.Text(sheet, a)));
            Assert.Equal("DejaVu Serif", fontAt("B2").FontName);
            Assert.Equal(new byte[] { 255, 0, 0 }, fontAt("B2").GetXSSFColor().RGB);
            Assert.Equal(new byte[] { 255, 0, 0 }, fontAt("C2").GetXSSFColor().RGB);
            // The time in C2 takes the colour but keeps the workbook's first font face.
            Assert.Equal(book.GetFontAt(0).FontName, fontAt("C2").FontName);
            // UseTemplateFont leaves E2 on the default font at index 0.
            Assert.Equal(0, fontAt("E2").Index);

            List<XSSFShape> shapes = sheet.GetDrawingPatriarch().GetShapes();
            XSSFClientAnchor anchor = (XSSFClientAnchor)shapes.OfType<XSSFPicture>().Single().GetAnchor();
            // Anchor indexes are zero-based, so column 3, row 1 is cell D2, the picture signer's
            // NameLocation.
            Assert.Equal(new[] { 3, 1 }, new[] { anchor.Col1, anchor.Row1 });
            XSSFSimpleShape box = shapes.OfType<XSSFSimpleShape>().Single();
            Assert.Equal("王五", box.Text);
            Assert.Equal("DejaVu Serif", box.TextParagraphs[0].TextRuns[0].FontFamily);
        }

        [Fact]
        public void ExcelToDataTable_ReadsTheSheetWithOrWithoutColumnNames()
        {
            XSSFWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            IRow header = sheet.CreateRow(0);
            // Select is used only for its side effect of creating cells; ToList forces it to run.
            new[] { "名称", "日期", "数量", "公式" }.Select((name, i) => { header.CreateCell(i).SetCellValue(name); return 0; }).ToList();
            IRow row = sheet.CreateRow(1);
            row.CreateCell(0).SetCellValue("a");
            row.CreateCell(1).SetCellValue(new DateTime(2026, 12, 11));
            row.GetCell(1).CellStyle = book.CreateCellStyle();
            row.GetCell(1).CellStyle.DataFormat = book.CreateDataFormat().GetFormat("yyyy-mm-dd");
            row.CreateCell(2).SetCellValue(2.5);
            row.CreateCell(3).SetCellFormula("\"a\"&\"x\"");
            ISheet shifted = book.CreateSheet("偏移");
            header = shifted.CreateRow(0);
            // The second sheet starts one column to the right. Header names sit in B and D, and C,
            // E and F are changed below to a blank, a formula and a blank.
            new[] { "名称", "", "数量", "", "" }.Select((name, i) => { header.CreateCell(i + 1).SetCellValue(name); return 0; }).ToList();
            header.GetCell(2).SetCellType(CellType.Blank);
            header.GetCell(4).SetCellFormula("1+1");
            header.GetCell(5).SetCellType(CellType.Blank);
            shifted.CreateRow(1).Height = 600;
            row = shifted.CreateRow(2);
            new[] { "a", "x", "", "e", "f" }.Select((val, i) => { row.CreateCell(i + 1).SetCellValue(val); return 0; }).ToList();
            row.GetCell(3).SetCellFormula("2*1.25");
            string path = TestData.Save(book, ".xlsx");

            // An empty sheet name reads the first sheet, and true takes row 1 as the column names.
            DataTable named = ExcelHelper.ExcelToDataTable(path, "", true);
            // A sheet name that does not exist also reads the first sheet. false turns the header
            // row into data, giving 2 rows.
            DataTable plain = ExcelHelper.ExcelToDataTable(path, "none", false);

            Assert.Equal(new[] { "名称", "日期", "数量", "公式" }, named.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Each value comes back as a string: the date through DateTime.ToString, the number as
            // 2.5, and the formula as its result, ax.
            Assert.Equal(new object[] { "a", new DateTime(2026, 12, 11).ToString(), "2.5", "ax" }, named.Rows.Cast<DataRow>().Single().ItemArray);
            Assert.Equal(2, plain.Rows.Count);
            Assert.Equal(new object[] { "名称", "a" }, plain.Rows.Cast<DataRow>().Select(r => r[0]));

            DataRow[] moved = ExcelHelper.ExcelToDataTable(path, "偏移", true).Rows.Cast<DataRow>().ToArray();
            // The row with no cells still yields a DataRow, with every value DBNull.
            Assert.All(moved[0].ItemArray, value => Assert.Equal(DBNull.Value, value));
            // Column A has no header cell yet still gets a column, which holds DBNull. The 2*1.25
            // formula reads as 2.5.
            Assert.Equal(new object[] { DBNull.Value, "a", "x", "2.5", "e", "f" }, moved[1].ItemArray);
            // Columns are named from the header cells; the 1+1 formula header is named by its
            // result, 2.
            Assert.Equal(new[] { "a", "2.5", "e" }, new[] { "名称", "数量", "2" }.Select(name => moved[1][name]));
        }

        [Fact]
        public void ExcelToListObject_KeysEachRowsValuesByColumnNumber()
        {
            HSSFWorkbook book = new HSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("a");
            sheet.GetRow(0).CreateCell(2).SetCellValue(3);
            sheet.CreateRow(1).CreateCell(0).SetCellValue(" b ");
            sheet.GetRow(1).CreateCell(1).SetCellValue("x");
            string path = TestData.Save(book, ".xls");

            // Rows become BritezaObjects keyed by the 1-based column number as text; the second
            // argument is null here.
            IList<BritezaObject> rows = ExcelHelper.ExcelToListObject(path, null);

            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "a", "3" }, new[] { rows[0].GetPropVal("1"), rows[0].GetPropVal("3") });
            // Column 2 is empty in the first row, so no key 2 is defined.
            Assert.False(rows[0].IsPropDefine("2"));
            // The spaces around " b " are trimmed.
            Assert.Equal(new[] { "b", "x" }, new[] { rows[1].GetPropVal("1"), rows[1].GetPropVal("2") });
        }
    }
}
