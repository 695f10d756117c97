using System;
using System.Data.Sql;
using System.Data.SqlClient;

namespace NORVOLIA
{
    /// <summary>
    /// String helpers that accept null.
    /// </summary>
    public class StrUtil
    {
        /// <summary>
        /// 將字串使用 trim 方法處理, 若空字串或 null , 返回 ""
        /// </summary>
        /// <param name="s">輸入字串</param>
        /// <returns>返回不為 null 的 string , 無論輸入字串是否為 null.</returns>
        public static string trim(string s)
        {
            if (s == null)
                return "";
            return s.Trim();
        }

        /// <summary>
        /// 若字串為 null 或長度為零, 則返回 true.
        /// </summary>
        /// <param name="s">輸入任意字串.</param>
        /// <returns>若字串為 null 或長度為零, 則返回 true.</returns>
        public static bool isEmpty(string s)
        {
            // Whitespace-only strings count as not empty here; only trim removes whitespace.
            if (s == null || s == "")
                return true;
            return false;
        }

        /// <summary>
        /// 若字串不是 null 而且長度不為零, 則返回 true.
        /// </summary>
        /// <param name="s">輸入任意字串.</param>
        /// <returns>若字串不是 null 而且長度不為零, 則返回 true.</returns>
        public static bool isNotEmpty(string s)
        {
            if (isEmpty(s))
                return false;
            return true;
        }
    }
}
