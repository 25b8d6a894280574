/*
 * StripHtml removes tags with a lazy regex and then replaces three entities. Entity replacement
 * runs after tag removal, so a decoded "<b>" stays in the text as literal characters. Null or
 * empty input gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Sydenor.Utils
{
    public static class HtmlUtils
    {
        public static string StripHtml(string htmlString)
        {
            if (string.IsNullOrEmpty(htmlString))
            {
                return String.Empty;
            }

            htmlString = htmlString.RemoveHtmlTags();
            htmlString = htmlString.ReplaceHtmlEntities();
            return htmlString;
        }
        
        private static readonly Dictionary<string, string> htmlEntities = new ()
        {
            {"&lt", "<"},
            {"&gt", ">"},
            {"&nbsp", " "},
        };
        
        private static string ReplaceHtmlEntities(this string htmlString)
        {
            foreach (var key in htmlEntities.Keys)
            {
                // The form with a semicolon is replaced first; replacing the bare form first would
                // leave a stray ';'. For example, "&lt;b&gt;" becomes "<b>".
                htmlString = htmlString.Replace(key + ";", htmlEntities[key]).Replace(key, htmlEntities[key]);
            }
            return htmlString;
        }
        
        private static string RemoveHtmlTags(this string htmlstring)
        {
            // "(.|\n)" lets a tag span lines, and "*?" stops at the nearest '>', so "a<b>c</b>"
            // becomes "ac".
            return Regex.Replace(htmlstring, "<(.|\\n)*?>", string.Empty);
        }

    }
}
