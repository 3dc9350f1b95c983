/*
 * Runs one game host as its own dotnet process, feeds it console commands on standard input and
 * collects every line it prints so tests can wait for expected output. The constructor starts the
 * process and begins reading both output streams into a shared list under a lock. WaitFor walks
 * that list with a cursor, so each call resumes after the last line it returned, and expected
 * lines must be awaited in the order they are printed. Finish and Dispose end the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BrasaVo.Tests
{
    /// <summary>One game instance started as a user starts it: the host, with lines on its standard input.</summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Holds every line from stdout and stderr in arrival order. The reader threads write to
        /// it, so it is always touched under its lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the next line WaitFor will examine; lines before it are spent.
        /// </summary>
        private int _read;
        public readonly string Dir;

        public static string HostDll => Path.Combine(AppContext.BaseDirectory, "host.dll");

        public static string NewDir()
        {
            // Eight hex characters of a new GUID name a fresh temp directory, so each host keeps
            // its own files.
            string dir = Path.Combine(Path.GetTempPath(), "brasavo-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port. The listener is stopped again so
            // the host can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public HostProcess(string dir, string args)
        {
            Dir = dir;
            var info = new ProcessStartInfo("dotnet", $"\"{HostDll}\" --dir \"{dir}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            _process = Process.Start(info);
            // A null Data marks the end of a stream and is not stored. Stderr lines are prefixed
            // so they stand out in failure output.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public HostProcess Send(params string[] lines)
        {
            foreach (string l in lines) _process.StandardInput.WriteLine(l);
            // Flushing hands the commands to the host at once rather than when the buffer fills.
            _process.StandardInput.Flush();
            return this;
        }

        /// <summary>Waits for a line, after those already waited for, that contains the text; returns it.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                // Moves the cursor past non-matching lines and past the matched one, so the next
                // call starts after it.
                lock (_lines)
                    for (; _read < _lines.Count; _read++)
                        if (_lines[_read].Contains(text)) return _lines[_read++];
                // Stops waiting early once the host has exited and every printed line has been
                // read.
                if (_process.HasExited && _read >= _lines.Count) break;
                Thread.Sleep(20);
            }
            throw new Exception($"no line with '{text}' in:\n{Output}");
        }

        /// <summary>Runs the lines, then quits, and returns all that was printed.</summary>
        public string Finish(params string[] lines)
        {
            Send(lines).Send("quit");
            // Gives the host a minute to obey the quit command, then kills its process tree.
            if (!_process.WaitForExit(60000)) _process.Kill(true);
            // The wait without a timeout also waits for the redirected output to drain, so Output
            // holds every line.
            _process.WaitForExit();
            return Output;
        }

        public bool Exited(int seconds)
        {
            return _process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            // Kills the host and any child processes when a test ends without Finish.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
