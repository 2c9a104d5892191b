using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>
        /// A registry-subkey-safe ID for a store name: letters, digits, '-' and '_' are kept, and
        /// every other character becomes '_'. The case is kept.
        /// </summary>
        public static string StoreIdFromStoreName(string storeName)
        {
            var id = new StringBuilder();
            foreach (char c in storeName ?? "")
                id.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return id.Length == 0 ? "_" : id.ToString();
        }

        /// <summary>
        /// Downloads an http, https or file URL as text within the timeout (ms). Failures are
        /// WebExceptions; certificate problems have the status TrustFailure.
        /// </summary>
        public static string TimedWebClientDownloadString(Uri url, int timeout)
        {
            WebRequest request = WebRequest.Create(url);
            request.Timeout = timeout;
            UpdateUserAgent(request, false);
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// A hash of the text that is the same in every process and run: SHA-256 in hex.
        /// </summary>
        public static string BigHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        public static XmlElement AppendChild(XmlElement parent, string name)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// The first direct child element with the name, or null.
        /// </summary>
        public static XmlElement GetChildByTagName(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(child => child.Name == name);
        }

        /// <summary>
        /// Names this client in the User-Agent of HTTP requests; other requests are left alone.
        /// </summary>
        public static void UpdateUserAgent(WebRequest request, bool isLaunch)
        {
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.UserAgent = "Dazzle/" + Assembly.GetExecutingAssembly().GetName().Version + (isLaunch ? " (launch)" : "");
            }
        }

        /// <summary>
        /// One command line from the arguments, each quoted where it holds spaces or quotes.
        /// </summary>
        public static string ToArgList(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(Quote));
        }

        internal static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// The names of the set flags of a flags enum value, as "A|B|C".
        /// </summary>
        public static string FlagEnumToString(Type flagsEnumType, uint value)
        {
            var names = new List<string>();
            foreach (object flag in Enum.GetValues(flagsEnumType))
            {
                uint bit = Convert.ToUInt32(flag);
                if (bit != 0 && (bit & (bit - 1)) == 0 && (value & bit) == bit)
                    names.Add(flag.ToString());
            }
            return names.Count == 0 ? "0" : string.Join("|", names);
        }

        /// <summary>
        /// Writes a server reply to a file for diagnosis; failures are ignored.
        /// </summary>
        public static void DumpToFile(string folder, string fileName, string content)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, fileName), content ?? "");
            }
            catch (Exception e)
            {
                Logger.Tracer.Misc.Error(e, "DumpToFile {0}", fileName);
            }
        }

        /// <summary>
        /// The index just after the first occurrence of the value, or -1.
        /// </summary>
        public static int IndexOfEnd(string text, string value)
        {
            int index = text.IndexOf(value, StringComparison.Ordinal);
            return index < 0 ? -1 : index + value.Length;
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The part after the last occurrence of c, or the whole string when there is none.
        /// </summary>
        public static string SubStringAfterLast(this string s, char c)
        {
            return s.Substring(s.LastIndexOf(c) + 1);
        }

        /// <summary>
        /// "True" or "False" in any case give true or false; null or "" give null.
        /// </summary>
        public static bool? ParseTriState(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            return bool.Parse(s);
        }
    }
}
