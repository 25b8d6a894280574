/*
 * Holds an ordered list of pass/fail checks on an IFileDownloader, which DownloaderToLargeFile
 * runs before joining its parts.
 */
using System;
using System.Collections.Generic;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.Backend.Http
{
    public class FileDownloaderValidator
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly List<Func<IFileDownloader, bool>> validationFuncs;

        public FileDownloaderValidator()
        {
            this.validationFuncs = new List<Func<IFileDownloader, bool>>();
        }

        public void AddValidationFunc(Func<IFileDownloader, bool> validFunc)
        {
            validationFuncs.Add(validFunc);
        }

        /// <summary>
        /// Checks run in the order they were added and stop at the first false or thrown exception;
        /// a throw is logged and counts as a failure. An empty list passes.
        /// </summary>
        public bool Validate(IFileDownloader downloader)
        {
            foreach (var func in validationFuncs)
            {
                try
                {
                    if (!func.Invoke(downloader))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "validation Func error");
                    return false;
                }
            }

            return true;
        }
    }
}
