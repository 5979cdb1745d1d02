/*
 * Static helpers that read values out of text returned by web pages. Two of them parse a JSON
 * object at the start of the text, one for the NC data string and one for a language table. The
 * third reads a single query parameter from a URL. Each failure is reported as the nested
 * InvalidStringFormatException, and the JSON helpers keep the original exception as its inner
 * exception.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Text.Json;

namespace Miracle.Utils
{
    public static class StringParser
    {
        private static readonly string JsonNcDataKey   = "ncData";
        private static readonly string JsonLanguageKey = "language";

        private static readonly string Brace1 = "{";
        private static readonly string Brace2 = "}";

        public static string GetNCdataFromHtml(string html)
        {

            try
            {
                // This check is thrown inside the try, so the catch below wraps it again, carrying
                // the empty message.
                if (!html.Contains(Brace1) || !html.Contains(Brace2)
                                           || !html.Contains(JsonNcDataKey))
                {
                    throw new InvalidStringFormatException();
                }

                var strBuilder = new StringBuilder();
                // Only the text up to the first closing brace is parsed, so the object must be
                // flat and start the text. For example {"ncData":"A1"}<p>…</p> yields "A1". Each
                // value must be a JSON string to fit Dictionary<string,string>.
                var dictList = JsonSerializer.Deserialize(html.Substring(0, html.IndexOf(Brace2) + 1), typeof(Dictionary<string, string>)) as Dictionary<string, string>;

                foreach(var dic in dictList)
                {
                    if (dic.Key == JsonNcDataKey)
                    {
                        strBuilder.Append(dic.Value);
                    }
                    else
                    {
                        // Any key other than ncData makes the whole input invalid.
                        throw new InvalidStringFormatException();
                    }
                }

                return strBuilder.ToString();
            }
            catch(Exception e)
            {
                throw new InvalidStringFormatException(e.Message, e);
            }
        }

        public static Dictionary<string, string> GetLanguagesFromHtml(string html)
        {
            try
            {
                using JsonDocument jsonDocument = JsonDocument.Parse(html.Substring(0, html.IndexOf(Brace2) + 1));
                JsonElement root = jsonDocument.RootElement;
                JsonElement languages = root.GetProperty(JsonLanguageKey);
                int arrayLen = languages.GetArrayLength();

                var languageDic = new Dictionary<string, string>();

                for (int i = 0; i < arrayLen; i++)
                {
                    // Each array entry is a "code/name" string: "en/English" gives key "en" and
                    // value "English". An entry without a slash, or a repeated code, throws and is
                    // wrapped below.
                    string[] item = languages[i].ToString().Split('/');
                    string value = item[1];
                    string key = item[0];

                    languageDic.Add(key, value);
                }

                jsonDocument.Dispose();
                return languageDic;
            }
            catch (Exception e)
            {
                throw new InvalidStringFormatException(e.Message, e);
            }
        }

        public static string ParseItemFromUrl(string url, string item)
        {
            var builder = new UriBuilder(url);
            var parameter = HttpUtility.ParseQueryString(builder.Query);

            var value = parameter.Get(item);

            if (value == null)
            {
                throw new InvalidStringFormatException();
            }

            return value;
        }

        public sealed class InvalidStringFormatException : Exception
        {
            public InvalidStringFormatException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
            public InvalidStringFormatException(string message)
                : base(message)
            {
            }
            public InvalidStringFormatException()
                : this(string.Empty)
            {
            }
        }
    }
}
