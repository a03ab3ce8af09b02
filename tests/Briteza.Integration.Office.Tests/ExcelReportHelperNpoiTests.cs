/*
 * Runs ExcelReportHelper_NPOI.GraphExportExcel on the TestData graph and configurations, for both
 * .xls and .xlsx. It reads the cells back to check titles, headers, numbering, value formats, fill
 * colours, paging and the empty-input errors. The last test checks that both helpers read column
 * letters alike. Unlike ExcelReportHelper's tests, the no_display part c appears here as a row.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Briteza.Base.Global;
using Briteza.Base.Object;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Briteza.Integration.Office.Tests
{
    public class ExcelReportHelperNpoiTests
    {
        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void GraphExportExcel_WritesTitlesColumnNamesAndRows(string ext)
        {
            string path = TestData.Workbook(ext);

            ExcelReportHelper_NPOI.GraphExportExcel(TestData.Graph(), TestData.Snapshot(), path, TestData.ReportCfg(), TestData.Titles(), TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            // A1 is the root's name and B1 the Owns relation's owner. C1 and D1 are the snapshot's
            // user, with or without a className.
            Assert.Equal(new[] { "P1", "Li", "王五", "王五" }, new[] { "A1", "B1", "C1", "D1" }.Select(a => TestData.Text(sheet, a)));
            Assert.Equal(new[] { "序号", "名称", "数量", "上级", "用量", "类别", "编号", "合格", "日期" }, "ABCDEFGHI".Select(c => TestData.Text(sheet, c + "2")));
            // With the default counter the root is left out, and the parts a, b, c and d are
            // numbered 1 to 4 in depth-first order.
            Assert.Equal(new[] { "1", "2", "3", "4" }, TestData.Texts(sheet, "A", 3, 6));
            Assert.Equal(new[] { "a", "b", "c", "d" }, TestData.Texts(sheet, "B", 3, 6));
            Assert.Equal(new[] { "2", "3", "", "5" }, TestData.Texts(sheet, "C", 3, 6));
            // Parent names appear only when the parent is a Part: b and c sit under a, while a and
            // d sit under the Project.
            Assert.Equal(new[] { "", "a", "a", "" }, TestData.Texts(sheet, "D", 3, 6));
            // Row 3 is part a. 1.5 is formatted by 0.00, and kind A maps through the lower-case a
            // pair. 7 is padded by 000, 1 shows as True, and the date value "bad" falls back to
            // the default.
            Assert.Equal(new[] { "1.50", "甲", "007", "True", "无" }, "EFGHI".Select(c => TestData.Text(sheet, c + "3")));
            // Only b carries a valid date.
            Assert.Equal(new[] { "无", "2026-01-02", "无", "无" }, TestData.Texts(sheet, "I", 3, 6));

            // Row index 3 is part b, whose *color 16711680 is 0xFF0000.
            ICellStyle coloured = sheet.GetRow(3).GetCell(1).CellStyle;
            Assert.Equal(FillPattern.SolidForeground, coloured.FillPattern);
            Assert.Equal(FillPattern.NoFill, sheet.GetRow(2).GetCell(1).CellStyle.FillPattern);
            // XSSF exposes the RGB bytes. HSSF gives a palette colour whose triplet holds shorts,
            // so they are converted to bytes.
            byte[] rgb = ext == ".xlsx" ? ((XSSFColor)coloured.FillForegroundColorColor).RGB
                : ((NPOI.HSSF.Util.HSSFColor)coloured.FillForegroundColorColor).GetTriplet().Select(b => (byte)b).ToArray();
            Assert.Equal(new byte[] { 255, 0, 0 }, rgb);
        }

        [Theory]
        [InlineData("1", "", "", new[] { "1", "1.1", "1.2", "2" }, new[] { "a", "b", "c", "d" })]
        [InlineData("2", "", "", new[] { "0", "1", "1", "0" }, new[] { "a", "b", "c", "d" })]
        [InlineData("2", "-", "", new[] { "0", "-1", "-1", "0" }, new[] { "a", "b", "c", "d" })]
        [InlineData("0", "", "1", new[] { "1", "2", "3", "4", "5" }, new[] { "P1", "a", "b", "c", "d" })]
        public void GraphExportExcel_NumbersRowsByCounterType(string counterType, string prefix, string exportRoot, string[] index, string[] names)
        {
            string path = TestData.Workbook(".xlsx");
            // counterType 1 numbers rows by outline. counterType 2 numbers them by depth, with
            // LevelIndexPrefix before nonzero depths. IsExportRoot 1 adds P1 as the first row.
            BritezaObject cfg = TestData.ReportCfg("counterType", counterType, "LevelIndexPrefix", prefix, "IsExportRoot", exportRoot);
            BritezaGraph graph = TestData.Graph();

            ExcelReportHelper_NPOI.GraphExportExcel(graph, null, path, cfg, null, TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            Assert.Equal(index, TestData.Texts(sheet, "A", 3, 2 + index.Length));
            Assert.Equal(names, TestData.Texts(sheet, "B", 3, 2 + names.Length));
            // The row after the last expected one must be empty.
            Assert.Equal("", TestData.Text(sheet, "B" + (3 + names.Length)));
            // The export must leave the graph's own children in place.
            Assert.Equal(new[] { "a", "d" }, graph.roots[0].children.Select(node => node.entity.GetPropVal("name")));
        }

        [Fact]
        public void GraphExportExcel_ManyRowsOfANearColour_KeepTheTemplateStyle()
        {
            HSSFWorkbook template = new HSSFWorkbook();
            ICellStyle bordered = template.CreateCellStyle();
            bordered.BorderBottom = BorderStyle.Thin;
            template.CreateSheet("Sheet1").CreateRow(2).CreateCell(1).CellStyle = bordered;
            string path = TestData.Save(template, ".xls");
            BritezaGraph graph = new BritezaGraph();
            // Adds 500 parts with *color 16646401, which is 0xFE0101, just off pure red.
            graph.roots.Add(TestData.Node(TestData.Obj("Project"), null,
                Enumerable.Range(0, 500).Select(i => TestData.Node(TestData.Obj("Part", "name", "p" + i, "*color", "16646401"), null)).ToArray()));

            ExcelReportHelper_NPOI.GraphExportExcel(graph, null, path, TestData.ReportCfg(), null, TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            // Data runs from B3 to B502, one row per part.
            Assert.Equal(new[] { "p0", "p499" }, new[] { "B3", "B502" }.Select(a => TestData.Text(sheet, a)));
            ICellStyle style = sheet.GetRow(2).GetCell(1).CellStyle;
            Assert.Equal(BorderStyle.Thin, style.BorderBottom);
            // B3 keeps the template's thin bottom border, and its fill comes out as red.
            Assert.Equal(new byte[] { 255, 0, 0 }, ((HSSFColor)style.FillForegroundColorColor).GetTriplet().Select(b => (byte)b));
        }

        [Fact]
        public async Task GraphExportExcel_FormulaColumnNamesItsOwnRowWithoutStopping()
        {
            string path = TestData.Workbook(".xlsx");
            // The test expects {0}*2_C to become a formula on column C of the same row, such as
            // C3*2.
            BritezaObject[] columns = { TestData.Obj("", "colName", "H", "DisplayName", "两倍", "propName", "name", "dataType", "公式", "ExtraFlag", "{0}*2_C") };

            // The export runs on a worker task, so a blocked export fails the test after 60
            // seconds instead of hanging it.
            Task export = Task.Run(() => ExcelReportHelper_NPOI.GraphExportExcel(TestData.Graph(), null, path, TestData.ReportCfg(), null, columns));

            Assert.True(await Task.WhenAny(export, Task.Delay(TimeSpan.FromSeconds(60))) == export, "the export stopped at a message box");
            await export;
            // DataFormatter without an evaluator shows formula cells as their formula text.
            Assert.Equal(new[] { "C3*2", "C4*2", "C5*2", "C6*2" }, TestData.Texts(TestData.Read(path).GetSheetAt(0), "H", 3, 6));
        }

        [Fact]
        public void GraphExportExcel_PageRowsGoOnInCopiesOfTheSheet()
        {
            string path = TestData.Workbook(".xls");

            // pageRows 2 splits the four parts over two sheets.
            ExcelReportHelper_NPOI.GraphExportExcel(TestData.Graph(), null, path, TestData.ReportCfg("pageRows", "2"), TestData.Titles(), TestData.Columns());

            IWorkbook book = TestData.Read(path);
            Assert.Equal(2, book.NumberOfSheets);
            Assert.Equal(new[] { "1", "2" }, TestData.Texts(book.GetSheetAt(0), "A", 3, 4));
            // B5 stays empty on the first page.
            Assert.Equal(new[] { "a", "b", "" }, TestData.Texts(book.GetSheetAt(0), "B", 3, 5));
            Assert.Equal(new[] { "3", "4" }, TestData.Texts(book.GetSheetAt(1), "A", 3, 4));
            Assert.Equal(new[] { "c", "d" }, TestData.Texts(book.GetSheetAt(1), "B", 3, 4));
            // The titles are repeated on the second sheet.
            Assert.Equal("P1", TestData.Text(book.GetSheetAt(1), "A1"));
        }

        [Fact]
        public void GraphExportExcel_NoRowsOrNoConfig_IsAnErrorUnlessTurnedOff()
        {
            string path = TestData.Workbook(".xlsx");
            // These bytes are kept so the test can later show the file was not written.
            byte[] before = File.ReadAllBytes(path);
            BritezaGraph empty = new BritezaGraph();
            empty.roots.Add(TestData.Node(TestData.Obj("Project"), null));

            Assert.Throws<ITMException>(() => ExcelReportHelper_NPOI.GraphExportExcel(empty, null, path, TestData.ReportCfg(), null, TestData.Columns()));
            Assert.Throws<ITMException>(() => ExcelReportHelper_NPOI.GraphExportExcel(TestData.Graph(), null, path, null, null, TestData.Columns()));
            // The extra arguments 1 and false turn the errors off, so both calls return without
            // throwing.
            ExcelReportHelper_NPOI.GraphExportExcel(empty, null, path, TestData.ReportCfg(), null, TestData.Columns(), 1, false);
            ExcelReportHelper_NPOI.GraphExportExcel(TestData.Graph(), null, path, null, null, TestData.Columns(), 1, false);
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        /// <summary>
        /// Letters are read in base 26, case-insensitively, with digits ignored, so ab12 is 1*26+2
        /// = 28. A name made only of digits is read as that number.
        /// </summary>
        [Theory]
        [InlineData("A", 1)]
        [InlineData("Z", 26)]
        [InlineData("AA", 27)]
        [InlineData("ab12", 28)]
        [InlineData("7", 7)]
        public void Letter2Number_ReadsColumnLetters(string name, int number)
        {
            Assert.Equal(number, ExcelReportHelper_NPOI.Letter2Number(name));
            Assert.Equal(number, ExcelHelper.Letter2Number(name));
        }
    }
}
