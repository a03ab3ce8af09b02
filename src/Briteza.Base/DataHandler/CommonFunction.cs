/*
 * Reads a setting string as a bool: only "1" or "true" in any case is true, so null, " true" and
 * "yes" are false.
 */
using System;

namespace Briteza.Base.DataHandler
{
    public static class CommonFunction
    {
        /// <summary>
        /// "1"与"true"（不区分大小写）为真，其余（含空）为假
        /// </summary>
        public static bool ConvertToBool(string _strVal)
        {
            return _strVal == "1" || string.Equals(_strVal, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
