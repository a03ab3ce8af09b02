/*
 * Moves data between Excel workbooks and the application's object and graph types. Writing uses
 * Excel automation; reading uses NPOI. Signature requests and write-back requests are both reduced
 * to a map from cell address or shape name to value. WriteCellInfo takes that map, opens the file
 * in a hidden Excel instance, writes the first sheet, saves, and kills the process. Graph export
 * builds a workbook from an optional template, then writes a column-name row and one row per node
 * in depth-first order with dotted serial numbers, translating values through the static
 * m_dictMapEnum, which _ExprotExcel resets and _SetExcelColumns fills before any row is written.
 * The reading methods turn a sheet into a DataTable, or into one object per row keyed by 1-based
 * column number.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;

using Microsoft.Office.Interop.Excel;

using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

using Briteza.Base.FormsEx;
using Briteza.Base.Object;
using Briteza.Base.DataHandler;

namespace Briteza.Integration.Office
{
    public partial class ExcelHelper
    {
        /// <summary>
        /// Passed wherever an Excel interop call takes an optional argument that should keep its
        /// default.
        /// </summary>
        private static object missing = Missing.Value;

        #region 成员

        /// <summary>
        /// 属性值映射（内部属性名 -> 值映射），输出时用于替换单元格的值
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> m_dictMapEnum;
        #endregion

        /// <summary>
        /// 写签名信息
        /// </summary>
        /// <param name="_strPathFile">文件路径</param>
        /// <param name="_lstSignature">签名列表（带出上次输出的WriteLocation）</param>
        public static void WriteSignatureInfo(string _strPathFile, IList<BritezaObject> _lstSignature)
        {
            try
            {
                // Style per lower-cased cell key. Only the first signature that names a key sets
                // its style; the ContainsKey checks skip later ones.
                Dictionary<string, System.Drawing.Font> dicCellFont = new Dictionary<string, System.Drawing.Font>();
                Dictionary<string, System.Drawing.Color> dicCellColor = new Dictionary<string, Color>();

                // Collects cell key -> value for every signature of the file, so the whole file is
                // written in one Excel session.
                BritezaObject objCellKey2WriteValue = new BritezaObject();

                // When two signatures share a location, the later SetPropVal call for that key is
                // the one made last.
                foreach (BritezaObject objSignature in _lstSignature)
                {
                    // Locations are lower-cased, so B3 and b3 share one key in the value, font and
                    // colour maps; WriteCellInfo's address test ignores case, so lower case still
                    // matches.
                    string strNameLocation = objSignature.GetPropVal("NameLocation").ToLower();
                    string strTimeLocation = objSignature.GetPropVal("TimeLocation").ToLower();

                    //是否用模板的颜色字体
                    bool blnIsUseTemplateFont = CommonFunction.ConvertToBool(objSignature.GetPropVal("UseTemplateFont"));

                    System.Drawing.Font cellFont;
                    Color cellColor;
                    // Parses the Font property into a font and a colour. When cellFont comes back
                    // null, no style is recorded for this signature and the template's formatting
                    // stays.
                    FontColorHelper.String2FontColor(objSignature.GetPropVal("Font"), out cellFont, out cellColor);

                    //签章姓名
                    if (!string.IsNullOrEmpty(strNameLocation))
                    {
                        // A picture path, when defined, wins over the text content. WriteCellInfo
                        // inserts it as a picture only if the path names an existing file;
                        // otherwise the path is written as plain text.
                        if (objSignature.IsPropDefine("*SignPicturePathFile"))
                        {
                            objCellKey2WriteValue.SetPropVal(strNameLocation, objSignature.GetPropVal("*SignPicturePathFile"));
                        }
                        else
                        {
                            objCellKey2WriteValue.SetPropVal(strNameLocation, objSignature.GetPropVal("SignContent"));
                        }

                        // Style is recorded only when the signature does not ask to keep the
                        // template's font and colour.
                        if (!blnIsUseTemplateFont && cellFont != null)
                        {
                            if (!dicCellFont.ContainsKey(strNameLocation))
                            {
                                dicCellFont.Add(strNameLocation, cellFont);
                            }
                            if (!dicCellColor.ContainsKey(strNameLocation))
                            {
                                dicCellColor.Add(strNameLocation, cellColor);
                            }
                        }
                    }

                    //签章时间
                    if (!string.IsNullOrEmpty(strTimeLocation))
                    {
                        // The time cell gets only a colour entry, so it keeps the template's font
                        // name even when a font is configured.
                        objCellKey2WriteValue.SetPropVal(strTimeLocation, objSignature.GetPropVal("TimeContent"));

                        if (!blnIsUseTemplateFont && cellFont != null)
                        {
                            if (!dicCellColor.ContainsKey(strTimeLocation))
                            {
                                dicCellColor.Add(strTimeLocation, cellColor);
                            }
                        }
                    }
                }

                // Passes both style maps; keys without an entry keep the cell's existing
                // formatting.
                WriteCellInfo(_strPathFile, objCellKey2WriteValue, dicCellFont, dicCellColor);
            }
            catch (Exception e)
            {
                // Only the message of the inner exception is carried into the new one, prefixed to
                // mark a signing failure.
                throw new Exception("Excel签名失败:" + e.Message);
            }
        }

        /// <summary>
        /// Builds write location -&gt; value from the write-back graph. Each config with
        /// MatchClass, MatchProp and WriteLocation all set looks for the first node whose entity
        /// type or relation lType equals MatchClass, ignoring case. Example: config
        /// {MatchClass=Pipe, MatchProp=len, WriteLocation=C5} and a first Pipe entity with len=12
        /// yields C5=12.
        /// </summary>
        private static BritezaObject _ConvertWriteInfo2FileInfo(IList<BritezaGraphNode> _lstNodeWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            BritezaObject objFileWriteInfo = new BritezaObject();
            foreach (var fileCfg in _lstFileWriteCfg)
            {
                string strMatchClass = fileCfg.GetPropVal("MatchClass");
                string strMatchProp = fileCfg.GetPropVal("MatchProp");
                string strWriteLocation = fileCfg.GetPropVal("WriteLocation");

                // A config missing any of the three settings is skipped rather than raising.
                if (string.IsNullOrEmpty(strMatchClass) || string.IsNullOrEmpty(strMatchProp) || string.IsNullOrEmpty(strWriteLocation))
                {
                    continue;
                }

                string strPropVal = "";
                bool blnIsFindMatch = false;
                // On each node the entity is tested before the relation, so a node whose entity
                // matches never has its relation read.
                foreach (var nodeWriteInfo in _lstNodeWriteInfo)
                {
                    //恰好是实体
                    if (nodeWriteInfo.entity != null && string.Equals(strMatchClass, nodeWriteInfo.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //并且有匹配的属性
                        if (nodeWriteInfo.entity.IsPropDefine(strMatchProp))
                        {
                            blnIsFindMatch = true;
                            strPropVal = nodeWriteInfo.entity.GetPropVal(strMatchProp);
                        }
                        // The search stops at the first node of the class even when it lacks
                        // MatchProp, so later nodes of that class are never consulted.
                        break;
                    }
                    //恰好是关系
                    else if (nodeWriteInfo.relation != null && string.Equals(strMatchClass, nodeWriteInfo.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //并且有匹配的属性
                        if (nodeWriteInfo.relation.IsPropDefine(strMatchProp))
                        {
                            blnIsFindMatch = true;
                            strPropVal = nodeWriteInfo.relation.GetPropVal(strMatchProp);
                        }
                        break;
                    }
                }

                //命中则设置反写属性
                if (blnIsFindMatch)
                {
                    // A config with no match writes nothing, so that cell keeps its current
                    // content.
                    objFileWriteInfo.SetPropVal(strWriteLocation, strPropVal);
                }
            }
            return objFileWriteInfo;
        }


        /// <summary>
        /// 关闭Excel进程
        /// </summary>
        /// <param name="app"></param>
        private static void _KillExcelProcess(Microsoft.Office.Interop.Excel.Application app)
        {
            // Called after Quit to end the process that owns this instance's main window; a null
            // application is ignored.
            if (app == null) return;

            // Any failure here is swallowed, for example the process having already exited after
            // Quit, so the finally blocks that call this never throw from it.
            try
            {
                int nProcessId = 0;
                // Hwnd is the Excel application window handle. The Win32 call writes the id of the
                // process that created that window into nProcessId.
                GetWindowThreadProcessId(new IntPtr(app.Hwnd), out nProcessId);
                System.Diagnostics.Process.GetProcessById(nProcessId).Kill();
            }
            catch { }
        }

        #region DLL声明
        /// <summary>
        /// Win32 function that returns a window's thread id and, through the out parameter, the id
        /// of the process that owns the window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int ProcessId);
        #endregion

        #region 通用反写
        /// <summary>
        /// 反写文件
        /// </summary>
        /// <param name="_strPathFile">文件路径</param>
        /// <param name="_lstWriteInfo">反写图</param>
        /// <param name="_lstFileWriteCfg">反写框架配置</param>
        public static void WriteCommonInfo(string _strPathFile, IList<BritezaGraphNode> _lstWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            try
            {
                // Matching runs first. An empty result still opens, saves and closes the file.
                var objFileWriteInfo = _ConvertWriteInfo2FileInfo(_lstWriteInfo, _lstFileWriteCfg);
                WriteCellInfo(_strPathFile, objFileWriteInfo, null, null);
            }
            catch (Exception e)
            {
                // The message prefix marks a write-back failure; only the inner message is kept.
                throw new Exception("Excel反写失败:" + e.Message);
            }
        }
        #endregion 通用反写

        #region 导出Excel


        /// <summary>
        /// Validates the graph and config, then exports. When the config key's usetemplate is "1",
        /// the export goes onto a copy of a template from the report subfolder of the app template
        /// path; otherwise it goes onto a new blank workbook. The config key holds sheet settings
        /// (usetemplate, templatename, beginrow); the config values are the column definitions.
        /// </summary>
        public static void ExprotGraph2Excel(string _strPathFile, BritezaGraph _graphResult, KeyValuePair<BritezaObject, IList<BritezaObject>> _config)
        {
            try
            {
                if (_graphResult == null)
                {
                    throw new Exception("输出数据为空！");
                }

                // The checks run in order: null graph, then null key or list, then empty list.
                // Each raises its own message.
                if (_config.Key == null || _config.Value == null)
                {
                    throw new Exception("输出配置有误！");
                }

                if (_config.Value.Count == 0)
                {
                    throw new Exception("输出配置为空！");
                }

                if (_config.Key.GetPropVal("usetemplate") == "1")
                {
                    string strModelDir = Briteza.Base.Configuration.SinglePathMgr.GetInstance().GetTemplatePath_App() + "\\report";
                    // If templatename is rooted, Path.Combine returns it unchanged; otherwise it
                    // is resolved under the report folder.
                    string strModelPath = System.IO.Path.Combine(strModelDir, _config.Key.GetPropVal("templatename"));

                    // A missing template is an error, not a silent fallback to a blank workbook.
                    if (File.Exists(strModelPath))
                    {
                        //模板路径仅包括文件夹名与文件名,相对路径时是相对Excel路径
                        _ExprotExcel(strModelPath, _strPathFile, _graphResult, _config);
                    }
                    else
                    {
                        throw new Exception(string.Format("模板文件丢失，请检查路径\r\n{0}！", strModelPath));
                    }
                }
                else
                {
                    _ExprotExcel(null, _strPathFile, _graphResult, _config);
                }
            }
            catch
            {
                // Rethrows unchanged, keeping the original stack trace.
                throw;
            }
        }

        #region 辅助方法
        /// <summary>
        /// 写单元格信息：键为单元格位置（如b3，第一个工作表）或文本框名称，值为内容或签名图片文件
        /// </summary>
        /// <param name="_strPathFile">文件路径</param>
        /// <param name="_objCellKey2WriteValue">单元格位置/文本框名称 -> 值</param>
        /// <param name="_dicCellFont">字体配置</param>
        /// <param name="_dicCellColor">颜色配置</param>
        public static void WriteCellInfo(string _strPathFile, BritezaObject _objCellKey2WriteValue, Dictionary<string, System.Drawing.Font> _dicCellFont, Dictionary<string, Color> _dicCellColor)
        {
            // Each call starts a separate hidden Excel instance with alerts off so Save is not
            // held up by prompts. The instance is quit and killed in finally even when opening or
            // writing fails.
            Microsoft.Office.Interop.Excel.Application appExcel = new Microsoft.Office.Interop.Excel.Application();
            appExcel.Visible = false;
            appExcel.DisplayAlerts = false;
            try
            {
                Workbook book = appExcel.Workbooks.Open(_strPathFile);
                // Only the first worksheet is written; Sheets is 1-based.
                Worksheet sheet = book.Sheets[1];
                foreach (string strCellKey in _objCellKey2WriteValue.GetPropNames())
                {
                    string strValue = _objCellKey2WriteValue.GetPropVal(strCellKey);
                    // A key of one to three letters followed by digits, in any case, is treated as
                    // a cell address, e.g. b3 or AB12. Anything else, such as Signer1, is looked
                    // up as a shape name.
                    if (Regex.IsMatch(strCellKey, "^[A-Z]{1,3}[0-9]+$", RegexOptions.IgnoreCase))
                    {
                        _WriteInfo_Cell(sheet, sheet.Range[strCellKey, missing], strValue, strCellKey, _dicCellFont, _dicCellColor);
                        continue;
                    }
                    //不是单元格位置则找同名文本框
                    foreach (Microsoft.Office.Interop.Excel.Shape shape in sheet.Shapes)
                    {
                        // Every shape whose name equals the key, ignoring case, is written, so
                        // shapes sharing a name all receive the value. A key that matches no shape
                        // writes nothing.
                        if (string.Equals(shape.Name, strCellKey, StringComparison.CurrentCultureIgnoreCase))
                        {
                            _WriteInfo_TextBox(sheet, sheet.Shapes.Range[shape.Name], strValue, strCellKey, _dicCellFont, _dicCellColor);
                        }
                    }
                }
                // The workbook is saved in place; Close(false) then discards nothing further.
                book.Save();
                book.Close(false, missing, missing);
            }
            finally
            {
                appExcel.Quit();
                _KillExcelProcess(appExcel);
            }
        }

        /// <summary>
        /// Writes one cell. A value naming an existing file is inserted as a picture at the cell;
        /// anything else becomes the cell value, with the optional font name and colour.
        /// </summary>
        private static void _WriteInfo_Cell(Worksheet _sheet, Microsoft.Office.Interop.Excel.Range _range, string _strPicPathFileOrCellValue, string _strCellKey, Dictionary<string, System.Drawing.Font> _dicCellFont, Dictionary<string, Color> _dicCellColor)
        {
            if (File.Exists(_strPicPathFileOrCellValue))
            {
                // Pictures.Insert places the image at the current selection, so the target cell is
                // selected first.
                _range.Select();
                ((Microsoft.Office.Interop.Excel.Pictures)(_sheet.Pictures(missing))).Insert(_strPicPathFileOrCellValue, missing);
            }
            else
            {
                // Only the font name and colour are taken from the configured style; size and
                // other attributes are left as they are.
                _range.Value = _strPicPathFileOrCellValue;

                //有配置颜色字体
                if (_dicCellFont != null && _dicCellFont.ContainsKey(_strCellKey))
                {
                    _range.Font.Name = _dicCellFont[_strCellKey].Name;
                }

                if (_dicCellColor != null && _dicCellColor.ContainsKey(_strCellKey))
                {
                    // Excel's Font.Color takes a Win32 colour integer, so ToWin32 packs R, G and B
                    // into one int; pure red (255,0,0) becomes 255.
                    _range.Font.Color = ColorTranslator.ToWin32(_dicCellColor[_strCellKey]);
                }
            }
        }

        /// <summary>
        /// Text-box counterpart. An existing file fills the shape as a picture; any other value is
        /// written as the shape's text, and only the configured font name is applied.
        /// </summary>
        private static void _WriteInfo_TextBox(Worksheet _sheet, ShapeRange _shapeRange, string _strPicPathFileOrCellValue, string _strCellKey, Dictionary<string, System.Drawing.Font> _dicCellFont, Dictionary<string, Color> _dicCellColor)
        {
            if (File.Exists(_strPicPathFileOrCellValue))
            {
                _shapeRange.Fill.UserPicture(_strPicPathFileOrCellValue);
            }
            else
            {
                _shapeRange.TextFrame2.TextRange[-1, -1].Text = _strPicPathFileOrCellValue;
                //有配置颜色字体
                if (_dicCellFont != null && _dicCellFont.ContainsKey(_strCellKey))
                {
                    _shapeRange.TextFrame2.TextRange.Font.Name = _dicCellFont[_strCellKey].Name;
                }
            }
        }

        #endregion 辅助方法

        /// <summary>
        /// Excel导出
        /// </summary>
        /// <param name="_strModelPath">模板路径</param>
        /// <param name="_strPathFile">结果输出路径</param>
        /// <param name="_graphResult">图结果</param>
        /// <param name="_config">配置</param>
        private static void _ExprotExcel(string _strModelPath, string _strPathFile, BritezaGraph _graphResult, KeyValuePair<BritezaObject, IList<BritezaObject>> _config)
        {
            WaitHelper waitHelper = new WaitHelper();
            // Rebuilt for each export. _SetExcelColumns fills it, and both row writers read it, so
            // it must be reset before the columns are set.
            m_dictMapEnum = new Dictionary<string, Dictionary<string, string>>();
            Microsoft.Office.Interop.Excel.Application appExcel = null;

            try
            {
                waitHelper.ResetMsg("请稍候，正在输出到Excel...");
                waitHelper.SetMax(100);
                waitHelper.SetMin(0);
                waitHelper.AutoScroll(100, 50);

                appExcel = new Microsoft.Office.Interop.Excel.Application();
                appExcel.Visible = false;
                appExcel.DisplayAlerts = false;

                Workbook book;
                // Adding from a template path creates a new workbook based on the template,
                // leaving the template file itself unchanged.
                if (string.IsNullOrEmpty(_strModelPath))
                {
                    book = appExcel.Workbooks.Add(Missing.Value);
                }
                else
                {
                    book = appExcel.Workbooks.Add(_strModelPath);
                }

                // Used only for the progress message.
                int nIndex = 1;
                foreach (BritezaGraphNode node in _graphResult.roots)
                {//一个工作簿代表一个项目

                    waitHelper.ResetMsg(string.Format("请稍候，正在输出到Excel...{0}/{1}", nIndex, _graphResult.roots.Count));

                    // The first sheet is copied in front of itself. The untouched copy becomes
                    // Sheets[1] while this variable still refers to the original, which is renamed
                    // and filled. The copy is deleted before saving when more than one sheet
                    // exists.
                    Worksheet sheet = book.Sheets[1];
                    sheet.Copy(sheet, Type.Missing);
                    // The sheet is named after the root entity's key string.
                    sheet.Name = node.entity.GetKeyString();

                    // beginrow must parse as an integer; otherwise int.Parse throws and the export
                    // fails with that message.
                    int nHeaderRowIndex = int.Parse(_config.Key.GetPropVal("beginrow"));
                    Dictionary<string, BritezaObject> dictColumnCfg = new Dictionary<string, BritezaObject>();
                    // Fills dictColumnCfg and m_dictMapEnum, and writes headers when no template
                    // is used.
                    _SetExcelColumns(!string.IsNullOrEmpty(_strModelPath), _config, nHeaderRowIndex, ref dictColumnCfg, ref sheet);

                    // Column names go one row above beginrow. For example, beginrow 3 puts them on
                    // row 2 and the first data row on row 3, so beginrow must be at least 2.
                    int nRow = nHeaderRowIndex - 1;

                    int nRowNoIndex = 1;

                    int nColIndex = 0;
                    // Columns are numbered 1..n in dictionary enumeration order, not by each
                    // config's column letter.
                    foreach (KeyValuePair<string, BritezaObject> pair in dictColumnCfg)
                    {
                        nColIndex++;
                        sheet.Cells[nRow, nColIndex] = pair.Key;
                    }
                    nRow++;

                    //根节点事实上实体就一个，关系集合一个，但这里主要是防止要导出的图没有大图的情况
                    foreach (BritezaGraphNode obj in _graphResult.roots)
                    {
                        // Each root fills one row, and its descendants follow directly beneath it.
                        int nActualColIndex = 0;

                        foreach (KeyValuePair<string, BritezaObject> pair in dictColumnCfg)
                        {
                            nActualColIndex++;

                            BritezaObject objCfg = pair.Value;

                            // The trimmed, lower-cased innername is both the property looked up
                            // and the key into m_dictMapEnum.
                            string strInnerPropName = objCfg.GetPropVal("innername").Trim().ToLower();
                            string strDefault = objCfg.GetPropVal("default");

                            // islink selects the source: "0" means entity, "1" means relation, and
                            // any other value means a serial-number column.
                            string strTargetNodeType = objCfg.GetPropVal("islink").Trim().ToLower();

                            //类型为实体
                            if (strTargetNodeType == "0")
                            {
                                // Uses the entity value, or the column default only when the
                                // property is not defined; a defined but empty value stays empty.
                                sheet.Cells[nRow, nActualColIndex] = obj.entity.IsPropDefine(strInnerPropName) ? obj.entity.GetPropVal(strInnerPropName) : strDefault;
                            }
                            //类型为关系
                            else if (strTargetNodeType == "1")
                            {
                                if (obj.relation != null)
                                {
                                    sheet.Cells[nRow, nActualColIndex] = obj.relation.IsPropDefine(strInnerPropName) ? obj.relation.GetPropVal(strInnerPropName) : strDefault;
                                }
                                else
                                {
                                    // With no relation on the root the cell is written blank, not
                                    // with the default.
                                    sheet.Cells[nRow, nActualColIndex] = "";
                                }
                            }
                            //序号
                            else
                            {
                                // The leading apostrophe makes Excel keep the serial as text.
                                sheet.Cells[nRow, nActualColIndex] = "'" + nRowNoIndex.ToString();
                            }

                            //处理与值映射，避免需要再次修改模板
                            if (m_dictMapEnum.ContainsKey(strInnerPropName))
                            {
                                // The mapping reads the cell's displayed text back, so it applies
                                // to whatever was written, defaults included. For example, with
                                // map {1 -> Yes} a cell showing 1 becomes Yes; values absent from
                                // the map stay.
                                var map = m_dictMapEnum[strInnerPropName];
                                string val = ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[nRow, nActualColIndex]).Text;
                                if (!string.IsNullOrEmpty(val) && map.ContainsKey(val))
                                {
                                    sheet.Cells[nRow, nActualColIndex] = map[val];
                                }
                            }
                        }

                        // Advance past the root row before its children are written.
                        nRow++;

                        //当前项目递归各节点
                        _RecursiveDataRow("'" + nRowNoIndex.ToString(), obj, dictColumnCfg, nHeaderRowIndex, ref sheet, ref nRow);

                        // Serial numbers count roots: 1, 2, 3 and so on.
                        nRowNoIndex++;
                    }

                    // The break below means only the first root gets a sheet, while the inner loop
                    // writes all roots on that sheet.
                    nIndex++;

                    //只取第一个工程导出
                    break;
                }

                waitHelper.Finish();

                // Removes the template copy made before filling, leaving the filled sheet.
                if (book.Sheets.Count > 1)
                {
                    Worksheet sheetDelete = book.Sheets[1];
                    sheetDelete.Delete();
                }

                book.SaveAs(_strPathFile, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                // Each sheet's COM wrapper is released before the workbook is closed.
                foreach (object sht in book.Sheets)
                {
                    if (sht != null && System.Runtime.InteropServices.Marshal.IsComObject(sht))
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sht);
                    }
                }

                book.Close(false, Missing.Value, Missing.Value);
            }
            catch (Exception e)
            {
                // Any failure surfaces with the export prefix and only the inner message.
                throw new Exception("导出Excel出错！错误原因：" + e.Message);
            }
            finally
            {
                // Finish is repeated here so the progress display closes on error as well.
                waitHelper.Finish();
                if (appExcel != null) appExcel.Quit();
                // Quit, then kill, mirroring WriteCellInfo's cleanup.
                _KillExcelProcess(appExcel);
            }
        }

        /// <summary>
        /// Fills the column config keyed by display name. Without a template it also writes each
        /// display name at its configured column letter on beginrow, vertically centred. A repeated
        /// display name makes Dictionary.Add throw, as does a repeated innername among mapped
        /// columns.
        /// </summary>
        private static void _SetExcelColumns(bool _isUseModel, KeyValuePair<BritezaObject, IList<BritezaObject>> _config, int _beginRow, ref Dictionary<string, BritezaObject> _dictColumnCfg, ref Worksheet _wSheet)
        {
            if (!_isUseModel)
            {
                foreach (BritezaObject obj in _config.Value)
                {
                    string strDispName = obj.GetPropVal("displayname");
                    _dictColumnCfg.Add(strDispName, obj);

                    string strcolName = obj.GetPropVal("column").ToUpper();
                    // The address is built from the column letter and row, e.g. column "c" and
                    // beginRow 3 give C3.
                    Microsoft.Office.Interop.Excel.Range header = _wSheet.Range[strcolName + _beginRow.ToString(), missing];
                    header.Value = strDispName;
                    header.VerticalAlignment = XlVAlign.xlVAlignCenter;

                    if (!string.IsNullOrEmpty(obj.GetPropVal("map")))
                    {
                        // Only the data-value dictionary from the split is stored, keyed by
                        // trimmed, lower-cased innername to match the row writers' lookup.
                        StringSplitMegerHelper.SplitMapText(obj.GetPropVal("map"), out Dictionary<string, string> dictMapDataVal, out Dictionary<string, string> dictMapCustomVal);
                        m_dictMapEnum.Add(obj.GetPropVal("innername").Trim().ToLower(), dictMapDataVal);
                    }
                }
            }
            else
            {
                foreach (BritezaObject obj in _config.Value)
                {
                    string strDispName = obj.GetPropVal("displayname");
                    // With a template the headers are already in the file, so only the config and
                    // maps are collected.
                    _dictColumnCfg.Add(strDispName, obj);

                    if (!string.IsNullOrEmpty(obj.GetPropVal("map")))
                    {
                        StringSplitMegerHelper.SplitMapText(obj.GetPropVal("map"), out Dictionary<string, string> dictMapDataVal, out Dictionary<string, string> dictMapCustomVal);
                        m_dictMapEnum.Add(obj.GetPropVal("innername").Trim().ToLower(), dictMapDataVal);
                    }
                }
            }
        }

        /// <summary>
        /// 从根节点开始递归一棵树
        /// </summary>
        /// <param name="_lastIndex">上层序号</param>
        /// <param name="_node">当前节点</param>
        /// <param name="_dictColumnCfg">列配置，配置是有序的，相当于用户指定的输出结果的列</param>
        /// <param name="_beginRow">起始行</param>
        /// <param name="_wSheet">工作表</param>
        /// <param name="_rowIndex">当前行号</param>
        private static void _RecursiveDataRow(string _lastIndex, BritezaGraphNode _node, Dictionary<string, BritezaObject> _dictColumnCfg, int _beginRow, ref Worksheet _wSheet, ref int _rowIndex)
        {
            //已是最后子节点
            if (_node.children.Count < 1) return;

            //本层节点里的各个序号
            int nRowNoInner_Relative = 1;

            // Depth-first pre-order: each child takes the next row, then its own subtree, through
            // the shared _rowIndex. Serials extend the parent's, so under '1 the children are '1.1
            // and '1.2 and a grandchild is '1.1.1.
            foreach (BritezaGraphNode obj in _node.children)
            {
                // Columns are numbered the same way as the root row, so child values line up under
                // the same headers.
                int nActualColIndex = 0;
                foreach (KeyValuePair<string, BritezaObject> pair in _dictColumnCfg)//每行的列数，即TAB数
                {
                    nActualColIndex++;

                    BritezaObject objCfg = pair.Value;

                    string strInnerPropName = objCfg.GetPropVal("innername").Trim().ToLower();
                    string strDefault = objCfg.GetPropVal("default");

                    string strTargetNodeType = objCfg.GetPropVal("islink").Trim().ToLower();

                    //类型为实体
                    if (strTargetNodeType == "0")
                    {
                        // Unlike the root row, an empty or undefined value here falls back to the
                        // default.
                        _wSheet.Cells[_rowIndex, nActualColIndex] = string.IsNullOrEmpty(obj.entity.GetPropVal(strInnerPropName)) ? strDefault : obj.entity.GetPropVal(strInnerPropName);
                    }
                    //类型为关系
                    else if (strTargetNodeType == "1")
                    {
                        // With no relation the cell is left untouched rather than blanked.
                        if (obj.relation != null)
                        {
                            _wSheet.Cells[_rowIndex, nActualColIndex] = string.IsNullOrEmpty(obj.relation.GetPropVal(strInnerPropName)) ? strDefault : obj.relation.GetPropVal(strInnerPropName);
                        }
                    }
                    //序号
                    else
                    {
                        // _lastIndex already carries the apostrophe, so nested serials also stay
                        // text.
                        _wSheet.Cells[_rowIndex, nActualColIndex] = _lastIndex + "." + nRowNoInner_Relative;
                    }

                    //处理与值映射，避免需要再次修改模板
                    if (m_dictMapEnum.ContainsKey(strInnerPropName))
                    {
                        var map = m_dictMapEnum[strInnerPropName];
                        // Same read-back mapping as for the root row.
                        string val = ((Microsoft.Office.Interop.Excel.Range)_wSheet.Cells[_rowIndex, nActualColIndex]).Text;
                        if (!string.IsNullOrEmpty(val) && map.ContainsKey(val))
                        {                            
                            _wSheet.Cells[_rowIndex, nActualColIndex] =map[val];
                        }
                    }
                }

                //一行结束后，同级节点移动至下一行
                _rowIndex++;

                //递归子节点
                _RecursiveDataRow(_lastIndex + "." + nRowNoInner_Relative, obj, _dictColumnCfg, _beginRow, ref _wSheet, ref _rowIndex);

                //本层遍历下一节点
                nRowNoInner_Relative++;
            }
        }
        #endregion 导出Excel

        #region 工具方法

        /// <summary>
        /// 取出字符串中的数字
        /// </summary>
        /// <param name="_strName">字符串</param>
        private static int GetNumbersFromStr(string _strName)
        {
            // Strips every letter, ignoring case, and parses the rest: B3 gives 3, while AB gives
            // -1 because the empty remainder fails to parse.
            string strNO = System.Text.RegularExpressions.Regex.Replace(_strName, "[A-Z]", "", RegexOptions.IgnoreCase);
            int nResult;
            if (int.TryParse(strNO, out nResult))
            {
                return nResult;
            }

            return -1;
        }

        /// <summary>
        /// 列标号转换为数字,A->1,AA->27,xxx
        /// </summary>
        /// <param name="_strName">A,AA,xxx</param>
        /// <returns></returns>
        public static int Letter2Number(string _strName)
        {
            // Removes digits so a full address also works, e.g. B3 gives 2. With no letters at
            // all, the input is parsed as a number, or 0 if parsing fails.
            string colChars = System.Text.RegularExpressions.Regex.Replace(_strName, "[0-9]", "", RegexOptions.IgnoreCase);
            int colIndex = 0;
            if (colChars.Length == 0)
            {
                int.TryParse(_strName, out colIndex);
                return colIndex;
            }
            colChars = colChars.ToUpper();
            //26进制转10进制
            for (int i = 0; i < colChars.Length; i++)
            {
                if (colChars[i] >= 'A' && colChars[i] <= 'Z')
                {
                    // Base 26 with A=1: AA = 1*26 + 1 = 27 and AZ = 1*26 + 26 = 52. Characters
                    // outside A to Z add nothing but still count toward place value.
                    colIndex += (colChars[i] - 'A' + 1) * (int)Math.Pow(26, colChars.Length - 1 - i);
                }
            }
            return colIndex;
        }
        #endregion 工具方法

        #region 导出Data
        /// <summary>
        /// Excel文件转换为DataTable
        /// </summary>
        /// <param name="_fileName">Excel文件(含路径)</param>
        /// <param name="_sheetName">分页名称</param>
        /// <param name="_isFirstRowColumn">是否将第一行设置为列名</param>
        /// <returns></returns>
        public static System.Data.DataTable ExcelToDataTable(string _fileName, string _sheetName, bool _isFirstRowColumn)
        {
            ISheet sheet = null;
            System.Data.DataTable data = new System.Data.DataTable();
            int startRow = 0;
            try
            {
                IWorkbook workBook;
                // The file name chooses the NPOI model: a name containing .xlsx after its first
                // character opens as XSSF; any other opens as HSSF.
                FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
                if (_fileName.ToLower().IndexOf(".xlsx") > 0) // 2007版本
                    workBook = new XSSFWorkbook(fs);
                else // 2003版本
                    workBook = new HSSFWorkbook(fs);


                // A named sheet that does not exist falls back to the first sheet rather than
                // failing.
                if (!string.IsNullOrWhiteSpace(_sheetName))
                {
                    sheet = workBook.GetSheet(_sheetName);
                    if (sheet == null)
                    {
                        sheet = workBook.GetSheetAt(0);
                    }
                }
                else
                {
                    sheet = workBook.GetSheetAt(0);
                }

                if (sheet != null)
                {
                    IRow firstRow = sheet.GetRow(sheet.FirstRowNum);
                    // LastCellNum is one past the last cell index of the first row. It fixes the
                    // column count for every row, so cells further right in later rows are not
                    // read.
                    int cellCount = firstRow.LastCellNum;

                    //数据从哪一行开始，默认第一行为列名
                    if (_isFirstRowColumn)
                    {
                        for (int j = firstRow.FirstCellNum; j < cellCount; ++j)
                        {
                            ICell cell = firstRow.GetCell(j);
                            if (cell != null)
                            {
                                string cellValue = "";
                                //获取cell 的类型 
                                if (cell.CellType == CellType.Numeric)
                                {
                                    // Date-formatted numeric headers become the DateTime's string
                                    // form.
                                    if (DateUtil.IsCellDateFormatted(cell))
                                    {
                                        cellValue = cell.DateCellValue.ToString();
                                    }
                                    else
                                    {
                                        cellValue = cell.NumericCellValue.ToString();
                                    }
                                }
                                else if (cell.CellType == CellType.Blank)
                                {
                                    continue;
                                }
                                else if (cell.CellType == CellType.Formula)
                                {
                                    // Formula headers are evaluated; a non-numeric result uses its
                                    // string value.
                                    var evaluator = workBook.GetCreationHelper().CreateFormulaEvaluator();
                                    CellValue formulaValue = evaluator.Evaluate(cell);
                                    cellValue = formulaValue.CellType == CellType.Numeric ? formulaValue.NumberValue.ToString() : formulaValue.StringValue;
                                }
                                else
                                {
                                    cellValue = cell.StringCellValue;
                                }

                                if (!string.IsNullOrEmpty(cellValue))
                                {
                                    // Padding keeps data cell j in column j. For example, with
                                    // header text at cells 0 and 2 and cell 1 blank, the columns
                                    // are A, an unnamed column, then C. Repeated header text makes
                                    // Columns.Add throw.
                                    DataColumn column = new DataColumn(cellValue);
                                    while (data.Columns.Count < j) data.Columns.Add(new DataColumn());   //无列名的单元格占一列，数据列与单元格号对齐
                                    data.Columns.Add(column);
                                }
                            }
                        }
                        while (data.Columns.Count < cellCount) data.Columns.Add(new DataColumn());
                        // Data starts on the row after the header.
                        startRow = sheet.FirstRowNum + 1;
                    }
                    else
                    {
                        for (int j = 0; j < cellCount; ++j)
                        {
                            data.Columns.Add(new DataColumn());
                        }
                        // Without a header, every row, the first included, is data, and columns
                        // get DataTable's default names.
                        startRow = sheet.FirstRowNum;
                    }

                    //填数据
                    int rowCount = sheet.LastRowNum;
                    // LastRowNum is inclusive, hence the <= comparison.
                    for (int i = startRow; i <= rowCount; ++i)
                    {
                        IRow row = sheet.GetRow(i);
                        if (row == null) continue; //没有数据的行默认是null

                        DataRow dataRow = data.NewRow();
                        for (int j = Math.Max((int)row.FirstCellNum, 0); j < cellCount; ++j)   //没有单元格的行FirstCellNum为-1
                        {
                            //Cell有可能是null 
                            ICell cell = row.GetCell(j);
                            if (cell == null)
                                continue;
                            //给对应的cell赋值
                            if (cell.CellType == CellType.Numeric)
                            {
                                if (DateUtil.IsCellDateFormatted(cell))
                                {
                                    // Stored as typed values, DateTime or double, rather than
                                    // text.
                                    dataRow[j] = cell.DateCellValue;
                                }
                                else
                                {
                                    dataRow[j] = cell.NumericCellValue;
                                }
                            }
                            else if (cell.CellType == CellType.Blank)
                            {
                                continue;
                            }
                            else if (cell.CellType == CellType.Formula)
                            {
                                // A new evaluator is created for each formula cell.
                                var evaluator = workBook.GetCreationHelper().CreateFormulaEvaluator();
                                CellValue formulaValue = evaluator.Evaluate(cell);
                                dataRow[j] = formulaValue.CellType == CellType.Numeric ? (object)formulaValue.NumberValue : formulaValue.StringValue;
                            }
                            else
                            {
                                dataRow[j] = cell.StringCellValue;
                            }

                        }
                        // A row that exists but has only blank cells is still added, as an empty
                        // DataRow.
                        data.Rows.Add(dataRow);
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Excel文件转换为对象列表,每行一个对象，对象Key为列号（从1开始）,即1,2,3
        /// </summary>
        /// <param name="_fileName">Excel文件(含路径)</param>
        /// <param name="_sheetName">指定分页名称，若分页名称为空，则默认为第一分页</param>
        /// <returns></returns>
        public static IList<BritezaObject> ExcelToListObject(string _fileName, string _sheetName)
        {
            IList<BritezaObject> lstResult = new List<BritezaObject>();
            ISheet sheet = null;

            try
            {
                IWorkbook workBook;
                FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
                // Unlike ExcelToDataTable, .xlsm names also open as XSSF here.
                if (_fileName.ToLower().IndexOf(".xlsx") > 0 || _fileName.ToLower().IndexOf(".xlsm") > 0) // 2007版本
                    workBook = new XSSFWorkbook(fs);
                else // 2003版本
                    workBook = new HSSFWorkbook(fs);

                if (!string.IsNullOrWhiteSpace(_sheetName))
                {
                    sheet = workBook.GetSheet(_sheetName);
                    if (sheet == null)
                    {
                        sheet = workBook.GetSheetAt(0);
                    }
                }
                else
                {
                    sheet = workBook.GetSheetAt(0);
                }

                if (sheet == null)
                {
                    // Returns null, not an empty list, when no sheet is obtained.
                    return null;
                }
                int nMaxReadRow = sheet.LastRowNum;
                //数据from excel
                nMaxReadRow = Math.Min(nMaxReadRow, 5000);
                int nMaxReadCol = 50;

                for (int r = sheet.FirstRowNum; r <= nMaxReadRow; ++r)
                {
                    IRow row = sheet.GetRow(r);
                    if (row == null) continue; //没有数据的行默认是null 
                    BritezaObject objRow = new BritezaObject();
                    // The row object is added before its cells are read, so a row with only blank
                    // cells still yields an empty object.
                    lstResult.Add(objRow);

                    for (int c = Math.Max((int)row.FirstCellNum, 0); c < nMaxReadCol; ++c)
                    {
                        //Cell有可能是null 
                        ICell cell = row.GetCell(c);
                        if (cell == null) continue;

                        string strVal = "";
                        //给对应的cell赋值
                        if (cell.CellType == CellType.Numeric)
                        {
                            if (DateUtil.IsCellDateFormatted(cell))
                            {
                                strVal = cell.DateCellValue.ToString();
                            }
                            else
                            {
                                strVal = cell.NumericCellValue.ToString();
                            }
                        }
                        else if (cell.CellType == CellType.Blank)
                        {
                            continue;
                        }
                        else if (cell.CellType == CellType.Formula)
                        {
                            // For formulas the cached numeric result is tried first. If reading it
                            // throws, as for a text result, the formula is evaluated and its
                            // string value used.
                            if (workBook is XSSFWorkbook)
                            {
                                try
                                {
                                    strVal = cell.NumericCellValue.ToString();
                                }
                                catch
                                {
                                    XSSFFormulaEvaluator evaluator = new XSSFFormulaEvaluator(workBook);
                                    strVal = evaluator.Evaluate(cell).StringValue;
                                }

                            }
                            else if (workBook is HSSFWorkbook)
                            {
                                try
                                {
                                    strVal = cell.NumericCellValue.ToString();
                                }
                                catch
                                {
                                    HSSFFormulaEvaluator evaluator = new HSSFFormulaEvaluator(workBook);
                                    strVal = evaluator.Evaluate(cell).StringValue;
                                }
                            }
                        }
                        else
                        {
                            // Text cells are trimmed here, unlike in ExcelToDataTable.
                            strVal = cell.StringCellValue.Trim();
                        }

                        if (!string.IsNullOrEmpty(strVal))
                        {
                            // Keys are 1-based column numbers as strings: column A is "1" and
                            // column C is "3". Empty values get no key.
                            objRow.SetPropVal((c + 1).ToString(), strVal);
                        }
                    }
                }

                return lstResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion 导出Data

        #region 抽取通用信息
        public static void ExtractCommonInfo(string _strPathFile, IList<BritezaObject> _lstExtractCfg, out BritezaObject _objPropInfo, out BritezaLink _linkPropInfo)
        {
            _objPropInfo = new BritezaObject();
            _linkPropInfo = new BritezaLink();
        }
        #endregion

        #region 插件接口实现

        /// <summary>
        /// 反写通用信息实现
        /// </summary>
        /// <param name="_dicFileWriteInfo">文件路径与反写图</param>
        /// <param name="_lstFileWriteCfg">反写配置</param>
        public void Write(Dictionary<string, IList<BritezaGraphNode>> _dicFileWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            // Each file is written in turn; an exception from one stops the files after it.
            foreach (KeyValuePair<string, IList<BritezaGraphNode>> pair in _dicFileWriteInfo)
            {
                WriteCommonInfo(pair.Key, pair.Value, _lstFileWriteCfg);
            }
        }

        /// <summary>
        /// 签名接口实现
        /// </summary>
        /// <param name="_dicFileSignatureInfo">文件签名配置</param>
        public void Signature(Dictionary<string, IList<BritezaObject>> _dicFileSignatureInfo)
        {
            // Each file is signed in turn; an exception from one stops the files after it.
            foreach (KeyValuePair<string, IList<BritezaObject>> pair in _dicFileSignatureInfo)
            {
                WriteSignatureInfo(pair.Key, pair.Value);
            }
        }
        #endregion
    }
}
