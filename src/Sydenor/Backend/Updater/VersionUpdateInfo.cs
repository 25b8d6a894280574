/*
 * Saved update state: manifest versions and installer URL, localized release notes, the
 * CDN-install flag and the fetch time.
 */
using System;
using System.Collections.Generic;

namespace Sydenor.Backend.Updater
{
    public class VersionUpdateInfo
    {
        public string LatestVersion { get; set; }

        public string MinimalVersion { get; set; }

        public string Url { get; set; }

        public List<string> Description { get; set; }

        public bool CdnInstallation { get; set; }

        public DateTime TimeStamp { get; set; }
    }
}
