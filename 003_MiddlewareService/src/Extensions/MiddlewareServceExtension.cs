/*
 * Builds a URL query string from a dictionary: the first pair gets "?", later pairs get "&", and
 * keys and values are percent-escaped. For example {a:"1 2", b:"x"} gives "?a=1%202&b=x", and an
 * empty dictionary gives "".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MiddlewareService.Extensions
{
    public static class MiddlewareServceExtension
    {
        public static string ToQueryString(this Dictionary<string, string> parameters)
        {
            var sb = new StringBuilder();
            var first = true;

            foreach (var pair in parameters)
            {
                if (!first)
                    sb.Append("&");
                else
                    sb.Append("?");

                // Uri.EscapeDataString throws on null, so a null value in the dictionary fails
                // here.
                sb.AppendFormat("{0}={1}", Uri.EscapeDataString(pair.Key), Uri.EscapeDataString(pair.Value));
                first = false;
            }
            return sb.ToString();
        }
    }
}
