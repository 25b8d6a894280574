using System;

namespace SydenorLib.Analytics
{
    public static class AnalyticsExceptionExtension
    {
        /// <summary>
        /// Short failure reason for analytics: exception type and message.
        /// </summary>
        public static string ToAnalyticReasonMessage(this Exception e)
        {
            if (e == null)
            {
                return null;
            }

            return $"{e.GetType().Name}: {e.Message}";
        }
    }
}
