using Microsoft.SharePoint.Utilities;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Textile;

namespace SharePointOrgChart.Common
{
    /// <summary>
    /// Extension methods
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Removes Html from a string
        /// </summary>
        /// <param name="str">String that will be processed</param>
        /// <returns>string with Html removed</returns>
        /// <remarks>Only processes a string that starts with '<'; otherwise untouched</remarks>
        public static string RemoveHtml(this string str)
        {
            // Null and empty input come back unchanged, so callers can chain this without their
            // own null check.
            if (string.IsNullOrEmpty(str))
                return str;

            // Only strings whose first character is '<' are stripped, so "a <b>x</b>" comes back
            // as it was.
            if (str.Length > 0 && str[0] == '<')
            {
                // The lazy +? ends each match at the first '>', so "<b>x</b>" loses "<b>" and
                // "</b>" and leaves "x". The (.|\n) form lets a tag span lines, because '.' does
                // not match a newline.
                Regex ex = new Regex(@"<(.|\n)+?>");
                return ex.Replace(str, string.Empty);
            }

            return str;
        }

        /// <summary>
        /// converts an email string to mailto:
        /// </summary>
        /// <param name="str">string containing an email</param>
        /// <returns></returns>
        public static string ConvertToEmailLink(this string str)
        {
            try
            {
                System.Net.Mail.MailAddress ma = new System.Net.Mail.MailAddress(str);
                return string.Format("<a href='mailto:{0}'>{0}</a>", ma.Address);
            }
            catch
            {
                return str;
            }
        }

        /// <summary>
        /// Test whether a string contains Html markup
        /// </summary>
        /// <param name="str">String that will be processed</param>
        /// <returns>true/false</returns>
        /// <remarks>Only checks for a string that starts with '<' and contains a '>'</remarks>
        public static bool IsHtml(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            if (str.Length > 0 && str[0] == '<')
            {
                // There must be at least one character between '<' and '>', so "<" or "<>" alone
                // returns false.
                Regex ex = new Regex(@"<(.|\n)+?>");
                return ex.IsMatch(str);
            }

            return false;
        }

        /// <summary>
        /// Converts a Textile string to Html if UseTextile flag is true
        /// </summary>
        /// <param name="str">String that will be processed</param>
        /// <param name="UseTextile">A flag to identify if the string is Textile markup</param>
        /// <returns>Html version of Textile</returns>
        public static string ToHtml(this string str, bool UseTextile)
        {
            if (UseTextile)
            {
                //We remove the extraneous <p> tags
                return TextileFormatter.FormatString(str)
                    .Replace("<p>", "")
                       .Replace("</p>", "");
            }
            return str;
        }

        /// <summary>
        /// Test whether a string is set (non definitive of course)
        /// </summary>
        /// <param name="str">Input string</param>
        /// <returns>True or False</returns>
        public static bool IsSet(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            // A string of only whitespace counts as not set.
            return str.Trim().Length > 0;
        }

        /// <summary>
        /// The opposite of IsSet
        /// </summary>
        /// <param name="str">Input string</param>
        /// <returns>True or False</returns>
        public static bool NotSet(this string str)
        {
            return !IsSet(str);
        }

        /// <summary>
        /// Method to add extension method to an Enum to test flag types
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns>true/false</returns>
        public static bool Has<T>(this System.Enum type, T value) where T : struct
        {
            // Casting through object unboxes to int, so this only works for enums whose underlying
            // type is int. Other underlying types throw InvalidCastException. A value of 0 always
            // gives false.
            return (((int)(object)type & (int)(object)value) > 0);
        }

        /// <summary>
        /// Encode a string to avoid XSS attacks (uses SPHttpUtility.HtmlEncode)
        /// </summary>
        /// <param name="str">string to encode</param>
        /// <returns>Html Encoded string</returns>
        public static string HtmlEncode(this string str)
        {
            return SPHttpUtility.HtmlEncode(str);
        }

        /// <summary>
        /// Decodes a string
        /// </summary>
        /// <param name="str">string to decode</param>
        /// <returns>decoded string</returns>
        public static string HtmlDecode(this string str)
        {
            return SPHttpUtility.HtmlDecode(str);
        }

        /// <summary>
        /// Encode for an LDAP Filter
        /// </summary>
        /// <param name="searchFilter"></param>
        /// <returns></returns>
        public static string LDAPEscape(this string searchFilter)
        {
            StringBuilder sb = new StringBuilder();
            // A null filter throws here. Each special character becomes a backslash plus two hex
            // digits, so "a*(b)" becomes "a\2a\28b\29". A backslash already in the input is
            // escaped as well.
            for (int i = 0; i < searchFilter.Length; i++)
            {
                char c = searchFilter[i];
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    case '/':
                        sb.Append("\\2f");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
