using System;
using System.Text;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception and of each inner one, one per line, then the stack trace.
        /// </summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            var builder = new StringBuilder();
            for (var inner = exception; inner != null; inner = inner.InnerException)
            {
                builder.AppendLine(inner.Message);
            }
            builder.Append(exception.StackTrace);
            return builder.ToString();
        }
    }
}
