/*
 * Fills bookmarks in Word documents through Word COM automation, either with signature names and
 * dates or with property values taken from a graph of entity and relation nodes. Both paths build
 * a BritezaObject that maps lower-cased bookmark names to values, then pass it to
 * WriteBookmarkInfo. Each write goes through _EditDocument, which starts a hidden Word instance,
 * opens the file, runs an edit callback, saves, closes and quits. Signature items marked "DCC"
 * also add a text watermark to the primary header of each section, using a second open and save.
 * GetSignLocations lists a document's bookmark names, and ExtractCommonInfo returns two new, empty
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Microsoft.Office.Interop.Word;
using _Font = System.Drawing.Font;
using _Color = System.Drawing.Color;
using Briteza.Base.Object;
using Briteza.Base.DataHandler;
using Briteza.Base.Global;

namespace Briteza.Integration.Office
{
    //describe:word反写
    public partial class WordHelper
    {
        //describe:所有不支持传空值的参数使用missing代替
        private static object missing = Missing.Value;

        /// <summary>
        /// describe:word签名
        /// </summary>
        /// <param name="_strPathFile">模板文件信息</param>
        /// <param name="_lstSignature">文件中书签信息列表</param>
        public static void WriteSignatureInfo(string _strPathFile , IList<BritezaObject> _lstSignature )
        {
            /*
             * 签名功能
                 需求：首先要实现功能只是签名，将每个people的名称填充到各自的书签中
                 书签必须都是已经存在的才能成功签名
                 
                 * */
            try
            {
                // Keyed by lower-cased bookmark name; if two items target the same bookmark, the
                // first item's font or color is kept.
                Dictionary<string, _Font> dicFont = new Dictionary<string, _Font>();
                Dictionary<string, _Color> dicColor = new Dictionary<string, _Color>();
                // A single item whose SignContent is exactly "DCC" (case-sensitive) sends every
                // item down the watermark path, not just that item.
                bool isDccSigner = false;
                // One BritezaObject per signature item, so each item later costs its own open,
                // save and close of the document.
                IList<BritezaObject> lstFileCfg = new List<BritezaObject>();
                foreach (var item in _lstSignature)
                {
                    BritezaObject info = new BritezaObject();
                    // Lower-cased so the key matches WriteBookmarkInfo, which lower-cases each
                    // bookmark name before the lookup.
                    string namebookmark = item.GetPropVal("NameLocation").ToLower();
                    string timebookmark = item.GetPropVal("TimeLocation").ToLower();
                    bool useTemplateFont = CommonFunction.ConvertToBool(item.GetPropVal("UseTemplateFont"));
                    _Font copyedFont;
                    _Color copyedColor;
                    FontColorHelper.String2FontColor(item.GetPropVal("Font"), out copyedFont, out copyedColor);
                    if (!string.IsNullOrEmpty(namebookmark))
                    {
                        string strSignContent = item.GetPropVal("SignContent");
                        if (strSignContent.Equals("DCC"))
                        {
                            isDccSigner = true;
                            info.SetPropVal("*欧密格水印日期", item.GetPropVal("TimeContent"));
                        }
                        // A signature picture path takes priority over the text; WriteBookmarkInfo
                        // inserts it as an image only if that file exists, and otherwise writes
                        // the path as text.
                        if (item.IsPropDefine("*SignPicturePathFile"))
                        {
                            info.SetPropVal(namebookmark, item.GetPropVal("*SignPicturePathFile"));
                        }
                        else
                        {
                            // Four trailing spaces are appended, so signing "Li" writes "Li    "
                            // into the bookmark.
                            info.SetPropVal(namebookmark, item.GetPropVal("SignContent") + "    ");
                        }
                        // Fonts are only recorded for the name bookmark; the time bookmark below
                        // gets a color entry but no font entry, so it keeps the template font.
                        if (!useTemplateFont && copyedFont != null)
                        {
                            if (!dicFont.ContainsKey(namebookmark))
                                dicFont.Add(namebookmark, copyedFont);
                            if (!dicColor.ContainsKey(namebookmark))
                                dicColor.Add(namebookmark, copyedColor);
                        }
                    }
                    if (!string.IsNullOrEmpty(timebookmark))
                    {
                        info.SetPropVal(timebookmark, item.GetPropVal("TimeContent") + "    ");
                        if (!useTemplateFont && copyedFont != null)
                        {
                            if (!dicColor.ContainsKey(timebookmark))
                                dicColor.Add(timebookmark, copyedColor);
                        }
                    }
                    lstFileCfg.Add(info);
                }
                // In the DCC branch, only the info objects that carry the watermark key get a
                // watermark; the others are written as plain bookmarks.
                if (isDccSigner)
                {
                    foreach (var item in lstFileCfg)
                    {
                        _WriteBookmarkInfo_Watermark(_strPathFile, item, dicFont, dicColor);
                    }
                }
                else
                {
                    //创建config信息来存储签名信息
                    foreach (var item in lstFileCfg)
                    {
                        WriteBookmarkInfo(_strPathFile, item, dicFont, dicColor);
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is replaced with a new one that keeps only its message
                // behind a fixed prefix.
                throw new Exception("word签名失败:"+ex.Message);
            }
        }

        /// <summary>
        /// 格式转换
        /// </summary>
        /// <param name="_lstNodeWriteInfo"></param>
        /// <param name="_lstFileWriteCfg"></param>
        /// <returns></returns>
        private static BritezaObject _ConvertWriteInfo2FileInfo(IList<BritezaGraphNode> _lstNodeWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            BritezaObject objFileInfo = new BritezaObject();
            foreach (BritezaObject objFileWriteCfg in _lstFileWriteCfg)
            {
                //遍历文件属性配置信息
                string strMatchClass = objFileWriteCfg.GetPropVal("MatchClass");
                string strMatchProp = objFileWriteCfg.GetPropVal("MatchProp");
                string strWriteLocation = objFileWriteCfg.GetPropVal("WriteLocation");

                // Config rows with a missing class, property or write location are skipped and
                // produce no bookmark entry.
                if (string.IsNullOrEmpty(strMatchClass) || string.IsNullOrEmpty(strMatchProp) || string.IsNullOrEmpty(strWriteLocation))
                    continue;

                string strPropVal = "";
                //在实例树结点图中查找对象
                bool isMatch = false;
                // Only the first node whose entity type or relation lType matches the class is
                // checked, ignoring case; the entity is tested before the relation on each node.
                foreach (BritezaGraphNode node in _lstNodeWriteInfo)
                {
                    if (node.entity != null && string.Equals(strMatchClass, node.entity.type, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //查找对应的实体信息
                        if (node.entity.IsPropDefine(strMatchProp))
                        {
                            isMatch = true;
                            strPropVal = node.entity.GetPropVal(strMatchProp);
                        }
                        // The search stops at the first node of the matching class even if it
                        // lacks the property, so later nodes of the same class are never
                        // consulted.
                        break;
                    }
                    else if (node.relation != null && string.Equals(strMatchClass, node.relation.lType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //查找对应的关系信息
                        if (node.relation.IsPropDefine(strMatchProp))
                        {
                            isMatch = true;
                            strPropVal = node.relation.GetPropVal(strMatchProp);
                        }
                        break;
                    }
                }

                if (isMatch)
                {
                    // Unmatched rows set nothing, so their bookmarks keep their template text
                    // instead of being blanked.
                    objFileInfo.SetPropVal(strWriteLocation, strPropVal);
                }
            }

            return objFileInfo;
        }


        /// <summary>
        /// describe：word写信息
        /// </summary>
        /// <param name="_strPathFile"></param>
        /// <param name="_lstWriteInfo"></param>
        /// <param name="_lstFileWriteCfg"></param>
        public static void WriteCommonInfo(string _strPathFile, IList<BritezaGraphNode> _lstWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            try
            {
                //将元实例树信息转换为Bookmarke信息
                BritezaObject objFileWriteCfg = _ConvertWriteInfo2FileInfo(_lstWriteInfo, _lstFileWriteCfg);

                WriteBookmarkInfo(_strPathFile, objFileWriteCfg, null, null);
            }
            catch (Exception ex)
            {
                throw new Exception("word反写失败:"+ex.Message);
            }
        }

        /// <summary>
        /// Each dictionary key is a document path, and its node list is written with the shared
        /// config.
        /// </summary>
        public void Write(Dictionary<string, IList<BritezaGraphNode>> _dicFileWriteInfo, IList<BritezaObject> _lstFileWriteCfg)
        {
            foreach (var item in _dicFileWriteInfo)
            {
                WriteCommonInfo(item.Key, item.Value, _lstFileWriteCfg);
            }
        }

        /// <summary>
        /// Each dictionary key is a document path, and its value is the list of signature items for
        /// that document.
        /// </summary>
        public void Signature(Dictionary<string, IList<BritezaObject>> _dicFileSignatureInfo)
        {
            foreach (var item in _dicFileSignatureInfo)
            {
                WriteSignatureInfo(item.Key, item.Value);
            }
        }

        /// <summary>
        /// describe:写书签信息，值为存在的图片文件时插入图片
        /// </summary>
        /// <param name="_strPathFile">文件路径</param>
        /// <param name="_objBookmarkInfo">书签名(不区分大小写) -> 值</param>
        /// <param name="_dicFont">书签字体</param>
        /// <param name="_dicColor">书签颜色</param>
        public static void WriteBookmarkInfo(string _strPathFile, BritezaObject _objBookmarkInfo, Dictionary<string, _Font> _dicFont, Dictionary<string, _Color> _dicColor)
        {
            _EditDocument(_strPathFile, doc =>
            {
                // The bookmarks are copied to a list first, because assigning Range.Text replaces
                // the bookmarked text and removes that bookmark from the live collection during
                // the loop.
                foreach (Bookmark bookmark in doc.Bookmarks.Cast<Bookmark>().ToList())
                {
                    // Bookmarks with no matching key in the info object are left untouched.
                    string strKey = bookmark.Name.ToLower();
                    if (!_objBookmarkInfo.IsPropDefine(strKey))
                        continue;
                    string strValue = _objBookmarkInfo.GetPropVal(strKey);
                    Range range = bookmark.Range;
                    // A value that names an existing file is inserted as an inline picture and
                    // skips the text, font and color steps.
                    if (File.Exists(strValue))
                    {
                        range.InlineShapes.AddPicture(strValue, ref missing, ref missing, ref missing);
                        continue;
                    }
                    range.Text = strValue;
                    if (_dicFont != null && _dicFont.ContainsKey(strKey))
                        range.Font.Name = _dicFont[strKey].Name;
                    // ToOle gives a BGR-ordered integer that WdColor accepts directly; for
                    // example, pure red (255,0,0) becomes 0x0000FF = 255, which is wdColorRed.
                    // Empty colors are skipped so the template color stays.
                    if (_dicColor != null && _dicColor.ContainsKey(strKey) && !_dicColor[strKey].IsEmpty)
                        range.Font.Color = (WdColor)System.Drawing.ColorTranslator.ToOle(_dicColor[strKey]);
                }
            });
        }

        /// <summary>
        /// describe:DCC签名：写书签信息，并以"*欧密格水印日期"作为文档水印
        /// </summary>
        private static void _WriteBookmarkInfo_Watermark(string _strPathFile, BritezaObject _objBookmarkInfo, Dictionary<string, _Font> _dicFont, Dictionary<string, _Color> _dicColor)
        {
            // The bookmarks are written and saved first, then the document is reopened to add the
            // watermark.
            WriteBookmarkInfo(_strPathFile, _objBookmarkInfo, _dicFont, _dicColor);
            if (!_objBookmarkInfo.IsPropDefine("*欧密格水印日期"))
                return;
            string strWatermark = _objBookmarkInfo.GetPropVal("*欧密格水印日期");
            _EditDocument(_strPathFile, doc =>
            {
                // A text effect is added to each section's primary header at offset 0,0 with size
                // 36, so repeated calls add another watermark each time.
                foreach (Section section in doc.Sections)
                {
                    section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Shapes.AddTextEffect(Microsoft.Office.Core.MsoPresetTextEffect.msoTextEffect1,
                        strWatermark, "宋体", 36, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse, 0, 0, ref missing);
                }
            });
        }

        /// <summary>
        /// describe:打开文档，修改后保存并关闭
        /// </summary>
        private static void _EditDocument(string _strPathFile, Action<Document> _actEdit)
        {
            // A separate Word process is created per call and always quit in the finally block, so
            // no state is carried over between edits.
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            object path = _strPathFile;
            wordApp.Visible = false;
            // Suppressing alerts keeps prompts from blocking a hidden, unattended Word instance.
            wordApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;
            try
            {
                Document doc = wordApp.Documents.Open(ref path, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing);
                _actEdit(doc);
                // The save happens only if the callback completes; if it throws, the document is
                // closed without this save and the exception propagates after Word quits.
                doc.Save();
            }
            finally
            {
                // If Open failed, no document is open, so only Quit runs.
                if (wordApp.Documents.Count > 0)
                    wordApp.ActiveDocument.Close(ref missing, ref missing, ref missing);
                wordApp.Quit(ref missing, ref missing, ref missing);
            }
        }

        /// <summary>
        /// 抽取文档书签信息(签名步骤)
        /// </summary>
        /// <param name="_strPathFile"></param>
        /// <param name="_lstSignLocation"></param>
        public static void GetSignLocations(string _strPathFile, out IList<string> _lstSignLocation)
        {
            // Checked up front so a missing path fails with an ITMException before Word is
            // started.
            if (File.Exists(_strPathFile) == false)
                throw new ITMException(-1, string.Format("文件不存在!\r\n{0}", _strPathFile), "");
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word.Document wordDoc;
            object path = _strPathFile;

            wordApp.Visible = false;

            _lstSignLocation = null;
            try
            {
                wordDoc = wordApp.Documents.Open(ref path, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing, ref missing, ref missing,
                              ref missing, ref missing);

                // Names are returned as stored in the document, not lower-cased as the writing
                // methods use them.
                _lstSignLocation = wordDoc.Bookmarks.Cast<Bookmark>().Select(wb => wb.Name).ToList();

                wordApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (wordApp.Documents.Count > 0)
                    wordApp.ActiveDocument.Close(ref missing, ref missing, ref missing);
                wordApp.Quit(ref missing, ref missing, ref missing);
            }
        }


        /// <summary>
        /// 抽取文档书签信息(抽取步骤)
        /// </summary>
        /// <param name="_strPathFile"></param>
        /// <param name="_lstExtractCfg"></param>
        /// <param name="_objPropInfo"></param>
        /// <param name="_linkPropInfo"></param>
        public static void ExtractCommonInfo(string _strPathFile, IList<BritezaObject> _lstExtractCfg
            , out BritezaObject _objPropInfo, out BritezaLink _linkPropInfo)
        {
            // No extraction takes place; callers always receive a new object and a new link,
            // whatever the config list contains.
            _objPropInfo = new BritezaObject();
            _linkPropInfo = new BritezaLink();
        }
    }
}
