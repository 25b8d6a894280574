/*
 * Obtains NLog loggers by name, by a type's full name, by an object's runtime type, or by the
 * declaring type of the calling method found on the stack; a null type or owner falls back to the
 * name "Sydenor".
 */
using System;
using System.Diagnostics;
using NLog;

namespace SydenorLib.Logging
{
    /// <summary>
    /// Hands out NLog loggers named after the class that asks for them.
    /// </summary>
    public static class SydenorLogger
    {
        public static ILogger GetLogger()
        {
            // Frame 1 skips this method itself, so the logger is named after the class that called
            // it.
            Type caller = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return GetLogger(caller);
        }

        public static ILogger GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }

        public static ILogger GetLogger(Type type)
        {
            return LogManager.GetLogger(type?.FullName ?? "Sydenor");
        }

        public static ILogger GetLogger(object owner)
        {
            return GetLogger(owner?.GetType());
        }
    }
}
