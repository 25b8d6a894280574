/*
 * Mutable struct of one imported file's path, length, check status and low-res flag.
 */
using System;
using Sydenor.Backend.Project;

namespace Sydenor.UI.Screens.Import
{
    public struct ImportedFileItemData
    {
        public string Path;
        public TimeSpan Length;
        public VideoFileCheckResult Status;
        public bool HasLowRes;
    }
}
