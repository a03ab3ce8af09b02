/*
 * Turns a value-map text into two lookups, stored data to shown text and shown text back to data.
 */
using System.Collections.Generic;

namespace Briteza.Base.DataHandler
{
    public static class StringSplitMegerHelper
    {
        /// <summary>
        /// 拆分值映射“数据:显示;数据:显示”（全角“；”“：”同半角）
        /// </summary>
        /// <param name="_strMapText">值映射文本</param>
        /// <param name="_dictDataToShown">数据 -> 显示</param>
        /// <param name="_dictShownToData">显示 -> 数据</param>
        public static void SplitMapText(string _strMapText, out Dictionary<string, string> _dictDataToShown, out Dictionary<string, string> _dictShownToData)
        {
            _dictDataToShown = new Dictionary<string, string>();
            _dictShownToData = new Dictionary<string, string>();
            // Full-width separators become half-width first, so "1：A；0：B" splits like "1:A;0:B". A
            // null text throws here.
            foreach (string strPair in _strMapText.Replace('；', ';').Replace('：', ':').Split(';'))
            {
                string[] arrPair = strPair.Split(':');
                // Skips pieces without exactly one colon, such as the empty piece after a trailing
                // ';' or "a:b:c".
                if (arrPair.Length != 2)
                {
                    continue;
                }
                // For a repeated key, the first pair wins in each direction separately: "1:A;2:A"
                // gives 1->A and 2->A, but only A->1.
                if (!_dictDataToShown.ContainsKey(arrPair[0]))
                {
                    _dictDataToShown.Add(arrPair[0], arrPair[1]);
                }
                if (!_dictShownToData.ContainsKey(arrPair[1]))
                {
                    _dictShownToData.Add(arrPair[1], arrPair[0]);
                }
            }
        }
    }
}
