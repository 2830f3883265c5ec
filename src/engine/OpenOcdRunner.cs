/*
 * Starts an external command-line process with standard output and standard error redirected, and
 * collects every line it prints into one list. It stops the process on a timeout or a cancellation
 * request. Run registers each started process in a shared list until it returns, so KillAll,
 * called from another thread, can kill whatever is still running. How a run ended is reported
 * through TimedOut, Killed and ExitCode rather than through exceptions. QuoteArgument turns the
 * argument list into the single command-line string that ProcessStartInfo takes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace St32SwdFlasher.Engine
{
    internal sealed class OpenOcdRunResult
    {
        public OpenOcdRunResult()
        {
            Lines = new List<string>();
        }

        /// <summary>Standard output and standard error, in the order the lines arrived.</summary>
        public List<string> Lines { get; private set; }
        public bool TimedOut { get; set; }

        /// <summary>True when the cancellation token stopped the process.</summary>
        public bool Killed { get; set; }
        public int ExitCode { get; set; }
    }

    /// <summary>Runs one engine process (OpenOCD or J-Link Commander) to completion, timeout or cancel.</summary>
    internal static class OpenOcdRunner
    {
        private static readonly List<Process> Running = new List<Process>();

        public static OpenOcdRunResult Run(string exe, IEnumerable<string> arguments, TimeSpan timeout, CancellationToken token,
            Action<string> onLine = null, string workingDirectory = null)
        {
            var result = new OpenOcdRunResult();
            // Each argument is quoted on its own and the results are joined with single spaces.
            var info = new ProcessStartInfo(exe, string.Join(" ", arguments.Select(QuoteArgument)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = workingDirectory ?? System.IO.Path.GetDirectoryName(exe)
            };

            using (var process = new Process { StartInfo = info })
            {
                // Both streams raise lines on pool threads, possibly at the same time. Adding the
                // line and calling onLine both happen under the list's lock, so onLine calls never
                // overlap and arrive in the same order as Lines. A null Data marks the end of a
                // stream and is skipped.
                DataReceivedEventHandler received = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null)
                    {
                        return;
                    }
                    lock (result.Lines)
                    {
                        result.Lines.Add(e.Data);
                        if (onLine != null)
                        {
                            onLine(e.Data);
                        }
                    }
                };
                process.OutputDataReceived += received;
                process.ErrorDataReceived += received;

                process.Start();
                // A process is registered only after Start succeeds, so KillAll never sees one
                // that failed to start.
                lock (Running)
                {
                    Running.Add(process);
                }
                try
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    Stopwatch watch = Stopwatch.StartNew();
                    // Polling every 50 ms means cancellation and timeout are noticed at most about
                    // 50 ms late. Cancellation is checked first, so when both apply in the same
                    // pass, only Killed is set.
                    while (!process.WaitForExit(50))
                    {
                        if (token.IsCancellationRequested)
                        {
                            result.Killed = true;
                            Kill(process);
                            break;
                        }
                        // The stopwatch starts after the stream reads begin, so the timeout is
                        // measured from slightly after Start.
                        if (watch.Elapsed > timeout)
                        {
                            result.TimedOut = true;
                            Kill(process);
                            break;
                        }
                    }
                    // The parameterless wait also drains the redirected streams.
                    process.WaitForExit();
                    // After a kill, this is whatever code the terminated process reports, so
                    // TimedOut and Killed are the flags that tell how it ended.
                    result.ExitCode = process.ExitCode;
                }
                finally
                {
                    // Removal sits in finally so a process leaves the shared list even when
                    // waiting throws.
                    lock (Running)
                    {
                        Running.Remove(process);
                    }
                }
            }
            return result;
        }

        /// <summary>Kills every engine process started here that still runs (the window is closing).</summary>
        public static void KillAll()
        {
            Process[] running;
            lock (Running)
            {
                // The snapshot is taken under the lock and the kills run outside it. This avoids
                // enumerating a list that Run may change, and Run's removal is never held up by a
                // slow kill.
                running = Running.ToArray();
            }
            foreach (Process process in running)
            {
                Kill(process);
            }
        }

        private static void Kill(Process process)
        {
            try
            {
                // The catch also covers a process that exits between the check and Kill. It also
                // covers one that Run has already disposed after KillAll took its snapshot.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
                // Already gone.
            }
        }

        /// <summary>Quotes one argument for a Windows command line (CommandLineToArgvW rules).</summary>
        internal static string QuoteArgument(string argument)
        {
            // An argument that is non-empty and has no space, tab or double quote passes
            // unchanged. An empty argument falls through and becomes "", so it still counts as one
            // argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                // Backslashes are only counted here, because their meaning depends on what follows
                // them: they are literal before ordinary characters, but escape a following quote.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, the pending backslashes are doubled and one more is added to
                // escape the quote. For example, a\"b becomes "a\\\"b", which parses back to a\"b.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. For example,
            // C:\my dir\ becomes "C:\my dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
