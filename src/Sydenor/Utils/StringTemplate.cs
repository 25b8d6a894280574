/*
 * Renders a template in one regex pass, replacing {name} placeholders from a dictionary and
 * handling backslash escapes. Each match is either a backslash plus the next character or a braced
 * name of letters, digits, underscore, dot or hyphen. Listed escapes become their mapped text and
 * present names become their string form. Unknown escapes, missing names and everything else stay
 * as written.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SydenorLib.Utils;

namespace Sydenor.Utils
{
    public static class StringTemplate
    {
        private static readonly Dictionary<char, string> EscapeChars = new Dictionary<char, string>
        {
            { 'r', "\r" },
            { 'n', "\n" },
            { '\\', "\\" },
            { '{', "{" },
        };

        private static readonly Regex RenderExpr = new Regex(@"\\.|{([A-Za-z0-9_.\-]+)}",
            RegexOptions.Compiled);

        public static string Render(string template,
            IDictionary<string, object> variables)
        {
            if (template == null) return null;
            if (variables == null) throw new ArgumentNullException(nameof(variables));

            return
                RenderExpr.Replace(template,
                    match =>
                    {
                        switch (match.Value[0])
                        {
                            case '\\':
                                return EscapeChars.TryGetValue(match.Value[1], out var escapeString)
                                    ? escapeString : match.Value;
                            case '{' when variables.TryGetValue(match.Groups[1].Value, out var value):
                                return StringUtils.ToString(value, null);
                            default:
                                return match.Value;
                        }
                    });
        }
    }
}
