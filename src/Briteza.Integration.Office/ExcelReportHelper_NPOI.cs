/*
 * Fills an Excel template (xls or xlsx, loaded through NPOI) with data from a graph of nodes and
 * writes the result back over the same file. GraphExportExcel reads the report settings and hands
 * off to _GraphExportExcel, which loads the workbook and writes three things in order: title
 * cells, an optional header row, then data rows. For data rows, _InputData flattens the node tree
 * into rows using one of three numbering modes and spreads rows across copies of the sheet when a
 * page size is set. _InputRow and _InputCell then write each configured column, converting values
 * with _GetValFormatByDataType. GetCellStyle passes a colored, cached style back to _InputCell
 * through two static fields, so _InputData must reset the cache before any cell is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;

using NPOI.HSSF.Util;
using NPOI.SS.Util;
using NPOI.HSSF.UserModel;

using Briteza.Base.Global;
using Briteza.Base.Object;
using Briteza.Base.DataHandler;
using Briteza.Base.FormsEx;

namespace Briteza.Integration.Office
{
    /// <summary>
    /// Stateless apart from the two static style fields, which every export in the process shares
    /// and which _InputData and GetCellStyle rewrite during each run.
    /// </summary>
    public class ExcelReportHelper_NPOI
    {
        /// <summary>
        /// Property name under which the tree and level numbering modes store each row's serial
        /// text on the node's entity. _InputCell reads it back for the "序号" column. The value stays
        /// on the entity after the export finishes.
        /// </summary>
        private const string m_IndexKey = "*indexKey";
        /// <summary>
        /// Style most recently chosen or created by GetCellStyle; _InputCell calls GetCellStyle and
        /// then assigns this field to the cell, so the two steps must stay back to back.
        /// </summary>
        private static NPOI.SS.UserModel.ICellStyle m_cellStyle = null;
        /// <summary>
        /// Replaced with an empty dictionary at the start of every _InputData call, so cached
        /// styles never carry over into another workbook.
        /// </summary>
        private static Dictionary<string, NPOI.SS.UserModel.ICellStyle> m_dicCellStyle = null;   // 本次输出已建的样式：模板样式号_颜色 -> 样式

        /// <summary>
        /// Excel输出  
        /// </summary>
        /// <param name="_jgraph"></param>
        /// <param name="_strTargetFilePath"></param>
        /// <param name="_jobjReportCfg"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        public static void GraphExportExcel(BritezaGraph _jgraph, BritezaObject _jobjSnapshot, string _strTargetFilePath, BritezaObject _jobjReportCfg, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg, int _sheetNo = 1, bool bException = true)
        {

            // Export runs only when the first root has at least one child; otherwise the method
            // throws, or returns without doing anything when bException is false.
            if (_jgraph != null && _jgraph.roots.Count > 0 && _jgraph.roots[0].children.Count > 0)
            {
                // A missing report config is handled the same way: throw when bException is set,
                // otherwise return with the file untouched.
                if (_jobjReportCfg == null)
                {
                    if (bException)
                        throw new ITMException(emErrorCodeLevel.Alert_Msg, "报表配置不正确，请检查配置文件“ReportCfg.xml”");
                    return;
                }

                // 数据开始行
                int nBeginRow = 0;
                // beginrow is the 1-based Excel row of the first data row. A missing or unparsable
                // value becomes 0 and is raised to 2, which keeps one row above the data free for
                // the header row.
                int.TryParse(_jobjReportCfg.GetPropVal("beginrow"), out nBeginRow);
                nBeginRow = nBeginRow < 2 ? 2 : nBeginRow;
                // 序号列生成方式
                int nCounterType = _jobjReportCfg.GetIntPropVal("counterType");
                // 生成方式为按级序号才需要，层级索引号的前缀
                string strLevelIndexPrefix = _jobjReportCfg.GetPropVal("LevelIndexPrefix");
                // 模板行数
                int nPageRows = 0;
                // A missing, unparsable or zero pageRows turns paging off, and every data row goes
                // onto the single chosen sheet.
                int.TryParse(_jobjReportCfg.GetPropVal("pageRows"), out nPageRows);
                // 是否输出列名
                string strIsExportColumn = _jobjReportCfg.GetPropVal("IsExportColumn");
                // An absent or empty IsExportColumn means the header row is written; it is skipped
                // only when a value is given that ConvertToBool reads as false.
                bool bIsExportColumn = string.IsNullOrEmpty(strIsExportColumn) || CommonFunction.ConvertToBool(strIsExportColumn);
                // 是否输出根节点
                bool bIsExportRoot = CommonFunction.ConvertToBool(_jobjReportCfg.GetPropVal("IsExportRoot"));

                // Converts the row to the 0-based index NPOI uses. Example: beginrow 5 becomes 4
                // (Excel row 5) for the first data row, and _InputColumn puts the header at index
                // 3 (Excel row 4).
                nBeginRow--;

                _GraphExportExcel(_jgraph, _jobjSnapshot, _strTargetFilePath, nBeginRow, nPageRows, nCounterType, bIsExportColumn, bIsExportRoot, _lstJobjTitleCfg, _lstJobjColumnCfg, strLevelIndexPrefix, _sheetNo);
            }
            else
            {
                if (bException)
                    throw new ITMException(emErrorCodeLevel.Alert_Msg, "至少有一条记录，才可以输出！请检查是否选择了数据，或数据不满足过滤条件！");
            }
        }

        /// <param name="_jgraph"></param>
        /// <param name="_strFilePath"></param>
        /// <param name="_nBeginRow">开始行</param>
        /// <param name="_nPageRow">模板行数</param>
        /// <param name="_nCounterType">序号生成方式</param>
        /// <param name="_bIsExportColumn"></param>
        /// <param name="_bIsExportRoot"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_strLevelIndexPrefix">层级索引号的前缀</param>
        private static void _GraphExportExcel(BritezaGraph _jgraph, BritezaObject _jobjSnapshot, string _strFilePath, int _nBeginRow, int _nPageRow, int _nCounterType,
            bool _bIsExportColumn, bool _bIsExportRoot, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg, string _strLevelIndexPrefix, int _sheetNo)
        {
            // The first root supplies the values for the title cells; the data rows are built from
            // its descendants in _InputData.
            BritezaGraphNode jnodeRoot = _jgraph.roots[0];

            #region 导出

            // The progress maximum is set later in _InputData, once the number of nodes is known.
            WaitHelper waitHelper = new WaitHelper();
            waitHelper.ResetMsg("请稍候，正在输出到Excel...");
            waitHelper.SetMin(0);
            waitHelper.SetPos(0);

            try
            {
                // The target path also acts as the template: it is opened read-only and parsed
                // into memory, then replaced by the filled workbook. OpenOrCreate creates an empty
                // file when the path does not exist.
                using (FileStream file = new FileStream(_strFilePath, FileMode.OpenOrCreate, FileAccess.Read))
                {
                    // WorkbookFactory picks the HSSF or XSSF implementation from the file content,
                    // and GetCellStyle later branches on which one it got.
                    NPOI.SS.UserModel.IWorkbook workbook = NPOI.SS.UserModel.WorkbookFactory.Create(file);
                    try
                    {
                        // The title and header cells are written to the template sheet before
                        // _InputData copies that sheet for extra pages, so every copy carries them
                        // as well.
                        _InputTitle(workbook, jnodeRoot, _jobjSnapshot, _lstJobjTitleCfg, _sheetNo);

                        if (_bIsExportColumn)
                        {
                            _InputColumn(workbook, _nBeginRow, _lstJobjColumnCfg, _sheetNo);
                        }

                        _InputData(workbook, _jgraph, _nBeginRow, _nPageRow, _nCounterType, _bIsExportRoot, _lstJobjColumnCfg, waitHelper, _strLevelIndexPrefix, _sheetNo);

                        // The old file is deleted before writing because FileMode.OpenOrCreate
                        // does not truncate; without the delete, a shorter output would leave
                        // leftover template bytes at the end of the file.
                        File.Delete(_strFilePath);
                        using (FileStream wf = new FileStream(_strFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            workbook.Write(wf);
                        };
                    }
                    finally
                    {
                        // Releases the read stream and the in-memory workbook whether the writing
                        // succeeded or failed.
                        file.Close();
                        workbook.Close();
                        workbook = null;
                    }
                }
            }
            catch
            {
                // The progress display is closed on the error path before the exception is
                // rethrown with its original stack.
                waitHelper.Finish();
                throw;
            }
            finally
            {
                // Also closes the progress display on the success path.
                waitHelper.Finish();
            }

            #endregion
        }

        /// <summary>
        /// 输出标题行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_jnodeTitle"></param>
        /// <param name="_jobjSnapshot"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        private static void _InputTitle(NPOI.SS.UserModel.IWorkbook _workbook, BritezaGraphNode _jnodeTitle, BritezaObject _jobjSnapshot, IList<BritezaObject> _lstJobjTitleCfg, int _sheetNo)
        {
            // With no title configuration, the template's title area is left exactly as it is.
            if (_lstJobjTitleCfg == null || _lstJobjTitleCfg.Count <= 0) return;

            // _sheetNo is 1-based: a value of 1 selects the first sheet in the workbook.
            var sheetWrite = _workbook.GetSheetAt(_sheetNo - 1);
            foreach (var jobjTitle in _lstJobjTitleCfg)
            {
                // colName holds a whole cell address such as "B3": its letters give the column and
                // its digits give the row. Entries with a blank address are skipped.
                string strColName = jobjTitle.GetPropVal("colName").Trim();
                if (string.IsNullOrWhiteSpace(strColName)) continue;

                object objTitle = "";
                string strTitleClassName = jobjTitle.GetPropVal("className").Trim();
                string strTitlePropName = jobjTitle.GetPropVal("propName").Trim();
                string strDataType = jobjTitle.GetPropVal("dataType").Trim();
                string strExtraFlag = jobjTitle.GetPropVal("ExtraFlag").Trim();
                string strDefaultValue = jobjTitle.GetPropVal("DefaultValue").Trim();    //值为空时的默认值

                string strIsFromSnapshot = jobjTitle.GetPropVal("IsFromSnapshot").Trim(); //是否来自导出快照
                // Values come from the graph's root node by default, or from the snapshot object
                // when IsFromSnapshot equals "true" (case is ignored).
                if (!string.Equals(strIsFromSnapshot, "true", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(strTitleClassName))
                    {
                        // With a className, the relation is tried first by its lType and then the
                        // entity by its type. A className that matches neither leaves this title
                        // cell unwritten.
                        if (_jnodeTitle.relation != null && strTitleClassName.Equals(_jnodeTitle.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                        {
                            objTitle = _jnodeTitle.relation.GetPropVal(strTitlePropName);
                        }
                        else if (strTitleClassName.Equals(_jnodeTitle.entity.type, StringComparison.CurrentCultureIgnoreCase))
                        {
                            objTitle = _jnodeTitle.entity.GetPropVal(strTitlePropName);
                        }
                        else
                            continue;
                    }
                    else
                    {
                        // Without a className, a property the entity defines wins over one the
                        // relation defines; if neither defines it, the title is skipped.
                        if (_jnodeTitle.entity.IsPropDefine(strTitlePropName))
                        {   // 查找entity
                            objTitle = _jnodeTitle.entity.GetPropVal(strTitlePropName);
                        }
                        else if (_jnodeTitle.relation != null && _jnodeTitle.relation.IsPropDefine(strTitlePropName))
                        {   // 查找relation
                            objTitle = _jnodeTitle.relation.GetPropVal(strTitlePropName);
                        }
                        else
                            continue;
                    }

                    // No row index is passed here, so formula-type titles build their cell
                    // references with row 1.
                    objTitle = _GetValFormatByDataType(objTitle, strDataType, strExtraFlag, strDefaultValue);
                }
                else
                {
                    // 快照数据
                    if (_jobjSnapshot != null)
                    {
                        // When the snapshot is null, objTitle stays "". For date, string and
                        // numeric types, the formatting below then turns that into the configured
                        // default value.
                        if (!string.IsNullOrEmpty(strTitleClassName))
                        {
                            if (strTitleClassName.Equals(_jobjSnapshot.type, StringComparison.CurrentCultureIgnoreCase))
                            {
                                objTitle = _jobjSnapshot.GetPropVal(strTitlePropName);
                            }
                            else
                                continue;
                        }
                        else
                        {
                            if (_jobjSnapshot.IsPropDefine(strTitlePropName))
                            {
                                objTitle = _jobjSnapshot.GetPropVal(strTitlePropName);
                            }
                            else
                                continue;
                        }
                    }

                    objTitle = _GetValFormatByDataType(objTitle, strDataType, strExtraFlag, strDefaultValue);
                }

                // Example: "B3" gives iCol = 2 - 1 = 1, and the digits "3" give iRow = 2, which is
                // cell B3 in 0-based indexes.
                int iCol = Letter2Number(strColName) - 1;
                int iRow = 0;
                int.TryParse(Regex.Replace(strColName, "[^0-9]+", ""), out iRow);
                iRow--;

                // Rows and cells are created on demand, so title positions the template left blank
                // still receive their values.
                if (sheetWrite.GetRow(iRow) == null) sheetWrite.CreateRow(iRow);
                if (sheetWrite.GetRow(iRow).GetCell(iCol) == null) sheetWrite.GetRow(iRow).CreateCell(iCol);

                // The "_公式" suffix is added by _GetValFormatByDataType for formula types; it is
                // stripped here and the rest is stored as a formula rather than as text.
                if (System.Convert.ToString(objTitle).EndsWith("_公式"))
                {
                    string formula = System.Convert.ToString(objTitle).Replace("_公式", "");
                    sheetWrite.GetRow(iRow).GetCell(iCol).SetCellType(NPOI.SS.UserModel.CellType.Formula);
                    sheetWrite.GetRow(iRow).GetCell(iCol).SetCellFormula(formula);
                }
                else
                    sheetWrite.GetRow(iRow).GetCell(iCol).SetCellValue(System.Convert.ToString(objTitle));

            }
            // Flags the sheet so Excel recalculates formulas when the file is opened, which covers
            // the formulas just written.
            sheetWrite.ForceFormulaRecalculation = true;
        }

        /// <summary>
        /// 输出字段名称
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        private static void _InputColumn(NPOI.SS.UserModel.IWorkbook _workbook, int _nBeginRow, IList<BritezaObject> _lstJobjColumnCfg, int _sheetNo)
        {
            if (_lstJobjColumnCfg == null || _lstJobjColumnCfg.Count <= 0) return;
            var sheetWrite = _workbook.GetSheetAt(_sheetNo - 1);

            // The header goes in the row directly above the first data row, using the same column
            // letters the data cells use.
            int nBegin = _nBeginRow - 1;
            foreach (var jobjItemCfg in _lstJobjColumnCfg)
            {
                string strColName = jobjItemCfg.GetPropVal("colName").Trim();
                string strDisplayName = jobjItemCfg.GetPropVal("DisplayName").Trim();

                // Column configs without a colName or DisplayName get no header cell, but
                // _InputCell still uses them for data.
                if (string.IsNullOrEmpty(strColName) || string.IsNullOrEmpty(strDisplayName))
                    continue;

                int iCol = Letter2Number(strColName) - 1;

                if (sheetWrite.GetRow(nBegin) == null) sheetWrite.CreateRow(nBegin);
                if (sheetWrite.GetRow(nBegin).GetCell(iCol) == null) sheetWrite.GetRow(nBegin).CreateCell(iCol);

                sheetWrite.GetRow(nBegin).GetCell(iCol).SetCellValue(strDisplayName);
            }
        }

        /// <summary>
        /// 输出数据行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_britezaGraph"></param>
        /// <param name="_nBeginRow">数据输出起始行</param>
        /// <param name="_nPageRows">模板行数（当数据超过后生成新表）</param>
        /// <param name="_nCounterType"></param>
        /// <param name="_bIsExportRoot"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_waitHelper"></param>
        /// <param name="_strLevelIndexPrefix"></param>
        private static void _InputData(NPOI.SS.UserModel.IWorkbook _workbook, BritezaGraph _britezaGraph, int _nBeginRow, int _nPageRows, int _nCounterType,
            bool _bIsExportRoot, IList<BritezaObject> _lstJobjColumnCfg, WaitHelper _waitHelper, string _strLevelIndexPrefix, int _sheetNo)
        {
            var sheetWrite = _workbook.GetSheetAt(_sheetNo - 1);
            // A fresh style cache for this workbook; GetCellStyle fills it as cells are written.
            m_dicCellStyle = new Dictionary<string, NPOI.SS.UserModel.ICellStyle>();

            BritezaGraphNode britezaGraphRoot = null;

            // Without root export, the rows are the root's descendants. With root export, a new
            // node is built from the root and the real root is added as its child, so the root
            // itself becomes the first row and its subtree follows.
            if (!_bIsExportRoot)
            {   // 输出子节点
                britezaGraphRoot = _britezaGraph.roots[0];     // 第一个节点（根节点）
            }
            else
            {   // 输出根节点和子节点
                britezaGraphRoot = new BritezaGraphNode(_britezaGraph.roots[0]);
        
                britezaGraphRoot.children.Add(_britezaGraph.roots[0]);  
            }

            // This node count sets both the progress maximum and how many extra sheets are
            // created.
            var lstJnode = britezaGraphRoot.GetAllChildNodes();
            _waitHelper.SetMax(lstJnode.Count);

            IList<NPOI.SS.UserModel.ISheet> lstSheet = new List<NPOI.SS.UserModel.ISheet>();
            if (_nPageRows > 0)
            {
                if (lstJnode.Count > _nPageRows)
                {
                    // Example: 25 nodes with pageRows 10 gives 2.5, rounded up to 3 pages; the
                    // first page stays on the template sheet, so 2 copies are made.
                    double count = (double)lstJnode.Count / _nPageRows;

                    var extendedCount = (int)Math.Ceiling(count) - 1;

                    for(int i = 0; i < extendedCount; i++){
                        // The copies are made before any data row is written, so each holds the
                        // template plus the title and header cells, but no data. They are named
                        // after the template sheet with " (2)", " (3)" and so on.
                        var sheetCopy = sheetWrite.CopySheet(string.Format("{0} ({1})", sheetWrite.SheetName, i + 2));
                        lstSheet.Add(sheetCopy);
                    }
                }
            }
            // Counter types other than 0, 1 and 2 write no data rows at all, though the title and
            // header are still saved.
            switch (_nCounterType)
            {
                case 0:
                    _InputDataCounterAsAddition(sheetWrite, _nBeginRow, _nPageRows, lstJnode, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType);
                    break;
                case 1:
                    _InputDataCounterAsTree(sheetWrite, _nBeginRow, _nPageRows, britezaGraphRoot, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType);
                    break;
                case 2:
                    _InputDataCounterAsLevel(sheetWrite, _nBeginRow, _nPageRows, britezaGraphRoot, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType, _strLevelIndexPrefix);
                    break;
            }
            // Sets the recalculation flag only on the template sheet that the first page was
            // written to.
            sheetWrite.ForceFormulaRecalculation = true;

        }

        /// <summary>
        //使用直接罗列节点数据进行输出
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet">输出到下一个Sheet表</param>
        /// <param name="_waitHelper"></param>
        /// <param name="_nCounterType"></param>
        private static void _InputDataCounterAsAddition(NPOI.SS.UserModel.ISheet _sheetWrite, int _nBeginRow, int _nPageRows,
            IList<BritezaGraphNode> _lstJnode, IList<BritezaObject> _lstJobjColumnCfg, ref IList<NPOI.SS.UserModel.ISheet> _lstSheet, WaitHelper _waitHelper, int _nCounterType)
        {
            // Starting at -1 makes the first increment land on page row 0.
            int iCurRow = -1;       // 当前数据行
            int nPageIndex = 0;
            int lstSheetIndex = 0;
            for (int i = 0; i < _lstJnode.Count; i++)
            {
                // Once the row just written was the last row of a page, the next node moves to row
                // 0 of the next copied sheet. Example with pageRows 10: nodes 0–9 fill rows 0–9 of
                // the template, and node 10 goes to row 0 of the first copy with nPageIndex 1.
                if (_nPageRows > 0 && iCurRow >= (_nPageRows - 1))
                {
                    _sheetWrite = _lstSheet[lstSheetIndex++];
                    iCurRow = 0;
                    ++nPageIndex;
                }
                else
                {
                    ++iCurRow;
                }

                // The number of rows on earlier pages, used by _InputCell to continue serial
                // numbers. Example: node 10 gets 0 + 1 + 10 = 11.
                int nPageStartIndex = nPageIndex * _nPageRows;
                _InputRow(_sheetWrite, _nBeginRow, iCurRow, nPageStartIndex, _lstJnode[i], _lstJobjColumnCfg, _nCounterType);

                _waitHelper.StepIt();
            }
        }

        /// <summary>
        /// 输出行
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow">数据输出起始行</param>
        /// <param name="_iCurRow">当前要输出的行</param>
        /// <param name="_nPageStartIndex">当前页开始行</param>
        /// <param name="_britezaGraphNode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_nCounterType"></param>
        private static void _InputRow(NPOI.SS.UserModel.ISheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, BritezaGraphNode _britezaGraphNode,
            IList<BritezaObject> _lstJobjColumnCfg, int _nCounterType)
        {
            // Writes one cell per column config, in config order, all on the same sheet row.
            foreach (var itemCfg in _lstJobjColumnCfg)
            {
                _InputCell(_sheetWrite, _nBeginRow, _iCurRow, _nPageStartIndex, _britezaGraphNode, itemCfg, _nCounterType);
            }
        }

        /// <summary>
        /// 输出单元格
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_jnodeVal"></param>
        /// <param name="_itemCfg"></param>
        /// <param name="_nCounterType"></param>
        private static void _InputCell(NPOI.SS.UserModel.ISheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, BritezaGraphNode _jnodeVal, BritezaObject _itemCfg, int _nCounterType)
        {
            string strColName = _itemCfg.GetPropVal("colName").Trim(); // 列名
            string strPropName = _itemCfg.GetPropVal("propName").Trim(); // 特性值名
            string strDisplayName = _itemCfg.GetPropVal("DisplayName").Trim();
            string strDataType = _itemCfg.GetPropVal("dataType").Trim();    // 数据类型
            string strExtraFlag = _itemCfg.GetPropVal("ExtraFlag").Trim();  //其他标识，包括字典标识、日期格式化标识等
            string strDefaultValue = _itemCfg.GetPropVal("DefaultValue").Trim();    //值为空时的默认值
            string strClassName = _itemCfg.GetPropVal("className").Trim();   // 特性值对应的对象类型
            // isParent makes this column read its value from the node's parent object link instead
            // of the node itself.
            string strIsParent = _itemCfg.GetPropVal("isParent").Trim();   // 需要取父节点数据
            bool bIsParent = CommonFunction.ConvertToBool(strIsParent);

            // 根据列名计算列的位置
            int iCol = Letter2Number(strColName) - 1;
            // _iCurRow counts from the top of the current page. Example: with _nBeginRow 4, page
            // row 0 is written at sheet index 4.
            int iRow = _iCurRow + _nBeginRow;
            if (_sheetWrite.GetRow(iRow) == null) _sheetWrite.CreateRow(iRow);
            if (_sheetWrite.GetRow(iRow).GetCell(iCol) == null) _sheetWrite.GetRow(iRow).CreateCell(iCol);

            var cell = _sheetWrite.GetRow(iRow).GetCell(iCol);

            #region 设置值

            // Must run before m_cellStyle is used below. It picks or creates a style based on the
            // cell's current template style plus the node's "*color", and every branch ends by
            // applying that style to the cell.
            GetCellStyle(_jnodeVal, _sheetWrite.Workbook, cell.CellStyle);

            // A column whose DisplayName is "序号" is the serial column; its propName is ignored.
            if (strDisplayName.Equals("序号", StringComparison.CurrentCultureIgnoreCase))
            {
                switch (_nCounterType)
                {
                    case 0://表格直接罗列           
                        // Flat mode numbers rows by position: page row plus one, plus the rows on
                        // earlier pages.
                        cell.SetCellValue(_iCurRow + 1 + _nPageStartIndex);
                        break;
                    case 1://按树形序号索引
                    case 2://按层级索引
                        // Tree and level modes write the text that _InputDataCounterAsTree or
                        // _InputDataCounterAsLevel stored on the entity.
                        cell.SetCellValue(_jnodeVal.entity.GetPropVal(m_IndexKey));
                        break;
                }
                cell.CellStyle = m_cellStyle;
            }
            else
            {
                BritezaGraphNode jnode = null;
                if (bIsParent)
                {   // 判断父节点是否是对象
                    // When GetParentObjLink returns null, the node's own data is used instead.
                    jnode = _jnodeVal.GetParentObjLink() ?? _jnodeVal;
                }
                else
                    jnode = _jnodeVal;

                object objVal = null;
                // A relation whose lType matches the className takes priority, and the value is
                // read from the relation's properties.
                if (jnode.relation != null && strClassName.Equals(jnode.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                {
                    objVal = jnode.relation.GetPropVal(strPropName);
                }
                else
                {
                    // For parent lookups, a className that does not match the parent entity's type
                    // leaves the cell's value unchanged but still applies the style.
                    if (bIsParent && !strClassName.Equals(jnode.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        cell.CellStyle = m_cellStyle;       
                        return;
                    }

                    // A property the entity does not define becomes null, and formatting then
                    // replaces it with the default value.
                    if (jnode.entity.IsPropDefine(strPropName))
                        objVal = jnode.entity.GetPropVal(strPropName);
                    else
                        objVal = null;
                }

                // iRow + 1 is this cell's 1-based Excel row, so formula templates refer to the
                // same row. Example: sheet index 4 becomes row "5".
                objVal = _GetValFormatByDataType(objVal, strDataType, strExtraFlag, strDefaultValue, iRow + 1);

                if (System.Convert.ToString(objVal).EndsWith("_公式"))
                {
                    string formula = System.Convert.ToString(objVal).Replace("_公式", "");
                    cell.SetCellType(NPOI.SS.UserModel.CellType.Formula);
                    cell.SetCellFormula(formula);
                }
                else
                    cell.SetCellValue(System.Convert.ToString(objVal));
                cell.CellStyle = m_cellStyle;
            }

            #endregion
        }

        /// <summary>
        /// 按树状结构输出序号
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_jnodeRoot"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        /// <param name="_nCounterType"></param>
        private static void _InputDataCounterAsTree(NPOI.SS.UserModel.ISheet _sheetWrite, int _nBeginRow, int _nPageRows, BritezaGraphNode _jnodeRoot,
            IList<BritezaObject> _lstJobjColumnCfg, ref IList<NPOI.SS.UserModel.ISheet> _lstSheet, WaitHelper _waitHelper, int _nCounterType)
        {
            // Counts rows within the current page; the first increment below makes it 0.
            int iCurRow = -1;       // 当前数据行
            int nPageIndex = 0;
            IList<BritezaGraphNode> lstJnode = new List<BritezaGraphNode>();

            // A root with no children writes no rows, and the progress display is not advanced.
            if (_jnodeRoot.children.Count == 0)
                return;

            #region 按树状结构计算节点索引

            // 一级
            for (int i = 0; i < _jnodeRoot.children.Count; i++)
            {
                // Top-level serials "1", "2", … are written directly onto the graph's entities.
                _jnodeRoot.children[i].entity.SetPropVal(m_IndexKey, (i + 1).ToString());
                lstJnode.Add(_jnodeRoot.children[i]);
            }

            // 二级
            for (int i = 0; i < lstJnode.Count;i++ )
            {
                if (lstJnode[i].children != null)
                {
                    int nIndex = 0;
                    lstJnode[i].children.ForEach(o =>
                    {
                        ++nIndex;
                        // A child's serial is its parent's serial, a dot, and its 1-based position
                        // among its siblings.
                        o.entity.SetPropVal(m_IndexKey, _GetTreeIndex(lstJnode[i].entity.GetPropVal(m_IndexKey), nIndex));
                        // Inserting at i + nIndex keeps siblings in their original order directly
                        // below their parent.
                        lstJnode.Insert(i + nIndex, o);
                    });
                }
            }
            #endregion

            #region 输出明细

            int lstSheetIndex = 0;

            // Paging works as in flat mode, but the number of copied sheets was sized from the
            // GetAllChildNodes count in _InputData.
            for (int i = 0; i < lstJnode.Count; i++)
            {
                if (_nPageRows > 0 && iCurRow >= (_nPageRows - 1))
                {
                    _sheetWrite = _lstSheet[lstSheetIndex++];
                    iCurRow = 0;
                    ++nPageIndex;
                }
                else
                {
                    ++iCurRow;
                }

                int nPageStartIndex = nPageIndex * _nPageRows;
                _InputRow(_sheetWrite, _nBeginRow, iCurRow, nPageStartIndex, lstJnode[i], _lstJobjColumnCfg, _nCounterType);

                _waitHelper.StepIt();
            }

            #endregion
        }

        /// <summary>
        /// 计算树状索引
        /// </summary>
        /// <param name="_strIndex"></param>
        /// <param name="_nIndex"></param>
        /// <returns></returns>
        private static string _GetTreeIndex(string _strIndex, int _nIndex)
        {
            // An empty parent serial yields just the position; otherwise "3" with position 2 gives
            // "3.2".
            if (string.IsNullOrEmpty(_strIndex))
            {
                return _nIndex.ToString();
            }
            return string.Format("{0}.{1}", _strIndex, _nIndex);
        }

        /// <summary>
        //按层级索引
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_jnodeRoot"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        /// <param name="_nCounterType"></param>
        /// <param name="_strLevelIndexPrefix"></param>
        private static void _InputDataCounterAsLevel(NPOI.SS.UserModel.ISheet _sheetWrite, int _nBeginRow, int _nPageRows, BritezaGraphNode _jnodeRoot,
            IList<BritezaObject> _lstJobjColumnCfg, ref IList<NPOI.SS.UserModel.ISheet> _lstSheet, WaitHelper _waitHelper, int _nCounterType, string _strLevelIndexPrefix)
        {
            // Page-relative row counter; starting at -1 makes the first row 0.
            int iCurRow = -1;       // 当前数据行
            int nPageIndex = 0;
            if (_jnodeRoot.children.Count == 0)
                return;
            // Only the child list is copied; the child entities are the same objects, so the
            // m_IndexKey values written below remain on them.
            _jnodeRoot = new BritezaGraphNode(_jnodeRoot) { children = new List<BritezaGraphNode>(_jnodeRoot.children) };   // 在临时节点上展开，不改动原图

            #region 按层级结构计算节点索引

            // 一级
            for (int i = 0; i < _jnodeRoot.children.Count; i++)
            {
                // The loop reads Count on each pass, so descendants inserted by earlier passes are
                // visited and expanded too. Each node's key holds its depth, which is read back to
                // number its children.
                if (!string.IsNullOrEmpty(_strLevelIndexPrefix))
                {
                    // With a prefix set, the prefix is removed from the stored key and the rest is
                    // parsed as a depth. A missing or non-numeric key gives 0 and is rewritten as
                    // "0" (the prefix repeated zero times). Example with prefix "-": top node "0",
                    // child "-1", grandchild "--2".
                    string strLevelIndex = _jnodeRoot.children[i].entity.GetPropVal(m_IndexKey).Replace(_strLevelIndexPrefix, "");
                    int nLevelIndex = 0;
                    int.TryParse(strLevelIndex, out nLevelIndex);

                    if (nLevelIndex == 0)
                    {
                        _jnodeRoot.children[i].entity.SetPropVal(m_IndexKey, string.Format("{0}{1}", string.Concat(Enumerable.Repeat(_strLevelIndexPrefix, nLevelIndex)), 0));
                        nLevelIndex = 0;
                    };

                    BritezaGraphNode jnode = _jnodeRoot.children[i];

                    // Each child goes right after its parent, at its sibling position found by
                    // IndexOf, so the output order is depth-first.
                    foreach (var lnode in jnode.children)
                    {
                        lnode.entity.SetPropVal(m_IndexKey, string.Format("{0}{1}", string.Concat(Enumerable.Repeat(_strLevelIndexPrefix, nLevelIndex + 1)), nLevelIndex + 1));
                        // For the last node in the list, children are appended instead of
                        // inserted, which puts them in the same position.
                        if (i < (_jnodeRoot.children.Count - 1))
                        {
                            _jnodeRoot.children.Insert(i + 1 + jnode.children.IndexOf(lnode), lnode);
                        }
                        else
                        {
                            _jnodeRoot.children.Add(lnode);
                        }
                    }
                }
                else
                {
                    // Without a prefix, the key stores the depth as a plain integer: 0 for
                    // top-level nodes, 1 for their children, 2 for grandchildren. A value already
                    // present on a top-level entity is kept and sets its starting depth.
                    int nIndex = _jnodeRoot.children[i].entity.GetIntPropVal(m_IndexKey);
                    if (nIndex == 0)
                    {
                        _jnodeRoot.children[i].entity.SetIntPropVal(m_IndexKey, 0);
                        nIndex = 0;
                    };

                    BritezaGraphNode jnode = _jnodeRoot.children[i];

                    foreach (var lnode in jnode.children)
                    {
                        lnode.entity.SetIntPropVal(m_IndexKey, nIndex + 1);
                        if (i < (_jnodeRoot.children.Count - 1))
                        {
                            _jnodeRoot.children.Insert(i + 1 + jnode.children.IndexOf(lnode), lnode);
                        }
                        else
                        {
                            _jnodeRoot.children.Add(lnode);
                        }
                    }
                }
            }

            #endregion

            #region 输出明细

            // Rows are written in the expanded order; the copied root's list now holds every
            // descendant.
            IList<BritezaGraphNode> lstJnode = _jnodeRoot.children;

            int lstSheetIndex = 0;

            for (int i = 0; i < lstJnode.Count; i++)
            {
                if (_nPageRows > 0 && iCurRow >= (_nPageRows - 1))
                {

                    _sheetWrite = _lstSheet[lstSheetIndex++];
                    iCurRow = 0;
                    ++nPageIndex;
                }
                else
                {
                    ++iCurRow;
                }

                int nPageStartIndex = nPageIndex * _nPageRows;
                _InputRow(_sheetWrite, _nBeginRow, iCurRow, nPageStartIndex, lstJnode[i], _lstJobjColumnCfg, _nCounterType);

                _waitHelper.StepIt();
            }

            #endregion
        }

        /// <summary>
        /// 根据数据类型获取输出内容
        /// </summary>
        /// <param name="_objVal"></param>
        /// <param name="_strdataType"></param>
        /// <param name="_strExtraFlag"></param>
        /// <param name="_strDefaultValue"></param>
        /// <returns></returns>
        private static object _GetValFormatByDataType(object _objVal, string _strdataType, string _strExtraFlag, string _strDefaultValue, int _iRowIndex = 1)
        {
            // A null value returns the default directly, even for formula types, so no formula is
            // built in that case.
            if (_objVal == null)
            {
                return _strDefaultValue;
            }
            else
            {
                // Date values are only checked for parseability. A parsable value is returned
                // unchanged, not reformatted; an unparsable one becomes the default.
                if (string.Equals(_strdataType, "System.DateTime", StringComparison.CurrentCultureIgnoreCase))
                {
                    DateTime dtVal;
                    if (!DateTime.TryParse(_objVal.ToString(), out dtVal))
                    {
                        _objVal = DBNull.Value;
                    }
                    if (_objVal == DBNull.Value)
                    {
                        _objVal = _strDefaultValue; //默认值
                    }
                }
                else if (string.Equals(_strdataType, "System.String", StringComparison.CurrentCultureIgnoreCase))
                {   // 数据字典
                    // ExtraFlag works as a lookup table written "code:text;code:text", and
                    // full-width separators are accepted. Example: "1:是；0:否" turns "1" into "是".
                    // Unmatched values are kept, entries without exactly two parts are ignored,
                    // and for duplicate codes the first one wins.
                    if (_strExtraFlag.Length > 0)
                    {
                        string strVal = _objVal.ToString();
                        _strExtraFlag = _strExtraFlag.Replace('；', ';').Replace('：', ':'); // 清洗信息
                        string[] arrDicResVal = _strExtraFlag.Split(new char[] { ';' });

                        Dictionary<string, string> dicDicRes = new Dictionary<string, string>();    // 数据字典 键为原始值  值为资源文件中对应的值                    
                        if (arrDicResVal.Length > 0)
                        {
                            foreach (string resVal in arrDicResVal)
                            {
                                string[] arrRes = resVal.Split(new char[] { ':' });
                                if (arrRes.Length == 2)
                                {
                                    if (!dicDicRes.ContainsKey(arrRes[0].ToLower()))
                                    {   // 数据源中的值忽略大小写
                                        dicDicRes.Add(arrRes[0].ToLower(), arrRes[1]);
                                    }
                                    
                                }
                            }
                        }

                        if (dicDicRes.ContainsKey(strVal.ToLower()))
                        {
                            _objVal = dicDicRes[strVal.ToLower()];
                        }

                        // After the lookup, an empty result is replaced by the default, but only
                        // when a default is configured.
                        if (string.IsNullOrEmpty(_objVal as string) && !string.IsNullOrEmpty(_strDefaultValue))
                        {   // 值为空的话，返回默认值
                            _objVal = _strDefaultValue;
                        }
                    }
                }
                else if (string.Equals(_strdataType, "System.Double", StringComparison.CurrentCultureIgnoreCase))
                {
                    // 数值类型
                    string strVal = _objVal.ToString();
                    // A blank numeric value goes straight to the default.
                    if (string.IsNullOrWhiteSpace(strVal))
                    {
                        return _strDefaultValue;
                    }

                    double doubleVal = 0;
                    // Parsable values are rewritten through double.ToString, which normalizes
                    // their text form.
                    if (double.TryParse(strVal, out doubleVal))
                    {
                        _objVal = doubleVal.ToString();
                    }

                    if (_strExtraFlag.Length > 0)
                    {   // 有格式字符串
                        // Example: "3.14159" with ExtraFlag "0.00" gives "3.14".
                        _objVal = doubleVal.ToString(_strExtraFlag);
                    }
                }
                else if (string.Equals(_strdataType, "System.Int64", StringComparison.CurrentCultureIgnoreCase))
                {
                    // 数值类型
                    string strVal = _objVal.ToString();
                    if (string.IsNullOrWhiteSpace(strVal))
                    {
                        return _strDefaultValue;
                    }

                    // Without a format string the value passes through unchanged. With one, it is
                    // parsed as a 32-bit int, so values outside that range keep their original
                    // text. Example: "42" with "000" gives "042".
                    if (_strExtraFlag.Length > 0)
                    {   // 有格式字符串
                        int intVal;
                        if (int.TryParse(strVal, out intVal))
                        {
                            _objVal = intVal.ToString(_strExtraFlag);
                        }
                    }
                }
                else if (string.Equals(_strdataType, "System.Boolean", StringComparison.CurrentCultureIgnoreCase))
                {
                    // 布尔类型
                    string strVal = _objVal.ToString();
 
                    // Returns a bool, which the callers write as "True" or "False".
                    bool blVal = CommonFunction.ConvertToBool(strVal);

                    _objVal = blVal;
                }
                else if (_strdataType.Contains("公式"))
                {
                    // Formula types ignore the node's value. ExtraFlag is written
                    // "format_col_col…": each column letter gets the row number appended and is
                    // placed into the format. Example: "{0}*{1}_B_C" at row 5 gives "B5*C5_公式".
                    var arr = _strExtraFlag.Split('_');

                    if (arr.Length < 1)
                    {
                        return _strDefaultValue;
                    }
                    else if (arr.Length == 1)
                    {
                        // With a single part, the formula is used as written, without any row
                        // substitution.
                        _objVal = arr[0];
                    }
                    else
                    {
                        string formattedVal = arr[0];
                        object[] objargs = arr.Skip(1).Select(o => o + _iRowIndex).ToArray();
                        _objVal = string.Format(formattedVal,objargs);
                    }
                    // The suffix tells _InputTitle and _InputCell to store the text as a formula.
                    _objVal = _objVal + "_公式";
                }

                // Any result that ends up blank falls back to the default value.
                if (string.IsNullOrWhiteSpace(_objVal.ToString()))
                    return _strDefaultValue;
                return _objVal;
            }
        }

        /// <summary>
        /// 列名转数字 ：A--1
        /// </summary>
        /// <param name="_strName"></param>
        /// <returns></returns>
        public static int Letter2Number(string _strName)
        {
            // Digits are removed first so a full address works: "B3" becomes "B".
            string strTemp = Regex.Replace(_strName, "[0-9]", "", RegexOptions.IgnoreCase);

            int num = 0;

            // An all-digit input is read as a column number directly: "3" gives 3.
            if (strTemp.Length == 0)
            {
                int.TryParse(_strName, out num);
            }
            else
            {
                strTemp = strTemp.ToUpper();
                for (int i = 0; i < strTemp.Length; i++)
                {
                    if (strTemp[i] >= 'A' && strTemp[i] <= 'Z')
                    {
                        // Letters are read as base 26 with A = 1: "AB" gives 1 × 26 + 2 = 28.
                        // Characters outside A–Z add nothing to the result.
                        num += (strTemp[i] - 'A' + 1) * (int)Math.Pow(26, (strTemp.Length - 1 - i));
                    }
                }
            }

            return num;
        }

        /// <summary>
        /// 获取当前单元格样式，并且绑定（在单元格原有样式上加颜色，同样的样式只建一次）
        /// </summary>
        /// <param name="_jnodeVal"></param>
        /// <param name="_workbook"></param>
        /// <param name="_cellStyle">单元格原有样式</param>
        static void GetCellStyle(BritezaGraphNode _jnodeVal, NPOI.SS.UserModel.IWorkbook _workbook, NPOI.SS.UserModel.ICellStyle _cellStyle)
        {
            // The "*color" property holds an ARGB integer; 0 means the cell gets an uncolored copy
            // of its template style.
            int nColor = _jnodeVal.entity.GetIntPropVal("*color");  // 颜色
            // Cells with the same template style and the same color share one created style, so
            // the workbook gains one style per combination rather than one per cell.
            string strKey = _cellStyle.Index + "_" + nColor;
            // On a cache hit, TryGetValue stores the cached style straight into m_cellStyle.
            if (m_dicCellStyle.TryGetValue(strKey, out m_cellStyle)) return;

            m_cellStyle = _workbook.CreateCellStyle();
            // Cloning keeps the template's borders, fonts and number formats; only the fill is
            // changed below.
            m_cellStyle.CloneStyleFrom(_cellStyle);
            m_dicCellStyle.Add(strKey, m_cellStyle);

            if (nColor != 0)
            {
                // FromArgb(int) takes alpha from the high byte and red, green and blue from the
                // lower three bytes.
                System.Drawing.Color rowColor = System.Drawing.Color.FromArgb(nColor);
                // XSSF styles take the exact color; HSSF styles can only use the workbook palette,
                // so the nearest palette entry is used instead.
                if (m_cellStyle is NPOI.XSSF.UserModel.XSSFCellStyle)
                {
                    (m_cellStyle as NPOI.XSSF.UserModel.XSSFCellStyle).SetFillForegroundColor(new NPOI.XSSF.UserModel.XSSFColor(rowColor));
                }
                else if (m_cellStyle is NPOI.HSSF.UserModel.HSSFCellStyle)
                {
                    (m_cellStyle as NPOI.HSSF.UserModel.HSSFCellStyle).FillForegroundColor = (_workbook as NPOI.HSSF.UserModel.HSSFWorkbook).GetCustomPalette().FindSimilarColor(rowColor.R, rowColor.G, rowColor.B).Indexed; 
                }

                // A solid pattern is needed for the foreground color to show as the cell
                // background.
                m_cellStyle.FillPattern = NPOI.SS.UserModel.FillPattern.SolidForeground;
            }
        }


    }
}
