using System;
using System.Collections.Generic;
using System.Globalization;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Translation
{
    /// <summary>
    /// A named group of translated texts (<c>[Name]</c> section of the translations file) of an <see cref="I18nManager"/>.
    /// </summary>
    public class I18nBundle
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly I18nManager manager;
        private readonly HashSet<string> reportedMissingKeys = new HashSet<string>();

        internal I18nBundle(I18nManager manager, string name)
        {
            this.manager = manager;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The text of <paramref name="key"/>, formatted with <paramref name="args"/> when any are given
        /// (<c>{0}</c>, <c>{1}</c>…). Never null: a missing key gives the key itself.
        /// </summary>
        public string Get(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            if (!TryGetString(key, out var text, false))
            {
                text = key;
            }

            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args);
            }
            catch (FormatException e)
            {
                Log.Warn(e, "Translation {Bundle}.{Key} does not fit its {Count} arguments: {Text}", Name, key, args.Length, text);
                return text;
            }
        }

        /// <summary>
        /// Looks <paramref name="key"/> up; false (and <paramref name="value"/> null) when it is not a key of this bundle.
        /// <paramref name="silent"/> skips the warning about a missing key (for texts that may be plain text).
        /// </summary>
        public bool TryGetString(string key, out string value, bool silent = false)
        {
            value = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            if (manager.TryGetText(Name, key, out value))
            {
                return true;
            }

            if (!silent)
            {
                bool firstTime;
                lock (reportedMissingKeys)
                {
                    firstTime = reportedMissingKeys.Add(key);
                }

                if (firstTime)
                {
                    Log.Warn("Missing translation {Bundle}.{Key} ({Lang})", Name, key, manager.Lang);
                }
            }

            return false;
        }
    }
}
