/*
 * Forwards log messages to the host's log through ApplicationBridge.Log, passing a numeric
 * severity plus the caller's member name, file path and line, which the compiler fills in at each
 * call site. Each public method picks a severity and passes the rest through unchanged. The
 * Exception overloads also log the exception at Error level, then start a HockeyApp report that
 * nobody awaits, so they return before it finishes.
 */
namespace Desktop
{
    class Logging
    {
        /// <summary>
        /// Order matters: the values are cast to int for the host, so Data=0, Info=1, Warn=2,
        /// Error=3.
        /// </summary>
        public enum Level
        {
            Data,
            Info,
            Warn,
            Error,
        }

        /// <summary>
        /// Wraps any exception so the report marks it as non-fatal, keeping the original as
        /// InnerException.
        /// </summary>
        public class NonFatalException : System.Exception
        {
            public NonFatalException(System.Exception inner) : base(null, inner) { }
        }

        public static void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ApplicationBridge.Log((int) Level.Info, filePath, lineNumber, functionName, message);
        }

        public static void Warn(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ApplicationBridge.Log((int) Level.Warn, filePath, lineNumber, functionName, message);
        }

        public static void Error(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ApplicationBridge.Log((int) Level.Error, filePath, lineNumber, functionName, message);
        }

        public static void Data(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ApplicationBridge.Log((int)Level.Data, filePath, lineNumber, functionName, message);
        }

        public static void NoCommit(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            // Level.Error + 1 gives 4, one past the last defined level.
            ApplicationBridge.Log((int)Level.Error + 1, filePath, lineNumber, functionName, message);
        }

        /// <summary>
        /// An argument whose static type is NonFatalException picks the more specific overload
        /// below, so it is not wrapped twice.
        /// </summary>
        public static void Exception(System.Exception e, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            e = new NonFatalException(e);
            // Concatenation calls ToString, so the log holds the wrapper's text followed by the
            // inner exception and its stack trace.
            ApplicationBridge.Log((int)Level.Error, filePath, lineNumber, functionName, "Exception: " + e);
            ReportExceptionAsync(e);
        }

        public static void Exception(NonFatalException e, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ApplicationBridge.Log((int)Level.Error, filePath, lineNumber, functionName, "Exception: " + e);
            ReportExceptionAsync(e);
        }

        /// <summary>
        /// Being async void, callers cannot await or observe it; every failure has to be caught
        /// inside.
        /// </summary>
        static async void ReportExceptionAsync(System.Exception e)
        {
            try
            {
                await ((Microsoft.HockeyApp.HockeyClient)Microsoft.HockeyApp.HockeyClient.Current).HandleExceptionAsync(e);
                // Runs only after HandleExceptionAsync has completed.
                await Microsoft.HockeyApp.HockeyClientWPFExtensions.SendCrashesAsync(Microsoft.HockeyApp.HockeyClient.Current, true);
            }
            catch (System.Exception)
            {
                // A failed report is logged at Error level, with ReportExceptionAsync as the
                // function name.
                Error("Could not report exception to HockeyApp.");
            }
        }
    }
}
