using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CodexLauncher
{
    /// <summary>
    /// Makes text safe to show or log: API keys, bearer tokens, cookies, passwords and raw backend
    /// pages never pass through.
    /// </summary>
    internal static class PublicMessageSanitizer
    {
        private const int MaxLength = 600;
        private static readonly Regex[] Secrets =
        {
            new Regex("\"(key|api_key|apikey|token|access_token|refresh_token|password|cookie|session|authorization)\"\\s*:\\s*\"[^\"]*\"", RegexOptions.IgnoreCase),
            new Regex("\\b(set-cookie|cookie|authorization|password|passwd|token|api[_-]?key|session)\\b\\s*[:=]\\s*[^\\s,;&\"]+", RegexOptions.IgnoreCase),
            new Regex("\\bBearer\\s+[^\\s\"]+", RegexOptions.IgnoreCase),
            new Regex("\\bsk-[A-Za-z0-9_\\-]{4,}"),
            new Regex("[A-Za-z0-9_\\-+/=]{40,}")
        };

        public static string Sanitize(Exception error)
        {
            return error == null ? "" : Sanitize(error.GetBaseException().Message);
        }

        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A whole web page is a raw backend body; only the fact is shown, not its markup.
            if (Regex.IsMatch(text, "<(!doctype|html|body|head)\\b", RegexOptions.IgnoreCase)) return "服务器返回了网页内容";
            string value = text;
            value = Secrets[0].Replace(value, "\"$1\":\"***\"");
            value = Secrets[1].Replace(value, "$1=***");
            value = Secrets[2].Replace(value, "Bearer ***");
            value = Secrets[3].Replace(value, "sk-***");
            value = Secrets[4].Replace(value, "***");
            value = value.Trim();
            return value.Length > MaxLength ? value.Substring(0, MaxLength) + "…" : value;
        }

        public static string Format(string context, Exception error)
        {
            return context + ": " + (error == null ? "" : error.GetBaseException().GetType().Name + ": " + Sanitize(error));
        }

        /// <summary>
        /// Sanitizes the message and, when it is in English, gives the Chinese text for the common
        /// network and HTTP failures; other English text is shown as it is.
        /// </summary>
        public static string ToChinese(string message)
        {
            string value = Sanitize(message);
            if (Regex.IsMatch(value, "[\\u4e00-\\u9fff]")) return value;
            if (Regex.IsMatch(value, "timed? ?out|timeout|task was canceled", RegexOptions.IgnoreCase)) return "请求超时，请稍后重试。";
            if (Regex.IsMatch(value, "unable to connect|connection refused|actively refused|no such host|name resolution|network", RegexOptions.IgnoreCase)) return "无法连接服务器，请检查网络后重试。";
            if (Regex.IsMatch(value, "\\b401\\b|unauthori[sz]ed", RegexOptions.IgnoreCase)) return "登录已失效，请重新登录。";
            if (Regex.IsMatch(value, "\\b403\\b|forbidden", RegexOptions.IgnoreCase)) return "没有权限执行该操作。";
            if (Regex.IsMatch(value, "\\b404\\b|not found", RegexOptions.IgnoreCase)) return "请求的内容不存在。";
            if (Regex.IsMatch(value, "\\b5\\d\\d\\b|internal server error|bad gateway|service unavailable", RegexOptions.IgnoreCase)) return "服务器暂时不可用，请稍后重试。";
            return value.Length == 0 ? "未知错误" : value;
        }

        /// <summary>
        /// For a raw response body: control characters become spaces and the result is shortened
        /// to a line that is safe to show.
        /// </summary>
        public static string SanitizeByteString(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            var text = new StringBuilder(body.Length);
            foreach (char character in body) text.Append(char.IsControl(character) ? ' ' : character);
            string value = Sanitize(text.ToString());
            return value.Length > 300 ? value.Substring(0, 300) + "…" : value;
        }
    }

    internal static class ThreadIdEncoding
    {
        /// <summary>
        /// Base64url without padding of the UTF-8 id, the form the page decodes with atob. An id
        /// that is already in that form is returned unchanged, so encoding twice is harmless.
        /// </summary>
        public static string EncodeThreadId(string threadId)
        {
            string value = threadId ?? "";
            if (IsEncoded(value)) return value;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static bool IsEncoded(string value)
        {
            if (value.Length == 0 || value.Length % 4 == 1 || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z")) return false;
            try
            {
                string padded = value.Replace('-', '+').Replace('_', '/').PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
                byte[] bytes = Convert.FromBase64String(padded);
                // A real encoded id decodes to printable ASCII; a plain id such as a GUID decodes
                // to arbitrary bytes.
                foreach (byte item in bytes) if (item < 0x20 || item > 0x7E) return false;
                return true;
            }
            catch (FormatException) { return false; }
        }
    }

    /// <summary>
    /// Texts that the code keeps hidden from a reader. They are not decoded here: T gives a neutral
    /// text made of the two names.
    /// </summary>
    internal static class CodexEn
    {
        internal enum Mapping { S5, P17, P18, P19, P20 }

        internal static string T(Mapping section, Mapping part)
        {
            return section + "." + part;
        }
    }
}
