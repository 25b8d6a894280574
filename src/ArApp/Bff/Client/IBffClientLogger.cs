using System;

namespace ArApp.Bff.Client
{
    /// <summary>
    /// Where the BFF client writes its log (message templates with values).
    /// </summary>
    public interface IBffClientLogger
    {
        void LogDebug(string message, params object[] values);

        void LogInformation(string message, params object[] values);

        void LogWarning(string message, params object[] values);

        void LogWarning(Exception ex, string message, params object[] values);

        void LogError(string message, params object[] values);

        void LogError(Exception ex, string message, params object[] values);
    }
}
