using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace miriDor.Utilities
{
    static class StringUtil
    {
        private static readonly Regex bodyRegex = new Regex("<body[^>]*>(.*)</body\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex placeholderRegex = new Regex("\\{([A-Za-z_][A-Za-z0-9_]*)\\}");

        /// <summary>
        /// Returns the content of the body element of an HTML document (trimmed), or the whole
        /// text when it has no body element.
        /// </summary>
        public static string GetHtmlBodyPart(this string html)
        {
            if (html == null)
                return null;

            Match match = bodyRegex.Match(html);
            if (match.Success)
                return match.Groups[1].Value.Trim();

            return html.Trim();
        }

        /// <summary>
        /// Replaces every placeholder {member} in the template by the value of the public field or
        /// property of that name of src (e.g. "/contact/{contactId}").
        /// </summary>
        /// <exception cref="ArgumentException">A placeholder names no member of src</exception>
        public static string FormatStringObjectMembers(string template, object src)
        {
            if (template == null)
                return null;

            Type type = src.GetType();
            return placeholderRegex.Replace(template, match =>
            {
                string name = match.Groups[1].Value;
                object value;
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                {
                    value = property.GetValue(src, null);
                }
                else
                {
                    FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                    if (field == null)
                        throw new ArgumentException("Member " + name + " does not exist in " + type.Name, "template");
                    value = field.GetValue(src);
                }
                return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Turns a binary MAPI value (byte[] or a COM array of bytes) into its upper-case hex
        /// string, the form entry ids have. A string is returned as it is, null stays null.
        /// </summary>
        public static string ObjectArrayToString(this object value)
        {
            if (value == null)
                return null;

            if (value is string)
                return (string)value;

            if (value is byte[])
                return ByteArrayToString((byte[])value);

            if (value is IEnumerable)
            {
                StringBuilder hex = new StringBuilder();
                foreach (object b in (IEnumerable)value)
                {
                    hex.Append(Convert.ToByte(b).ToString("X2"));
                }
                return hex.ToString();
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Upper-case hex string of the bytes, e.g. {0x0A, 0xFF} => "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            if (bytes == null)
                return null;

            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Stores a point in time as its UTC ticks.
        /// </summary>
        public static string ToTickString(DateTime time)
        {
            return time.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverses ToTickString, the result is a UTC time.
        /// </summary>
        public static DateTime FromTickString(this string ticks)
        {
            return new DateTime(long.Parse(ticks, CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        public static string EncodeTo64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string DecodeFrom64(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Encodes the text for use inside a Javascript string literal.
        /// </summary>
        public static string JavaScriptStringEncode(string text, bool addDoubleQuotes)
        {
            return HttpUtility.JavaScriptStringEncode(text, addDoubleQuotes);
        }
    }
}
