/*
 * Stores a platform object as a class name, an id and a bag of string properties whose names
 * ignore case, with int helpers built on those strings.
 */
using System;
using System.Collections.Generic;

namespace Briteza.Base.Object
{
    /// <summary>
    /// 平台对象：类名、标识，以及按名称（不区分大小写）保存的字符串属性值
    /// </summary>
    public class BritezaObject
    {
        /// <summary>
        /// 对象的类名
        /// </summary>
        public string type;

        /// <summary>
        /// 对象标识
        /// </summary>
        public string id;

        /// <summary>
        /// Case-insensitive keys make "Name" and "name" one property; a later set replaces the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, string> m_dictPropVal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 取属性值，未设置时为空串
        /// </summary>
        public string GetPropVal(string _strPropName)
        {
            string strVal;
            // A missing property reads as "", which looks the same as one set to "". Only
            // IsPropDefine tells the two apart.
            return m_dictPropVal.TryGetValue(_strPropName, out strVal) ? strVal : "";
        }

        public void SetPropVal(string _strPropName, string _strVal)
        {
            m_dictPropVal[_strPropName] = _strVal;
        }

        /// <summary>
        /// 取整数属性值，未设置或不是数字时为0
        /// </summary>
        public int GetIntPropVal(string _strPropName)
        {
            int nVal;
            // TryParse leaves 0 when it fails, so "abc", "", "12.5" and values beyond the int
            // range all read as 0.
            int.TryParse(GetPropVal(_strPropName), out nVal);
            return nVal;
        }

        public void SetIntPropVal(string _strPropName, int _nVal)
        {
            SetPropVal(_strPropName, _nVal.ToString());
        }

        public bool IsPropDefine(string _strPropName)
        {
            return m_dictPropVal.ContainsKey(_strPropName);
        }

        /// <summary>
        /// 对象的键
        /// </summary>
        public string GetKeyString()
        {
            // The key is the id alone, so it is null until id is set.
            return id;
        }

        /// <summary>
        /// 已设置的属性名
        /// </summary>
        public IEnumerable<string> GetPropNames()
        {
            // Returns the dictionary's live key view. Adding a new property while enumerating it
            // throws.
            return m_dictPropVal.Keys;
        }
    }

    /// <summary>
    /// 平台关系对象
    /// </summary>
    public class BritezaLink : BritezaObject
    {
        /// <summary>
        /// 关系的类名
        /// </summary>
        public string lType;
    }
}
