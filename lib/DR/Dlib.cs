using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DR
{
    public static class Dlib
    {
        public static string GetPageContent(string url)
        {
            try
            {
                StreamReader sr = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream());
                string strContents = sr.ReadToEnd();
                sr.Close();
                return strContents;
            }
            catch { return ""; }
        }

        public static bool SaveTextToFile(string strData, string FullPath)
        {
            try
            {
                StreamWriter sw = new StreamWriter(FullPath);
                sw.Write(strData);
                sw.Close();
                return true;
            }
            catch { return false; }
        }

        public static string SafeSubstring(string text, int start, int length)
        {
            if (string.IsNullOrEmpty(text) || start >= text.Length)
            {
                return "";
            }
            return text.Substring(start, Math.Min(length, text.Length - start));
        }

        // The redirect rules (redirectrules_table.redfrom, kept in SQL Server) are SQL LIKE patterns, matched
        // the way SQL Server's LIKE matches them: % any run of characters, _ one character, [abc] / [0-9] / [^0-9]
        // one character of (or not of) a set; the whole number must match, case-insensitively.
        // e.g. "5551234".Like("555%") and "5551234".Like("555_23[0-9]") are true.
        public static bool Like(this string toSearch, string toFind)
        {
            if (toSearch == null || toFind == null)
            {
                return false;
            }
            StringBuilder pattern = new StringBuilder("^");
            for (int i = 0; i < toFind.Length; i++)
            {
                char c = toFind[i];
                int close = c == '[' && i + 2 < toFind.Length ? toFind.IndexOf(']', i + 2) : -1;
                if (c == '%') pattern.Append(".*");
                else if (c == '_') pattern.Append('.');
                else if (close > 0) { pattern.Append('[').Append(toFind.Substring(i + 1, close - i - 1).Replace("\\", "\\\\")).Append(']'); i = close; }
                else pattern.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(toSearch, pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
