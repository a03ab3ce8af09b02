/*
 * Runs the same report scenarios through ExcelReportHelper.GraphExportExcel, plus its older
 * overload without a snapshot. Here the no_display part c is dropped, so the data rows are a, b
 * and d.
 */
using System.Linq;
using Briteza.Base.Global;
using Briteza.Base.Object;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Briteza.Integration.Office.Tests
{
    public class ExcelReportHelperTests
    {
        [Fact]
        public void GraphExportExcel_WithSnapshot_WritesTitlesColumnNamesAndRows()
        {
            string path = TestData.Workbook(".xlsx");

            ExcelReportHelper.GraphExportExcel(TestData.Graph(), TestData.Snapshot(), path, TestData.ReportCfg(), TestData.Titles(), TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            Assert.Equal(new[] { "P1", "Li", "王五", "王五" }, new[] { "A1", "B1", "C1", "D1" }.Select(a => TestData.Text(sheet, a)));
            Assert.Equal(new[] { "序号", "名称", "数量", "上级", "用量", "类别", "编号", "合格", "日期" }, "ABCDEFGHI".Select(c => TestData.Text(sheet, c + "2")));
            // c is skipped, so only three rows are numbered and A6 is empty.
            Assert.Equal(new[] { "1", "2", "3", "" }, TestData.Texts(sheet, "A", 3, 6));
            Assert.Equal(new[] { "a", "b", "d" }, TestData.Texts(sheet, "B", 3, 5));
            Assert.Equal(new[] { "2", "3", "5" }, TestData.Texts(sheet, "C", 3, 5));
            // b's parent is a; a and d sit under the Project, which is not a Part.
            Assert.Equal(new[] { "", "a", "" }, TestData.Texts(sheet, "D", 3, 5));
            // The formats match the NPOI helper, but H3 shows TRUE, the way DataFormatter shows a
            // boolean cell.
            Assert.Equal(new[] { "1.50", "甲", "007", "TRUE", "无" }, "EFGHI".Select(c => TestData.Text(sheet, c + "3")));
            Assert.Equal(new[] { "无", "2026-01-02", "无" }, TestData.Texts(sheet, "I", 3, 5));

            ICellStyle coloured = sheet.GetRow(3).GetCell(1).CellStyle;
            Assert.Equal(FillPattern.SolidForeground, coloured.FillPattern);
            Assert.Equal(new byte[] { 255, 0, 0 }, ((XSSFColor)coloured.FillForegroundColorColor).RGB);
            Assert.Equal(FillPattern.NoFill, sheet.GetRow(2).GetCell(1).CellStyle.FillPattern);
            // D3, a data cell, is expected to carry a thin bottom border, which the workbook from
            // TestData.Workbook does not have.
            Assert.Equal(BorderStyle.Thin, sheet.GetRow(2).GetCell(3).CellStyle.BorderBottom);
        }

        /// <summary>
        /// With c skipped, outline numbering makes b 1.1 and d 2. Depth numbering and its prefix
        /// match the NPOI helper.
        /// </summary>
        [Theory]
        [InlineData("1", "", new[] { "1", "1.1", "2" })]
        [InlineData("2", "", new[] { "0", "1", "0" })]
        [InlineData("2", "-", new[] { "0", "-1", "0" })]
        public void GraphExportExcel_NumbersRowsByCounterType(string counterType, string prefix, string[] index)
        {
            string path = TestData.Workbook(".xlsx");
            BritezaObject cfg = TestData.ReportCfg("counterType", counterType, "LevelIndexPrefix", prefix);
            BritezaGraph graph = TestData.Graph();

            ExcelReportHelper.GraphExportExcel(graph, null, path, cfg, null, TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            Assert.Equal(index, TestData.Texts(sheet, "A", 3, 5));
            Assert.Equal(new[] { "a", "b", "d", "" }, TestData.Texts(sheet, "B", 3, 6));
            // The export leaves the graph's children as they were.
            Assert.Equal(new[] { "a", "d" }, graph.roots[0].children.Select(node => node.entity.GetPropVal("name")));
        }

        [Fact]
        public void GraphExportExcel_PageRowsGoOnInCopiesOfTheSheet()
        {
            string path = TestData.Workbook(".xls");

            ExcelReportHelper.GraphExportExcel(TestData.Graph(), null, path, TestData.ReportCfg("pageRows", "2"), TestData.Titles(), TestData.Columns());

            IWorkbook book = TestData.Read(path);
            // The second page is a copy of Sheet1 named "Sheet1 (2)".
            Assert.Equal(new[] { "Sheet1", "Sheet1 (2)" }, new[] { book.GetSheetName(0), book.GetSheetName(1) });
            Assert.Equal(new[] { "a", "b" }, TestData.Texts(book.GetSheetAt(0), "B", 3, 4));
            // Only d is left for page two, numbered 3, so A4 stays empty.
            Assert.Equal(new[] { "3", "" }, TestData.Texts(book.GetSheetAt(1), "A", 3, 4));
            // Page two repeats the title P1 in A1.
            Assert.Equal(new[] { "P1", "d" }, new[] { "A1", "B3" }.Select(a => TestData.Text(book.GetSheetAt(1), a)));
        }

        [Fact]
        public void GraphExportExcel_NoRowsOrNoConfig_IsAnErrorUnlessTurnedOff()
        {
            string path = TestData.Workbook(".xlsx");
            BritezaGraph empty = new BritezaGraph();
            empty.roots.Add(TestData.Node(TestData.Obj("Project"), null));

            // A root with no children gives no rows, and a null configuration is rejected; both
            // throw ITMException.
            Assert.Throws<ITMException>(() => ExcelReportHelper.GraphExportExcel(empty, null, path, TestData.ReportCfg(), null, TestData.Columns()));
            Assert.Throws<ITMException>(() => ExcelReportHelper.GraphExportExcel(TestData.Graph(), null, path, null, null, TestData.Columns()));
            ExcelReportHelper.GraphExportExcel(empty, null, path, TestData.ReportCfg(), null, TestData.Columns(), 1, false);
            ExcelReportHelper.GraphExportExcel(TestData.Graph(), null, path, null, null, TestData.Columns(), 1, false);
            // The older overload also throws for a root with no children.
            Assert.Throws<ITMException>(() => ExcelReportHelper.GraphExportExcel(empty, path, TestData.ReportCfg(), null, TestData.Columns()));
        }

        [Fact]
        public void GraphExportExcel_OlderOverload_WritesTreeNumberedRows()
        {
            string path = TestData.Workbook(".xlsx");

            // This uses the same graph and titles without a snapshot. counterType 1 gives outline
            // numbers with c skipped.
            ExcelReportHelper.GraphExportExcel(TestData.Graph(), path, TestData.ReportCfg("counterType", "1"), TestData.Titles(), TestData.Columns());

            ISheet sheet = TestData.Read(path).GetSheetAt(0);
            Assert.Equal(new[] { "P1", "Li" }, new[] { "A1", "B1" }.Select(a => TestData.Text(sheet, a)));
            Assert.Equal(new[] { "1", "1.1", "2" }, TestData.Texts(sheet, "A", 3, 5));
            Assert.Equal(new[] { "a", "b", "d" }, TestData.Texts(sheet, "B", 3, 5));
        }
    }
}
