/*
 * Small helpers with no shared state. They clean strings into file names, unwrap exception
 * messages, split URLs, build optional XML elements, format GP dates and turn JSON into XML.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Zalvario.Meep
{
    public static class Utils
    {
        /// <summary>
        /// Keeps letters, digits, '-' and '_', so "PAY 01" becomes "PAY01".
        /// </summary>
        public static string ToFileName(string text)
        {
            // Null gives "". char.IsLetterOrDigit also accepts non-ASCII letters, so "Café 1"
            // gives "Café1".
            return new string((text ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        }

        public static string GetInnerMessage(Exception exception)
        {
            // Walks to the innermost exception, so the messages of the wrapping exceptions are
            // dropped.
            while (exception.InnerException != null)
                exception = exception.InnerException;
            return exception.Message;
        }

        /// <summary>
        /// Splits "http://host:port/prefix/" into the base "http://host:port/" and the path
        /// "/prefix", without its trailing slash.
        /// </summary>
        public static bool ParseUrl(string url, out Uri baseUri, out string restOfUrl)
        {
            baseUri = null;
            restOfUrl = "";
            // Relative URLs and schemes other than http and https return false, leaving baseUri
            // null and restOfUrl "".
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;
            baseUri = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
            restOfUrl = uri.AbsolutePath.TrimEnd('/');
            return true;
        }

        public static XElement OptionalXElement(string name, string value)
        {
            // A null element lets callers drop blank values, since LINQ to XML ignores null
            // content when building a parent element.
            return string.IsNullOrWhiteSpace(value) ? null : new XElement(name, value);
        }

        /// <summary>
        /// GP stores an empty date as 1900-01-01, which gives "".
        /// </summary>
        public static string DexDateToString(DateTime date, string format)
        {
            // Only the date part is compared, so 1900-01-01 at any time of day also gives "".
            return date.Date == new DateTime(1900, 1, 1) ? "" : date.ToString(format, CultureInfo.InvariantCulture);
        }

        public static XElement ToXElement<T>(string json)
        {
            // The type name becomes the root element, so for a type named Setting the JSON
            // {"Id":1} gives <Setting><Id>1</Id></Setting>.
            return JsonConvert.DeserializeXNode(json, typeof(T).Name).Root;
        }
    }
}
