/*
 * Defines the platform exception and a two-value error level. Both constructors keep only the
 * message; the level, code and detail are not stored.
 */
using System;

namespace Briteza.Base.Global
{
    /// <summary>
    /// 错误级别
    /// </summary>
    public enum emErrorCodeLevel
    {
        INFO,
        Alert_Msg
    }

    /// <summary>
    /// 平台异常
    /// </summary>
    public class ITMException : Exception
    {
        public ITMException(emErrorCodeLevel _level, string _strMessage)
            : base(_strMessage)
        {
        }

        public ITMException(int _nCode, string _strMessage, string _strDetail)
            : base(_strMessage)
        {
        }
    }
}
