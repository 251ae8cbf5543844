/*
 * Logging sink for the whole integrator. Every entry goes through WriteLine, which stamps the
 * time, kind and the calling thread's scope, prints the line to the console and appends it to a
 * daily file named {log}-yyyy-MM-dd.log in Logs beside the program. The error methods write to the
 * "integrator" log; LineLogger writes to "lines". BeginScope sets the scope for the current thread
 * and returns a token that restores the previous scope, so nested scopes unwind correctly when
 * disposed in reverse order.
 */
using System;
using System.IO;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Log de eventos e erros do Integrator: linhas de texto na pasta Logs ao lado do programa e no console.
    /// </summary>
    public static class ErrorsLogger
    {
        /// <summary>
        /// One lock for all logs, so lines from different threads never interleave in the console
        /// or in a file.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Each thread has its own scope, and a new thread starts with null, which prints no
        /// brackets.
        /// </summary>
        [ThreadStatic]
        private static string _currentScope;

        public static string CurrentScope
        {
            get { return _currentScope; }
        }

        public static IDisposable BeginScope(string scope)
        {
            var previous = _currentScope;
            _currentScope = scope;
            return new Scope(previous);
        }

        public static void Log(string message)
        {
            Write("INFO", message);
        }

        public static void LogError(string message)
        {
            Write("ERRO", message);
        }

        public static void LogError(Exception exception)
        {
            // A null exception still writes an "ERRO" line, with an empty message.
            Write("ERRO", exception == null ? string.Empty : exception.ToString());
        }

        public static void LogError(string title, string message)
        {
            Write("ERRO", title + " | " + message);
        }

        public static void LogError(string title, string message, Exception exception)
        {
            Write("ERRO", title + " | " + message + (exception == null ? string.Empty : " | " + exception));
        }

        /// <summary>Grava "data tipo [escopo] mensagem" no console e em Logs/{log}-{data}.log.</summary>
        internal static void WriteLine(string log, string kind, string message)
        {
            var scope = _currentScope;
            var fileName = string.Format("{0}-{1:yyyy-MM-dd}.log", log, DateTime.Now);
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2} {3}", DateTime.Now, kind,
                string.IsNullOrEmpty(scope) ? string.Empty : " [" + scope + "]", message);
            lock (Sync)
            {
                Console.WriteLine(line);
                try
                {
                    var folder = Path.Combine(AppContext.BaseDirectory, "Logs");
                    // Has no effect when the folder already exists.
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, fileName), line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        private static void Write(string level, string message)
        {
            WriteLine("integrator", level, message);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _previous;

            public Scope(string previous)
            {
                _previous = previous;
            }

            /// <summary>
            /// Restores the scope on the thread that calls Dispose.
            /// </summary>
            public void Dispose()
            {
                _currentScope = _previous;
            }
        }
    }
}
