/*
 * Fills an existing Excel workbook through COM interop from an object graph: configured title
 * cells, a column header row, then one row per graph node, with paging onto copied sheets. Two
 * public entry points check the report configuration and pass it to a private driver, which opens
 * the workbook, writes title, header and data in that order, saves, and quits Excel. Each entry
 * point has its own set of private helpers, told apart by their parameter lists. The snapshot
 * entry point adds a chosen sheet, values from a snapshot object, export of the root node, rows
 * hidden by Ctype no_display, default values and a level numbering mode; the other always writes
 * sheet 1 and supports running and tree numbering. Tree and level numbering store each node's
 * index on its entity under m_IndexKey, which the cell writer reads back for the 序号 column, and
 * every value passes through a formatter driven by the column's dataType and ExtraFlag.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using Briteza.Base.Global;
using Briteza.Base.Object;
using Briteza.Base.DataHandler;
using System.Data;
using System.Windows.Forms;
using Briteza.Base.FormsEx;

namespace Briteza.Integration.Office
{
    /// <summary>
    /// All members are static and the class keeps no state of its own; the only data passed between
    /// calls outside the parameters is the index each numbering pass writes onto the graph's
    /// entities.
    /// </summary>
    public class ExcelReportHelper
    {
        /// <summary>
        /// Entity property name under which tree and level numbering store each row's index text;
        /// _InputCell reads it back for 序号 columns in counter modes 1 and 2, and since it is
        /// written onto the graph's own entities it stays there after the export and is read again
        /// by level numbering.
        /// </summary>
        private const string m_IndexKey = "*indexKey";

        #region  对象列表输出到Excel报表(新增快照)

        #region public

        /// <summary>
        /// 对象列表输出到Excel报表(新增快照)
        /// </summary>
        /// <param name="_jgraph"></param>
        /// <param name="_jobjSnapshot"></param>
        /// <param name="_strTargetFilePath"></param>
        /// <param name="_jobjReportCfg"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_sheetNo"></param>
        /// <param name="bException"></param>
        public static void GraphExportExcel(BritezaGraph _jgraph, BritezaObject _jobjSnapshot, string _strTargetFilePath, BritezaObject _jobjReportCfg, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg, int _sheetNo = 1, bool bException = true)
        {
            //有数据才输出，没数据就进行异常处理
            if (!(_jgraph != null && _jgraph.roots.Count > 0 && _jgraph.roots[0].children.Count > 0))
            {
                // With bException false, an empty graph or missing config returns silently and
                // leaves the workbook untouched; the data check passes only when the first root
                // has at least one child.
                if(bException)
                    throw new ITMException(emErrorCodeLevel.INFO, "至少有一条记录，才可以输出！请检查是否选择了数据，或数据不满足过滤条件！");
                return;
            }

            // A missing report config cannot supply begin row, paging or counter mode, so nothing
            // is written.
            if (_jobjReportCfg == null)
            {
                if (bException)
                    throw new ITMException(emErrorCodeLevel.INFO, "报表配置不正确，请检查配置文件“ReportCfg.xml”");
                return;
            }
            // Row numbers are 1-based Excel rows; a missing or unparsable beginrow leaves 0 here.
            int nStartRow = 0;
            int.TryParse(_jobjReportCfg.GetPropVal("beginrow"), out nStartRow);
            // Values below 2 become 2 because the column header is written at beginrow - 1, which
            // must be at least row 1.
            nStartRow = (nStartRow < 2)? 2: nStartRow;

            // Selects numbering for 序号 columns: 0 running number, 1 dotted tree index, 2 level
            // index; any other value writes no data rows at all.
            int iCounterType = _jobjReportCfg.GetIntPropVal("counterType");
            // Optional text used only by level mode (2) to mark depth by repetition; empty means
            // depth is stored as a plain integer.
            string strLevelIndexPrefix = _jobjReportCfg.GetPropVal("LevelIndexPrefix");

            // A pageRows of 0 or less, or an unparsable value, keeps every row on one sheet; a
            // positive value caps rows per sheet and causes extra sheet copies.
            int nPageRows = 0;
            int.TryParse(_jobjReportCfg.GetPropVal("pageRows"), out nPageRows);
            string strIsExportColumn = _jobjReportCfg.GetPropVal("IsExportColumn");
            // An absent IsExportColumn counts as true, so the header row is written unless the
            // config turns it off explicitly.
            bool bIsExportColumn = string.IsNullOrEmpty(strIsExportColumn)
                                || CommonFunction.ConvertToBool(strIsExportColumn);//统计工具不需要导出标题行

            // When true, the root node itself is written as a top-level data row instead of only
            // its descendants.
            bool bIsExportRoot = CommonFunction.ConvertToBool(_jobjReportCfg.GetPropVal("IsExportRoot"));//是否需要导出根节点

            _GraphExportExcel(_jgraph, _jobjSnapshot, _strTargetFilePath, nStartRow, nPageRows, iCounterType, 
                        bIsExportColumn, bIsExportRoot, _lstJobjTitleCfg, _lstJobjColumnCfg, strLevelIndexPrefix, _sheetNo);
        }

        #endregion

        #region private

        /// <summary>
        /// 只处理一颗对象树（一根）
        /// </summary>
        /// <param name="_jgraph"></param>
        /// <param name="_jobjSnapshot"></param>
        /// <param name="_strFilePath"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRow"></param>
        /// <param name="_nCounterType"></param>
        /// <param name="_bIsExportColumn"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_sheetNo"></param>
        private static void _GraphExportExcel(BritezaGraph _jgraph, BritezaObject _jobjSnapshot, string _strFilePath, int _nBeginRow, int _nPageRow, int _nCounterType, 
                                            bool _bIsExportColumn, bool _bIsExportRoot, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg, string _strLevelIndexPrefix, int _sheetNo)
        {
            // Title values are always read from the first root; any further roots are ignored by
            // this path.
            BritezaGraphNode jnodeRoot = _jgraph.roots[0];
            // Progress dialog; _InputData sets its maximum to the node count and the row writers
            // step it once per written row.
            WaitHelper waithelper = new WaitHelper();
            waithelper.ResetMsg("请稍候，正在输出到Excel...");
            waithelper.SetMin(0);
            waithelper.SetPos(0);
            try
            {
                // Each export starts its own Excel instance, which is quit in the inner finally
                // block below.
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                if (excel == null)
                {
                    throw new Exception("启动Excel失败！");
                }
                try
                {
                    // The workbook at the given path is both template and output: it is opened,
                    // filled and saved back in place.
                    Workbook workbook = excel.Workbooks.Open(_strFilePath);
                    try
                    {
                        // Order matters: title and header are written before _InputData copies the
                        // sheet for paging, so every copy already carries them.
                        _InputTitle(workbook, jnodeRoot, _jobjSnapshot, _lstJobjTitleCfg, _sheetNo);
                        if (_bIsExportColumn)
                        {
                            _InputColumn(workbook, _nBeginRow, _lstJobjColumnCfg, _sheetNo);
                        }
                        _InputData(workbook, _jgraph, _nBeginRow, _nPageRow, _nCounterType, _bIsExportRoot, _lstJobjColumnCfg, waithelper, _strLevelIndexPrefix, _sheetNo);

                        // Saving happens only after all rows are written; on an exception the flow
                        // jumps to the finally block instead.
                        workbook.Save();
                    }
                    finally
                    {
                        // Close is reached on success and failure alike, and its SaveChanges
                        // argument of true saves whatever has been written so far.
                        workbook.Close(true, Type.Missing, Type.Missing);
                        workbook = null;
                    }
                }
                finally
                {
                    // Quit runs in finally so the Excel process is told to exit whether or not
                    // writing succeeded.
                    excel.Quit();
                    excel = null;
                }
            }
            catch
            {
                waithelper.Finish();
                throw;
            }
            finally
            {
                waithelper.Finish();
            }
        }

        /// <summary>
        /// 输出标题行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_jnodeTitle"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        private static void _InputTitle(Workbook _workbook, BritezaGraphNode _jnodeTitle, BritezaObject _jobjSnapshot, IList<BritezaObject> _lstJobjTitleCfg, int _sheetNo)
        {
            // Without title config no title cell is touched.
            if (_lstJobjTitleCfg == null || _lstJobjTitleCfg.Count <= 0)
            {
                return;
            }
            // Sheets is 1-based, so _sheetNo 1 is the first sheet of the workbook.
            Worksheet sheetWrite = _workbook.Sheets[_sheetNo] as Worksheet;
            foreach (BritezaObject itemCfg in _lstJobjTitleCfg)
            {
                // Here colName is the complete cell address, for example C2, rather than a column
                // letter as in the column config; entries without it are skipped.
                string strColName = itemCfg.GetPropVal("colName").Trim();

                if (string.IsNullOrWhiteSpace(strColName))
                {
                    continue;
                }
                // Starts as an empty string, so a snapshot entry with no snapshot object and no
                // dataType ends up as DefaultValue through the formatter's blank check.
                object objValue = "";
                string strclassName = itemCfg.GetPropVal("className").Trim();
                string strpropName = itemCfg.GetPropVal("propName").Trim();
                string strdataType = itemCfg.GetPropVal("dataType").Trim();
                string strExtraFlag = itemCfg.GetPropVal("ExtraFlag").Trim();
                string strDefaultValue = itemCfg.GetPropVal("DefaultValue").Trim();
                string strIsFromSnapshot = itemCfg.GetPropVal("IsFromSnapshot").Trim();
                // Only a case-insensitive "true" reads from the snapshot; anything else, including
                // an absent setting, reads from the title node.
                if (!string.Equals(strIsFromSnapshot, "true", StringComparison.CurrentCultureIgnoreCase))
                {
                    // With className set, the value comes from the relation when its lType
                    // matches, else from the entity when its type matches; matching neither skips
                    // the cell so the template text stays.
                    if (!string.IsNullOrEmpty(strclassName))
                    {
                        //如果指定要从关系对象中取
                        if (_jnodeTitle.relation != null && strclassName.Equals(_jnodeTitle.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                        {
                            objValue = _jnodeTitle.relation.GetPropVal(strpropName);
                        }
                        else if (strclassName.Equals(_jnodeTitle.entity.type, StringComparison.CurrentCultureIgnoreCase))
                        {
                            objValue = _jnodeTitle.entity.GetPropVal(strpropName);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Without className, the entity wins over the relation when both define
                        // the property; a property defined on neither skips the cell.
                        if (_jnodeTitle.entity.IsPropDefine(strpropName))
                        {
                            objValue = _jnodeTitle.entity.GetPropVal(strpropName);
                        }
                        else if (_jnodeTitle.relation != null && _jnodeTitle.relation.IsPropDefine(strpropName))
                        {
                            objValue = _jnodeTitle.relation.GetPropVal(strpropName);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // The row argument has no effect in this overload of the formatter; title
                    // cells have no data row of their own.
                    objValue = _GetValFormatByDataType(objValue, strdataType, strExtraFlag, strDefaultValue, 1);
                }
                else
                {
                    // With no snapshot object the value stays an empty string and is formatted
                    // like any other blank value.
                    if (_jobjSnapshot != null)
                    {
                        if (!string.IsNullOrEmpty(strclassName))
                        {
                            if (strclassName.Equals(_jobjSnapshot.type, StringComparison.CurrentCultureIgnoreCase))
                            {
                                objValue = _jobjSnapshot.GetPropVal(strpropName);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Without className, any property the snapshot defines is taken
                            // regardless of the snapshot's type.
                            if (_jobjSnapshot.IsPropDefine(strpropName))
                            {
                                objValue = _jobjSnapshot.GetPropVal(strpropName);
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                    objValue = _GetValFormatByDataType(objValue, strdataType, strExtraFlag, strDefaultValue, 1);
                }
                sheetWrite.Range[strColName, Type.Missing].set_Value(Type.Missing, objValue);
            }
        }

        /// <summary>
        /// 输出列头行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_sheetNo"></param>
        private static void _InputColumn(Workbook _workbook, int _nBeginRow, IList<BritezaObject> _lstJobjColumnCfg, int _sheetNo)
        {
            // Without column config no header cell is written.
            if (_lstJobjColumnCfg == null || _lstJobjColumnCfg.Count <= 0)
            {
                return;
            }
            Worksheet sheetWrite = _workbook.Sheets[_sheetNo] as Worksheet;

            // The header sits one row above the first data row; with beginrow 5, a column B header
            // goes to B4.
            int iRow = _nBeginRow - 1;
            foreach (BritezaObject itemCfg in _lstJobjColumnCfg)
            {
                string strColName = itemCfg.GetPropVal("colName").Trim();
                string strDisplayName = itemCfg.GetPropVal("DisplayName").Trim();
                // Both colName and DisplayName are required here; an entry without a display name
                // gets no header but is still processed as a data column by _InputRow.
                if (string.IsNullOrEmpty(strColName) || string.IsNullOrEmpty(strDisplayName))
                {
                    continue;
                }
                string range = string.Format("{0}{1}", strColName, iRow);
                sheetWrite.Range[range, Type.Missing].set_Value(Type.Missing, strDisplayName);
            }
        }

        /// <summary>
        /// 输出数据(只测试了PageRows=0的情况)
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_waitHelper"></param>
        /// <param name="_strLevelIndexPrefix"></param>
        /// <param name="_sheetNo"></param>
        private static void _InputData(Workbook _workbook, BritezaGraph _jgraph, int _nBeginRow, int _nPageRows, int _nCounterType, bool _bIsExportRoot, 
                                        IList<BritezaObject> _lstJobjColumnCfg, WaitHelper _waitHelper, string _strLevelIndexPrefix, int _sheetNo)
        {
            // The caller's 1-based sheet number picks the data sheet; paging copies are placed
            // after it.
            Worksheet sheetWrite = _workbook.Sheets[_sheetNo] as Worksheet;
            BritezaGraphNode jgResult = null;

            // Without root export the root is only the container whose descendants become rows.
            if (!_bIsExportRoot)
            {
                jgResult = _jgraph.roots[0];
            }
            else
            {
                //通过新建临时数据来执行导出动作
                jgResult = new BritezaGraphNode(_jgraph.roots[0]);
                // A new node built from the root receives the real root as its only child, so the
                // real root becomes a top-level row and its subtree follows it.
                jgResult.children.Add(_jgraph.roots[0]);
            }

            //取得树里的对象信息
            IList<BritezaGraphNode> lstJnode = jgResult.GetAllChildNodes();
            // The node count drives both the progress maximum and the number of sheets; it also
            // counts nodes later hidden as no_display.
            _waitHelper.SetMax(lstJnode.Count);

            if (_nPageRows > 0 && lstJnode.Count > _nPageRows)
            {
                double count = ((double)lstJnode.Count) / _nPageRows;
                // Example: 25 nodes with pageRows 10 give 2.5, rounded up to 3 sheets in total, so
                // 2 copies are added beside the original.
                int extendedCount = ((int)Math.Ceiling(count)) - 1;//扩展比前表块数
                for (int i = 0; i < extendedCount; i++)
                {
                    var nextWorkSheet = sheetWrite;
                    // Walking i sheets forward from the original puts each new copy behind the
                    // previous one: copy 0 follows the original, copy 1 follows copy 0, so the
                    // copies stay in order.
                    for (int j = 0; j < i; j++)
                    {
                        nextWorkSheet = nextWorkSheet.Next as Microsoft.Office.Interop.Excel.Worksheet;
                    }
                    // Copies are made before any data row is written, so each holds the template
                    // plus the title and header already filled in.
                    sheetWrite.Copy(Type.Missing, nextWorkSheet);
                }
            }

            // Collects every sheet that receives rows; the writers append to it by reference each
            // time they move on to the next page.
            IList<Worksheet> lstSheet = new List<Worksheet>();
            lstSheet.Add(sheetWrite);

            // Mode 0 writes from the flat node list; modes 1 and 2 build their own order from the
            // container node.
            switch (_nCounterType)
            {
                case 0:
                    _InputDataCounterAsAddition(sheetWrite, _nBeginRow, _nPageRows, lstJnode, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType);
                    break;
                case 1:
                    _InputDataCounterAsTree(sheetWrite, _nBeginRow, _nPageRows, jgResult, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType);
                    break;
                case 2:
                    _InputDataCounterAsLevel(sheetWrite, _nBeginRow, _nPageRows, jgResult, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType, _strLevelIndexPrefix);
                    break;
            }
        }

        /// <summary>
        /// 输出数据当counterType为0
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputDataCounterAsAddition(Worksheet _sheetWrite, int _nBeginRow, int _nPageRows, IList<BritezaGraphNode> _lstJnode, IList<BritezaObject> _lstJobjColumnCfg, ref IList<Worksheet> _lstSheet, WaitHelper _waitHelper, int _nCounterType)
        {
            // Row offset within the current sheet; starting at -1 makes the first increment give
            // offset 0, which is row beginrow.
            int iCurPageRows = -1;//当前表格序号
            int iCurSheetNo = 0;//当前表序号，基于1

            for (int i = 0; i < _lstJnode.Count; i++)
            {
                //从新页开始继续写
                if (_nPageRows > 0 && iCurPageRows >= (_nPageRows - 1))
                {
                    // Once the offset has reached pageRows - 1, the next node moves to the
                    // following sheet, one of the copies made in _InputData, and restarts at
                    // offset 0; with pageRows 3, nodes 0 to 2 fill offsets 0 to 2 and node 3 lands
                    // at offset 0 on the second sheet.
                    _sheetWrite = _sheetWrite.Next as Microsoft.Office.Interop.Excel.Worksheet;
                    _lstSheet.Add(_sheetWrite);
                    iCurPageRows = 0;
                    iCurSheetNo++;
                }
                else
                {
                    iCurPageRows++;
                }
                // Rows held by earlier sheets, used to continue the running number: on the second
                // sheet with pageRows 3 this is 3, so offset 0 shows 4.
                int nPageStartIndex = iCurSheetNo * _nPageRows;

                // A node whose Ctype is no_display takes no row: undoing the increment lets the
                // next visible node reuse the offset, so running numbers stay consecutive, and the
                // progress bar is not stepped for it.
                if (_lstJnode[i].entity.GetPropVal("Ctype").Equals("no_display", StringComparison.CurrentCultureIgnoreCase))
                {
                    iCurPageRows--;
                }
                else
                {
                    //写一行
                    _InputRow(_sheetWrite, _nBeginRow, iCurPageRows, nPageStartIndex, _lstJnode[i], _lstJobjColumnCfg, _nCounterType);
                    _waitHelper.StepIt();
                }
            }
        }

        /// <summary>
        /// 输出一行
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_iCurRow"></param>
        /// <param name="_nPageStartRow"></param>
        /// <param name="_britezaGraphNode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        private static void _InputRow(Worksheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, BritezaGraphNode _britezaGraphNode, IList<BritezaObject> _lstJobjColumnCfg, int _nCounterType)
        {
            // One cell per column config entry, written in config order for this node.
            foreach (BritezaObject itemCfg in _lstJobjColumnCfg)
            {
                _InputCell(_sheetWrite, _nBeginRow, _iCurRow, _nPageStartIndex, _britezaGraphNode, itemCfg, _nCounterType);
            }
        }

        /// <summary>
        /// 输出单元格
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_iCurRow"></param>
        /// <param name="_nPageStartRow"></param>
        /// <param name="_jnodeVal"></param>
        /// <param name="_itemCfg"></param>
        /// <param name="_nCounterType"></param>
        private static void _InputCell(Worksheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, 
                                        BritezaGraphNode _jnodeVal, BritezaObject _itemCfg, int _nCounterType)
        {
            //属性相关
            string colName = _itemCfg.GetPropVal("colName").Trim();
            string propName = _itemCfg.GetPropVal("propName").Trim();
            string DisplayName = _itemCfg.GetPropVal("DisplayName").Trim();
            string dataType = _itemCfg.GetPropVal("dataType").Trim();
            string ExtraFlag = _itemCfg.GetPropVal("ExtraFlag").Trim();
            string DefaultValue = _itemCfg.GetPropVal("DefaultValue").Trim();
            string className = _itemCfg.GetPropVal("className").Trim();
            string isParent = _itemCfg.GetPropVal("isParent").Trim();
            bool isSearchParent = CommonFunction.ConvertToBool(isParent);

            //取值相关（取图形中的值，并输出）
            string range = string.Format("{0}{1}", colName, _iCurRow + _nBeginRow);
            // The address is the column letter plus the sheet row, for example column B at offset
            // 2 with beginrow 5 gives B7; the fill colour is applied before any value.
            Range rangeCell = _sheetWrite.Range[range, Type.Missing];

            //设置表格颜色
            SetRangeColor(rangeCell, _jnodeVal);

            // A column whose trimmed DisplayName is 序号 shows the counter instead of a property
            // value.
            if (DisplayName.Equals("序号", StringComparison.CurrentCultureIgnoreCase))
            {
                switch (_nCounterType)
                {
                    case 0:
                        // Running number: offset + 1 + rows on earlier sheets, for example offset
                        // 0 on the second sheet with pageRows 3 gives 4.
                        rangeCell.set_Value(Type.Missing, (_iCurRow + 1 + _nPageStartIndex));
                        break;
                    case 1:
                    case 2:
                        // Modes 1 and 2 show the index text stored on the entity beforehand, such
                        // as 1.2 in tree mode.
                        rangeCell.set_Value(Type.Missing, _jnodeVal.entity.GetPropVal(m_IndexKey));
                        break;
                }

                rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
            }
            else
            {
                //可以下溯获取父节点的属性
                BritezaGraphNode jnodeRes = null;
                if (isSearchParent)
                {
                    // With isParent set, values come from the node GetParentObjLink returns,
                    // falling back to the node itself when that is null.
                    jnodeRes = _jnodeVal.GetParentObjLink() ?? _jnodeVal;
                }
                else
                {
                    jnodeRes = _jnodeVal;
                }

                //取值
                object objValue = null;
                // A relation whose lType matches className takes priority over the entity.
                if (jnodeRes.relation != null && className.Equals(jnodeRes.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                {
                    objValue = jnodeRes.relation.GetPropVal(propName);
                }
                else
                {
                    //如果指定了关系，并且有设置isParent==true，但是当前属性父节点的类型和指定类型不同，就终止。
                    //如果指定了关系，并且有设置isParent==false，则不会中止，会默认赋值（其实是当前节点取值）；
                    //如果没有指定关系，就不会中止
                    if (isSearchParent && !className.Equals(jnodeRes.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Returning here keeps any template content and any fill colour already
                        // set, and adds only the border.
                        rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
                        return;
                    }
                    else if (jnodeRes.entity.IsPropDefine(propName))
                    {
                        // Only properties the entity defines are read; others become null and thus
                        // DefaultValue in the formatter.
                        objValue = jnodeRes.entity.GetPropVal(propName);
                    }
                    else
                    {
                        objValue = null;
                    }
                }

                // A null result, as returned for formula data types, is not written by the check
                // below, so the template's own cell content, such as a formula, stays.
                objValue = _GetValFormatByDataType(objValue, dataType, ExtraFlag, DefaultValue, _iCurRow + _nBeginRow);
                
                //输出
                if (objValue != null)
                    rangeCell.set_Value(Type.Missing, objValue);
                // Every cell reached here gets a continuous border, whether or not a value was
                // written.
                rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
            }
        }

        #region 树形输出

        /// <summary>
        /// 输出数据当counterType为1
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputDataCounterAsTree(Worksheet _sheetWrite, int _nBeginRow, int _nPageRows, BritezaGraphNode _jnodeRoot, IList<BritezaObject> _lstJobjColumnCfg, ref IList<Worksheet> _lstSheet, WaitHelper _waitHelper, int _nCounterType)
        {

            // Same page offset and sheet counters as _InputDataCounterAsAddition.
            int iCurPageRows = -1;//当前表格序号
            int iCurSheetNo = 0;//当前表序号，基于1

            // Filled in pre-order: each node is followed directly by its whole subtree.
            IList<BritezaGraphNode> lstJnode = new List<BritezaGraphNode>();//记录对象树以树形顺序展开的节点

            // Without top-level children there is nothing to number or write.
            if (_jnodeRoot.children.Count == 0)
            {
                return;
            }

            //填充第一级节点序号，并装入临时队列
            for (int i = 0; i < _jnodeRoot.children.Count; i++)
            {
                //为每一个对象生成树形序号
                _jnodeRoot.children[i].entity.SetPropVal(m_IndexKey, (i + 1) + "");
                // Top-level nodes receive indexes 1, 2, 3 and seed the list that the next loop
                // expands in place.
                lstJnode.Add(_jnodeRoot.children[i]);
            }

            //按转行 进行树形展开
            for (int i = 0; i < lstJnode.Count; i++)
            {
                //遍历每个节点的孩子节点，号其序号，以及孩子节点的孩子节点
                if (lstJnode[i].children != null)
                {
                    // The loop bound re-reads lstJnode.Count, so children inserted here are
                    // visited later in the same loop and get their own children inserted after
                    // them.
                    int nIndex = 0;
                    lstJnode[i].children.ForEach(o =>
                    {
                        //为每一个对象生成树形序号
                        nIndex++;
                        // Child n of a parent indexed 1.2 gets 1.2.n, and inserting it at i + n
                        // keeps siblings in order right after the parent: for [A, B] where A has
                        // children a1 and a2 the list becomes [A, a1, a2, B] with indexes 1, 1.1,
                        // 1.2, 2.
                        o.entity.SetPropVal(m_IndexKey, _GetTreeIndex(lstJnode[i].entity.GetPropVal(m_IndexKey), nIndex));

                        //放到临时队列，并且做到当前队列里面
                        lstJnode.Insert(i + nIndex, o);
                    });
                }
            }

            //树形输出
            for (int i = 0; i < lstJnode.Count; i++)
            {
                //从新页开始继续写
                if (_nPageRows > 0 && iCurPageRows >= (_nPageRows - 1))
                {
                    // Paging and no_display handling match the running-number writer; here the
                    // offset only sets placement, since 序号 cells show the stored tree index.
                    _sheetWrite = _sheetWrite.Next as Microsoft.Office.Interop.Excel.Worksheet;
                    _lstSheet.Add(_sheetWrite);
                    iCurPageRows = 0;
                    iCurSheetNo++;
                }
                else
                {
                    iCurPageRows++;
                }
                int nPageStartIndex = iCurSheetNo * _nPageRows;

                if (lstJnode[i].entity.GetPropVal("Ctype").Equals("no_display", StringComparison.CurrentCultureIgnoreCase))
                {
                    iCurPageRows--;
                }
                else
                {
                    //写一行
                    _InputRow(_sheetWrite, _nBeginRow, iCurPageRows, nPageStartIndex, lstJnode[i], _lstJobjColumnCfg, _nCounterType);
                    _waitHelper.StepIt();
                }
            }
        }

        /// <summary>
        /// 获得树形输出的序号(类似于：序号=1，次级序号=1.1，下一级=1.1.1)
        /// </summary>
        /// <param name="_strIndex">主序号</param>
        /// <param name="_nIndex">次级序号</param>
        /// <returns></returns>
        private static string _GetTreeIndex(string _strIndex, int _nIndex)
        {
            // An empty parent index yields only the child number, so numbering still starts at 1;
            // otherwise parent "2" and child 3 give "2.3".
            if (string.IsNullOrEmpty(_strIndex))
            {
                return _nIndex + "";
            }
            return string.Format("{0}.{1}", _strIndex, _nIndex);
        }

        #endregion

        #region 层级输出

        /// <summary>
        /// 输出数据当counterType为2
        /// 需在导出之前完成当前对象序号-改序号-的层级关系
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputDataCounterAsLevel(Worksheet _sheetWrite, int _nBeginRow, int _nPageRows,
                                            BritezaGraphNode _jnodeRoot, IList<BritezaObject> _lstJobjColumnCfg, ref IList<Worksheet> _lstSheet,
                                            WaitHelper _waitHelper, int _nCounterType, string _strLevelIndexPrefix)
        {
            // Same page offset and sheet counters as the other writers.
            int iCurPageRows = -1;//当前表格序号
            int iCurSheetNo = 0;//当前表序号，基于1

            if (_jnodeRoot.children.Count == 0)
            {
                return;
            }

            //填充第一级节点序号，并装入临时队列
            List<BritezaGraphNode> lstTmpJnode = new List<BritezaGraphNode>(_jnodeRoot.children);
            // iTmpGeneration is assigned only in the prefixed branch and iTmpLevelIndex only in
            // the plain branch, so each branch sees the other variable at its initial 0.
            int iTmpGeneration = 0;
            int iTmpLevelIndex = 0;
            // The bound re-reads Count, so children inserted during the loop are processed in
            // turn, giving a pre-order list where every node is followed directly by its subtree.
            for (int i = 0; i < lstTmpJnode.Count; i++)
            {
                // With a prefix, depth is written by repetition: depth d is stored as d copies of
                // the prefix followed by the number d.
                if (!string.IsNullOrEmpty(_strLevelIndexPrefix))//需要级次序号前缀
                {
                    // Removing every prefix occurrence leaves the depth number; with prefix "-",
                    // "--2" becomes "2".
                    string strgeneration = lstTmpJnode[i].entity.GetPropVal(m_IndexKey).Replace(_strLevelIndexPrefix, "");
                    // A missing or non-numeric key leaves depth 0.
                    int.TryParse(strgeneration, out iTmpGeneration);//转字符串集合数量为级次数
                    if (iTmpGeneration == 0)//修正没有前缀的数据
                    {
                        // At depth 0 the prefix repeats zero times and the key becomes
                        // iTmpLevelIndex alone, which is 0 in this branch, so a top-level node
                        // without a key shows 0.
                        lstTmpJnode[i].entity.SetPropVal(m_IndexKey,
                            string.Format("{0}{1}", string.Concat(Enumerable.Repeat(_strLevelIndexPrefix, iTmpGeneration)), iTmpLevelIndex));
                        // Depth therefore stays 0 for the children written below.
                        iTmpGeneration = iTmpLevelIndex;//上一层级，由节点自带数据决定
                    }

                    BritezaGraphNode node = lstTmpJnode[i];
                    for (int j = 0; j < node.children.Count; j++)
                    {
                        // Each child gets depth + 1 written with that many prefixes: under a
                        // depth-0 node with prefix "-" a child reads "-1", and its own children
                        // later read "--2".
                        node.children[j].entity.SetPropVal(m_IndexKey,
                           string.Format("{0}{1}", string.Concat(Enumerable.Repeat(_strLevelIndexPrefix, iTmpGeneration + 1)), iTmpGeneration + 1));
                        // Both branches put child j at position i + j + 1, directly after the
                        // parent and its earlier siblings; Add covers the case where the parent is
                        // currently last.
                        if (i < lstTmpJnode.Count - 1)
                        {
                            lstTmpJnode.Insert(i + j + 1, node.children[j]);
                        }
                        else
                        {
                            lstTmpJnode.Add(node.children[j]);
                        }
                    }
                }
                else
                {
                    // Without a prefix the key is read as an integer depth, so a value already on
                    // the entity, for example from an earlier export, becomes this node's level.
                    iTmpLevelIndex = lstTmpJnode[i].entity.GetIntPropVal(m_IndexKey);//上一层级，由节点自带数据决定
                    
                    if (iTmpLevelIndex == 0)//修正没有前缀的数据
                    {
                        // A missing or zero key is set to iTmpGeneration, which is 0 in this
                        // branch, so unkeyed top-level nodes get level 0.
                        lstTmpJnode[i].entity.SetIntPropVal(m_IndexKey, iTmpGeneration);
                        iTmpLevelIndex = iTmpGeneration;//上一层级.
                    }

                    // Children get level + 1, so a chain of three unkeyed nodes shows 0, 1, 2,
                    // while a top node already keyed 3 gives its children 4.
                    BritezaGraphNode node = lstTmpJnode[i];
                    for (int j = 0; j < node.children.Count; j++)
                    {
                        //为子对象生成级次序号
                        node.children[j].entity.SetIntPropVal(m_IndexKey, iTmpLevelIndex + 1);
                        if (i < lstTmpJnode.Count - 1)
                        {
                            lstTmpJnode.Insert(i + j + 1, node.children[j]);
                        }
                        else
                        {
                            lstTmpJnode.Add(node.children[j]);
                        }
                    }
                }
            }

            //按转行 进行树形展开
            IList<BritezaGraphNode> lstJnode = lstTmpJnode;
            //层级输出
            for (int i = 0; i < lstJnode.Count; i++)
            {
                //从新页开始继续写
                if (_nPageRows > 0 && iCurPageRows >= (_nPageRows - 1))
                {
                    // Paging and no_display handling match the running-number writer.
                    _sheetWrite = _sheetWrite.Next as Microsoft.Office.Interop.Excel.Worksheet;
                    _lstSheet.Add(_sheetWrite);
                    iCurPageRows = 0;
                    iCurSheetNo++;
                }
                else
                {
                    ++iCurPageRows;
                }
                int nPageStartIndex = iCurSheetNo * _nPageRows;

                if (lstJnode[i].entity.GetPropVal("Ctype").Equals("no_display", StringComparison.CurrentCultureIgnoreCase))
                {
                    --iCurPageRows;
                }
                else
                {
                    //写一行
                    _InputRow(_sheetWrite, _nBeginRow, iCurPageRows, nPageStartIndex, lstJnode[i], _lstJobjColumnCfg, _nCounterType);
                    _waitHelper.StepIt();
                }
            }
        }

        #endregion

        /// <summary>
        /// 判断数据类型，并做格式化
        /// </summary>
        /// <param name="_objVal"></param>
        /// <returns></returns>
        private static object _GetValFormatByDataType(object _objVal, string _strdataType, string _strExtraFlag, string _strDefaultValue, int _iRowIndex = 1)
        {
            // A missing value goes straight to DefaultValue, before any type handling.
            if (_objVal == null)
            {
                return _strDefaultValue;
            }

            // A value that parses as a date is returned as the original object, not the parsed
            // DateTime; an unparsable one becomes DefaultValue.
            if (string.Equals(_strdataType, "System.DateTime", StringComparison.CurrentCultureIgnoreCase))
            {
                DateTime dt;
                if (!DateTime.TryParse(_objVal.ToString(), out dt))
                {
                    _objVal = System.DBNull.Value;
                }
                if (_objVal == System.DBNull.Value)
                {
                    _objVal = _strDefaultValue;
                }
            }
            else if (string.Equals(_strdataType, "System.String", StringComparison.CurrentCultureIgnoreCase)
            && _strExtraFlag.Length > 0)
            {
                // ExtraFlag maps raw values to display text as key:value pairs separated by
                // semicolons, for example "1:是;0:否" shows 1 as 是.
                string strVal = _objVal.ToString();
                // Full-width ； and ： are accepted by converting them to ASCII before splitting.
                _strExtraFlag = _strExtraFlag.Replace('；', ';').Replace('：', ':');
                string[] arrExtraFlag = _strExtraFlag.Split(';');
                Dictionary<string, string> dicExtraFlag = new Dictionary<string, string>();
                if (arrExtraFlag.Length > 0)
                {
                    foreach (var itvalue in arrExtraFlag)
                    {
                        // Pieces that do not split into exactly two parts, such as one holding a
                        // second colon, are ignored.
                        string[] arrValue = itvalue.Split(':');
                        if (arrValue.Length == 2)
                        {
                            // Keys are lower-cased for case-insensitive matching, and the first of
                            // duplicate keys wins.
                            if (!dicExtraFlag.ContainsKey(arrValue[0].ToLower()))
                            {
                                dicExtraFlag.Add(arrValue[0].ToLower(), arrValue[1]);
                            }
                        }
                    }
                }
                // A value without a mapping entry passes through unchanged.
                if (dicExtraFlag.ContainsKey(strVal.ToLower()))
                {
                    _objVal = dicExtraFlag[strVal.ToLower()];
                }
                // An empty mapped text is replaced by DefaultValue when one is configured.
                if (string.IsNullOrEmpty(_objVal as string) && !string.IsNullOrEmpty(_strDefaultValue))
                {
                    _objVal = _strDefaultValue;
                }
            }
            else if (string.Equals(_strdataType, "System.Double", StringComparison.CurrentCultureIgnoreCase))
            {
                // Blank text returns DefaultValue at once.
                string strVal = _objVal.ToString();
                if (string.IsNullOrWhiteSpace(strVal))
                {
                    return _strDefaultValue;
                }
                Double num = 0.0;
                // A parsable number is rewritten through double.ToString using the current
                // culture.
                if(double.TryParse(strVal, out num))
                {
                    _objVal = num.ToString();
                }
                if(_strExtraFlag.Length > 0)
                {
                    // ExtraFlag is a numeric format string: 3.14159 with "0.00" gives "3.14".
                    _objVal = num.ToString(_strExtraFlag);
                }
            }
            else if (string.Equals(_strdataType, "System.Int64", StringComparison.CurrentCultureIgnoreCase))
            {
                // The Int64 type is parsed as int; a value that fails to parse keeps its original
                // form even when ExtraFlag is set.
                string strVal = _objVal.ToString();
                if (string.IsNullOrWhiteSpace(strVal))
                {
                    return _strDefaultValue;
                }
                if (_strExtraFlag.Length > 0)
                {
                    int num = 0;
                    // For example 7 with ExtraFlag "000" becomes "007".
                    if (int.TryParse(strVal, out num))
                    {
                        _objVal = num.ToString(_strExtraFlag);
                    }
                }
            }
            else if (string.Equals(_strdataType, "System.Boolean", StringComparison.CurrentCultureIgnoreCase))
            {
                // Stored as a bool so the cell receives a boolean value rather than text.
                string strVal = _objVal.ToString();
                bool boolColValue = CommonFunction.ConvertToBool(strVal);
                _objVal = boolColValue;
            }
            else if (_strdataType.Contains("公式"))
            {
                // Formula columns return null, which _InputCell does not write, leaving whatever
                // the template holds in that cell.
                return null;
            }
            // Any result whose text is blank, including types with no branch above, is replaced by
            // DefaultValue.
            if (string.IsNullOrWhiteSpace(_objVal.ToString()))
                return _strDefaultValue;
            else
                return _objVal;
        }

        private static void SetRangeColor(Range _range, BritezaGraphNode _jnodeVal)
        {
            // A *color of 0 leaves the template's fill as it is.
            if (_jnodeVal.entity.GetIntPropVal("*color") != 0)
            {
                // The integer is read as an ARGB value by Color.FromArgb.
                System.Drawing.Color colorset = System.Drawing.Color.FromArgb(_jnodeVal.entity.GetIntPropVal("*color"));
                _range.Interior.Color = colorset;
            }
        }

        #endregion

        #endregion

        #region  对象列表输出到Excel报表(什么也没修改)

        #region public

        /// <summary>
        /// 对象列表输出到Excel报表(什么也没修改)
        /// </summary>
        /// <param name="_jgraph"></param>
        /// <param name="_strTargetFilePath"></param>
        /// <param name="_jobjReportCfg"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        public static void GraphExportExcel(BritezaGraph _jgraph, string _strTargetFilePath, BritezaObject _jobjReportCfg, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg)
        {
            //有数据才输出，没数据就进行异常处理
            if (!(_jgraph != null && _jgraph.roots.Count > 0 && _jgraph.roots[0].children.Count > 0))
            {
                // Unlike the snapshot overload, this one always throws on empty data or a missing
                // config.
                throw new ITMException(emErrorCodeLevel.INFO, "至少有一条记录，才可以输出！请检查是否选择了数据，或数据不满足过滤条件！");
            }

            if (_jobjReportCfg == null)
            {
                throw new ITMException(emErrorCodeLevel.INFO, "报表配置不正确，请检查配置文件“ReportCfg.xml”");
            }
            // counterType is parsed from text here; values other than 0 and 1 write no data rows
            // in this path.
            int nStartRow = 0, nPageRows = 0, iCounterType = 0;
            int.TryParse(_jobjReportCfg.GetPropVal("beginrow"), out nStartRow);
            nStartRow = (nStartRow < 2) ? 2 : nStartRow;
            int.TryParse(_jobjReportCfg.GetPropVal("pageRows"), out nPageRows);
            int.TryParse(_jobjReportCfg.GetPropVal("counterType"), out iCounterType);
            string strIsExportColumn = _jobjReportCfg.GetPropVal("IsExportColumn");
            bool bisExportColmn = string.IsNullOrEmpty(strIsExportColumn)
                                || CommonFunction.ConvertToBool(strIsExportColumn);//统计工具不需要导出标题行

            // This path has no snapshot, root export, level prefix or sheet choice; everything
            // goes to sheet 1.
            _GraphExportExcel(_jgraph, _strTargetFilePath, nStartRow, nPageRows, iCounterType, 
                        bisExportColmn, _lstJobjTitleCfg, _lstJobjColumnCfg);
        }

        #endregion

        #region private

        /// <summary>
        /// 只处理一颗对象树（一根）
        /// </summary>
        /// <param name="_jgraph"></param>
        /// <param name="_strFilePath"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRow"></param>
        /// <param name="_nCounterType"></param>
        /// <param name="_bisExportColmn"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        private static void _GraphExportExcel(BritezaGraph _jgraph, string _strFilePath, int _nBeginRow, int _nPageRow, int _nCounterType, 
                                            bool _bisExportColmn, IList<BritezaObject> _lstJobjTitleCfg, IList<BritezaObject> _lstJobjColumnCfg)
        {
            // Same open, fill, save, close and quit sequence as the snapshot path.
            BritezaGraphNode jnodeRoot = _jgraph.roots[0];
            WaitHelper waithelper = new WaitHelper();
            waithelper.ResetMsg("请稍候，正在输出到Excel...");
            waithelper.SetMin(0);
            waithelper.SetPos(0);
            try
            {
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                if (excel == null)
                {
                    throw new Exception("启动EXCEL失败!");
                }
                try
                {
                    Workbook workbook = excel.Workbooks.Open(_strFilePath);
                    try
                    {
                        // This resolves to the three-argument _InputTitle, which has no snapshot
                        // or DefaultValue support.
                        _InputTitle(workbook, jnodeRoot, _lstJobjTitleCfg);
                        if (_bisExportColmn) {
                            _InputColumn(workbook, _nBeginRow, _lstJobjColumnCfg);
                        }
                        _InputData(workbook, _jgraph, _nBeginRow, _nPageRow, _nCounterType, _lstJobjColumnCfg, waithelper);

                        workbook.Save();
                    }
                    finally
                    {
                        workbook.Close(true, Type.Missing, Type.Missing);
                        workbook = null;
                    }
                }
                finally
                {
                    excel.Quit();
                    excel = null;
                }
            }
            catch
            {
                waithelper.Finish();
                throw;
            }
            finally
            {
                waithelper.Finish();
            }
        }

        /// <summary>
        /// 输出标题行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_jnodeTitle"></param>
        /// <param name="_lstJobjTitleCfg"></param>
        private static void _InputTitle(Workbook _workbook, BritezaGraphNode _jnodeTitle, IList<BritezaObject> _lstJobjTitleCfg)
        {
            if (_lstJobjTitleCfg == null || _lstJobjTitleCfg.Count <= 0)
            {
                return;
            }
            Worksheet sheetWrite = _workbook.Sheets[1] as Worksheet;
            foreach (BritezaObject itemCfg in _lstJobjTitleCfg)
            {
                string strColName = itemCfg.GetPropVal("colName").Trim();

                if (string.IsNullOrWhiteSpace(strColName))
                {
                    continue;
                }
                object objValue = "";
                string strclassName= itemCfg.GetPropVal("className").Trim();
                string strpropName = itemCfg.GetPropVal("propName").Trim();
                string strdataType = itemCfg.GetPropVal("dataType").Trim();
                string strExtraFlag = itemCfg.GetPropVal("ExtraFlag").Trim();
                // Same source selection as the snapshot overload: a matching relation, then a
                // matching entity, else the cell is skipped.
                if (!string.IsNullOrEmpty(strclassName))
                {
                    //如果指定要从关系对象中取
                    if (_jnodeTitle.relation != null && strclassName.Equals(_jnodeTitle.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        objValue = _jnodeTitle.relation.GetPropVal(strpropName);
                    }
                    else if (strclassName.Equals(_jnodeTitle.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        objValue = _jnodeTitle.entity.GetPropVal(strpropName);
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    if (_jnodeTitle.entity.IsPropDefine(strpropName))
                    {
                        objValue = _jnodeTitle.entity.GetPropVal(strpropName);
                    }
                    else if (_jnodeTitle.relation != null && _jnodeTitle.relation.IsPropDefine(strpropName))
                    {
                        objValue = _jnodeTitle.relation.GetPropVal(strpropName);
                    }
                    else
                    {
                        continue;
                    }
                }
                // The int fourth argument selects the four-parameter formatter, where missing
                // dates and numbers become DBNull.Value instead of a default text, and a formula
                // type is built with row 1.
                objValue = _GetValFormatByDataType(objValue, strdataType, strExtraFlag, 1);
                sheetWrite.Range[strColName, Type.Missing].set_Value(Type.Missing, objValue);
            }
        }

        /// <summary>
        /// 输出列头行
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        private static void _InputColumn(Workbook _workbook, int _nBeginRow, IList<BritezaObject> _lstJobjColumnCfg)
        {
            if (_lstJobjColumnCfg == null || _lstJobjColumnCfg.Count <= 0)
            {
                return;
            }
            Worksheet sheetWrite = _workbook.Sheets[1] as Worksheet;

            // The header goes one row above the first data row, as in the snapshot path.
            int iRow = _nBeginRow - 1;
            foreach (BritezaObject itemCfg in _lstJobjColumnCfg)
            {
                string strColName = itemCfg.GetPropVal("colName").Trim();
                string strDisplayName = itemCfg.GetPropVal("DisplayName").Trim();
                if (string.IsNullOrEmpty(strColName) || string.IsNullOrEmpty(strDisplayName))
                {
                    continue;
                }
                string range = string.Format("{0}{1}", strColName, iRow);
                sheetWrite.Range[range, Type.Missing].set_Value(Type.Missing, strDisplayName);
            }
        }

        /// <summary>
        /// 输出数据(只测试了PageRows=0的情况)
        /// </summary>
        /// <param name="_workbook"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputData(Workbook _workbook, BritezaGraph _jgraph, int _nBeginRow, int _nPageRows, int _nCounterType, 
                                                IList<BritezaObject> _lstJobjColumnCfg, WaitHelper _waitHelper)
        {
            // This path always writes to the first sheet.
            Worksheet sheetWrite = _workbook.Sheets[1] as Worksheet;
            BritezaGraphNode jnodeRoot = _jgraph.roots[0];

            //取得树里的对象信息
            IList<BritezaGraphNode> lstJnode = jnodeRoot.GetAllChildNodes();
            _waitHelper.SetMax(lstJnode.Count);

            // Same sheet count rule: nodes divided by pageRows, rounded up, sheets in total.
            if (_nPageRows > 0 && lstJnode.Count > _nPageRows)
            {
                double count = ((double)lstJnode.Count) / _nPageRows;
                int extendCount = ((int)Math.Ceiling(count)) - 1;//扩展比前表块数
                for (int i = 0; i < extendCount; i++)
                {
                    // Every copy goes directly after the original, so later copies sit before
                    // earlier ones; they are identical at this point, so their order does not
                    // change the output.
                    sheetWrite.Copy(Type.Missing, sheetWrite);
                }
            }

            IList<Worksheet> lstSheet = new List<Worksheet>();
            lstSheet.Add(sheetWrite);
            // Counter types other than 0 and 1 fall through with no rows written.
            switch (_nCounterType)
            {
                case 0:
                    // Seven arguments resolve to this path's running-number writer, which has no
                    // no_display handling.
                    _InputDataCounterAsAddition(sheetWrite, _nBeginRow, _nPageRows, lstJnode, _lstJobjColumnCfg, ref lstSheet, _waitHelper);
                    break;
                case 1:
                    // The trailing counter type makes this call resolve to the tree writer of the
                    // snapshot section, so both paths share tree numbering and its cell writer.
                    _InputDataCounterAsTree(sheetWrite, _nBeginRow, _nPageRows, jnodeRoot, _lstJobjColumnCfg, ref lstSheet, _waitHelper, _nCounterType);
                    break;
            }
        }

        /// <summary>
        /// 输出数据当counterType为0
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputDataCounterAsAddition(Worksheet _sheetWrite, int _nBeginRow, int _nPageRows, IList<BritezaGraphNode> _lstJnode, IList<BritezaObject> _lstJobjColumnCfg, ref IList<Worksheet> _lstSheet, WaitHelper _waitHelper)
        {
            // Offset starts at -1 so the first row lands on offset 0, as in the snapshot path.
            int iCurPageRows = -1;//当前表格序号
            int iCurSheetNo = 0;//当前表序号，基于1

            for (int i = 0; i < _lstJnode.Count; i++)
            {
                //从新页开始继续写
                if (_nPageRows > 0 && iCurPageRows >= (_nPageRows - 1))
                {
                    _sheetWrite = _sheetWrite.Next as Microsoft.Office.Interop.Excel.Worksheet;
                    _lstSheet.Add(_sheetWrite);
                    iCurPageRows = 0;
                    iCurSheetNo++;
                }
                else
                {
                    iCurPageRows++;
                }
                // Rows on earlier sheets, so the running number continues across pages; every node
                // takes a row here, including any marked no_display.
                int nPageStartIndex = iCurSheetNo * _nPageRows;

                //写一行
                _InputRow(_sheetWrite, _nBeginRow, iCurPageRows, nPageStartIndex, _lstJnode[i], _lstJobjColumnCfg);
                _waitHelper.StepIt();
            }
        }

        /// <summary>
        /// 输出一行
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_iCurRow"></param>
        /// <param name="_nPageStartRow"></param>
        /// <param name="_britezaGraphNode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        private static void _InputRow(Worksheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, BritezaGraphNode _britezaGraphNode, IList<BritezaObject> _lstJobjColumnCfg)
        {
            // Six arguments select this path's cell writer, which always shows a running number in
            // 序号 columns.
            foreach (BritezaObject itemCfg in _lstJobjColumnCfg)
            {
                _InputCell(_sheetWrite, _nBeginRow, _iCurRow, _nPageStartIndex, _britezaGraphNode, itemCfg);
            }
        }

        /// <summary>
        /// 输出单元格
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_iCurRow"></param>
        /// <param name="_nPageStartRow"></param>
        /// <param name="_jnodeVal"></param>
        /// <param name="_itemCfg"></param>
        private static void _InputCell(Worksheet _sheetWrite, int _nBeginRow, int _iCurRow, int _nPageStartIndex, BritezaGraphNode _jnodeVal, BritezaObject _itemCfg)
        {
            //属性相关
            string colName = _itemCfg.GetPropVal("colName");
            // Config values are not trimmed here, so surrounding spaces remain part of the cell
            // address, property name and type names.
            string propName = _itemCfg.GetPropVal("propName");
            string DisplayName = _itemCfg.GetPropVal("DisplayName");
            string dataType = _itemCfg.GetPropVal("dataType");
            string ExtraFlag = _itemCfg.GetPropVal("ExtraFlag");
            string className = _itemCfg.GetPropVal("className");
            string isParent = _itemCfg.GetPropVal("isParent");
            bool isSearchParent = CommonFunction.ConvertToBool(isParent);

            //取值相关（取图形中的值，并输出）
            string range = string.Format("{0}{1}", colName, _iCurRow + _nBeginRow);
            Range rangeCell = _sheetWrite.Range[range, Type.Missing];

            //设置表格颜色
            SetRangeColor(rangeCell, _jnodeVal);

            if (DisplayName.Equals("序号", StringComparison.CurrentCultureIgnoreCase))
            {
                // Running number: offset + 1 + rows on earlier sheets.
                rangeCell.set_Value(Type.Missing, (_iCurRow + 1 + _nPageStartIndex));
                rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
            }
            else
            {
                //可以下溯获取父节点的属性
                BritezaGraphNode jnodeRes = null;
                if (isSearchParent)
                {
                    // With isParent set, the node GetParentObjLink returns is used, or the node
                    // itself when that is null.
                    jnodeRes = _jnodeVal.GetParentObjLink() ?? _jnodeVal;
                }
                else
                {
                    jnodeRes = _jnodeVal;
                }

                //取值
                object objValue;
                // A relation whose lType matches className takes priority over the entity.
                if (jnodeRes.relation != null && className.Equals(jnodeRes.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                {
                    objValue = jnodeRes.relation.GetPropVal(propName);
                }
                else
                {
                    //如果指定了关系，并且有设置isParent==true，但是当前属性父节点的类型和指定类型不同，就终止。
                    //如果指定了关系，并且有设置isParent==false，则不会中止，会默认赋值（其实是当前节点取值）；
                    //如果没有指定关系，就不会中止
                    if (isSearchParent && !className.Equals(jnodeRes.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Only the border is added; the cell keeps its template content.
                        rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
                        return;
                    }
                    // Read without an IsPropDefine check, unlike the snapshot path.
                    objValue = jnodeRes.entity.GetPropVal(propName);
                }

                // The sheet row is passed so formula parameters receive this row's number.
                objValue = _GetValFormatByDataType(objValue, dataType, ExtraFlag, _iCurRow + _nBeginRow);

                //输出
                rangeCell.set_Value(Type.Missing, objValue);
                // Every cell reached here gets a continuous border.
                rangeCell.Borders.LineStyle = XlLineStyle.xlContinuous;
            }
        }

        /// <summary>
        /// 输出数据当counterType为1
        /// </summary>
        /// <param name="_sheetWrite"></param>
        /// <param name="_nBeginRow"></param>
        /// <param name="_nPageRows"></param>
        /// <param name="_lstJnode"></param>
        /// <param name="_lstJobjColumnCfg"></param>
        /// <param name="_lstSheet"></param>
        /// <param name="_waitHelper"></param>
        private static void _InputDataCounterAsTree(Worksheet _sheetWrite, int _nBeginRow, int _nPageRows, BritezaGraphNode _jnodeRoot, IList<BritezaObject> _lstJobjColumnCfg, ref IList<Worksheet> _lstSheet, WaitHelper _waitHelper)
        {
        }

        /// <summary>
        /// 判断数据类型，并做格式化
        /// </summary>
        /// <param name="_objVal"></param>
        /// <returns></returns>
        private static object _GetValFormatByDataType(object _objVal, string _strdataType, string _strExtraFlag, int _iRowIndex = 1) {
            // Unparsable or missing dates become DBNull.Value; a valid date keeps its original
            // object.
            if (string.Equals(_strdataType, "System.DateTime", StringComparison.CurrentCultureIgnoreCase))
            {
                if (_objVal != null)
                {
                    DateTime dt;
                    if (!DateTime.TryParse(_objVal.ToString(), out dt))
                    {
                        _objVal = System.DBNull.Value;
                    }
                }
                else
                {
                    _objVal = System.DBNull.Value;
                }
            }
            else if (string.Equals(_strdataType, "System.String", StringComparison.CurrentCultureIgnoreCase) 
                && _strExtraFlag.Length > 0 && _objVal != null)
            {
                // Same key:value mapping as the snapshot formatter, but a null value skips it and
                // an empty mapped text gets no default.
                string strVal = _objVal.ToString();
                _strExtraFlag = _strExtraFlag.Replace('；', ';').Replace('：', ':');
                string[] arrExtraFlag = _strExtraFlag.Split(';');
                Dictionary<string, string> dicExtraFlag = new Dictionary<string, string>();
                if (arrExtraFlag.Length > 0)
                {
                    foreach (var itvalue in arrExtraFlag)
                    {
                        string[] arrValue = itvalue.Split(':');
                        if (arrValue.Length == 2)
                        {
                            if (!dicExtraFlag.ContainsKey(arrValue[0].ToLower()))
                            {
                                dicExtraFlag.Add(arrValue[0].ToLower(), arrValue[1]);
                            }
                        }
                    }
                }
                if (dicExtraFlag.ContainsKey(strVal.ToLower()))
                {
                    _objVal = dicExtraFlag[strVal.ToLower()];
                }
            }
            else if (string.Equals(_strdataType, "System.Double", StringComparison.CurrentCultureIgnoreCase))
            {
                string strVal = _objVal == null ? "" : _objVal.ToString();
                if (_objVal == null || string.IsNullOrWhiteSpace(strVal))
                {
                    // Missing or blank numbers return DBNull.Value.
                    return System.DBNull.Value;
                }
                if (_strExtraFlag.Length > 0)
                {
                    double num = 0.0;
                    if (double.TryParse(strVal, out num))
                    {
                        // Formatting applies only when the text parses; otherwise the original
                        // value is kept.
                        _objVal = num.ToString(_strExtraFlag);
                    }
                }
            }
            else if (string.Equals(_strdataType, "System.Int64", StringComparison.CurrentCultureIgnoreCase))
            {
                string strVal = _objVal == null ? "" : _objVal.ToString();
                if (_objVal == null || string.IsNullOrWhiteSpace(strVal))
                {
                    // Missing or blank integers return DBNull.Value.
                    return System.DBNull.Value;
                }
                if (_strExtraFlag.Length > 0)
                {
                    int num = 0;
                    if (int.TryParse(strVal, out num))
                    {
                        // The Int64 type is parsed as int before formatting with ExtraFlag.
                        _objVal = num.ToString(_strExtraFlag);
                    }
                }
            }
            else if (string.Equals(_strdataType, "System.Boolean", StringComparison.CurrentCultureIgnoreCase))
            {
                string strVal = _objVal.ToString();
                bool boolColValue = CommonFunction.ConvertToBool(strVal);
                _objVal = boolColValue;
            }
            //支持Excel公式：dataType含“公式”，ExtraFlag为“公式格式_参数1_参数2”，各参数后追加当前行号
            else if (_strdataType.Contains("公式"))
            {
                // Splitting on underscore gives the composite format string first and a cell
                // prefix in each further part.
                string[] arrFormateWithParam = _strExtraFlag.Split('_');
                if (arrFormateWithParam.Length < 1)
                {
                    return "";
                }
                if (arrFormateWithParam.Length == 1)
                {
                    // A single part is used as it stands, with no row number added.
                    _objVal = arrFormateWithParam[0];
                }
                else
                {
                    string format = arrFormateWithParam[0];
                    string[] paramsPre = arrFormateWithParam.Skip(1).ToArray();
                    // Each parameter gets the sheet row appended: "B" on row 5 becomes "B5".
                    var paramsAfter = paramsPre.Select(o => o + _iRowIndex).ToArray();
                    // For example, ExtraFlag "=SUM({0}:{1})_B_D" on row 5 gives =SUM(B5:D5).
                    _objVal = string.Format(format, paramsAfter);
                }
            }
            // Types without a branch return the value unchanged, so unlike the snapshot formatter
            // no default text is applied.
            return _objVal;
        }
        #endregion

        #endregion

    }
}
