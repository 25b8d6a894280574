using System;
using System.Text;

namespace SydenorLib.Utils
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// The whole exception: type, message and stack trace of it and of every inner exception (all of an
        /// <see cref="AggregateException"/>'s), whatever the exception's own <c>ToString</c> does.
        /// </summary>
        public static string StrictToString(this Exception exception)
        {
            var builder = new StringBuilder();
            Append(builder, exception, 0);
            return builder.ToString();
        }

        private static void Append(StringBuilder builder, Exception exception, int depth)
        {
            if (exception == null)
            {
                return;
            }

            builder.Append(' ', depth * 2).Append(depth > 0 ? "---> " : string.Empty)
                .Append(exception.GetType().FullName).Append(": ").AppendLine(exception.Message);
            if (exception.StackTrace != null)
            {
                builder.AppendLine(exception.StackTrace);
            }

            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    Append(builder, inner, depth + 1);
                }
            }
            else
            {
                Append(builder, exception.InnerException, depth + 1);
            }
        }
    }
}
