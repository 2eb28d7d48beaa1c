/*
 * Starts the example game as its own dotnet process and gathers every line it prints, stdout and
 * stderr alike, into one shared list. Tests drive it by writing commands to its standard input and
 * then polling that list with regular expressions. Most helpers record LineCount before sending,
 * so they only match lines printed after the command. Server reads back the port the game reports,
 * and Client connects to that port, so a client always needs a server made by Server. File and
 * FileHas read from the game's BepInEx/config folder, and Dispose kills the process tree if it is
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The host example run as a player would run it: commands in, what it prints out.</summary>
    public sealed class GameProcess : IDisposable
    {
        /// <summary>
        /// Swaps the "tests/bin" part of the test's own base directory for "example/bin", so the
        /// build subfolders under bin stay the same on both sides.
        /// </summary>
        private static readonly string Example = Path.Combine(
            AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")), "Example.dll");

        private readonly Process _process;
        /// <summary>
        /// Output and error lines share this list in arrival order. The reader callbacks add to it
        /// on other threads, so every read and write takes its lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public GameProcess(string dir, params string[] args)
        {
            Dir = dir;
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.ArgumentList.Add(Example);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            // "--dir" is added after the caller's arguments, so it always comes last on the
            // command line.
            start.ArgumentList.Add("--dir");
            start.ArgumentList.Add(dir);
            _process = new Process { StartInfo = start };
            // A null Data marks the end of the stream and is not stored.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            // Asynchronous reading can only begin after Start.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Dir { get; }
        public int Port { get; private set; }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public static string NewDir()
        {
            // Each call makes a new folder under the temp path, named "pcc-" plus the first 8 hex
            // digits of a new GUID.
            string dir = Path.Combine(Path.GetTempPath(), "pcc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static GameProcess Server(string dir, params string[] args)
        {
            // Port 0 lets the game pick a free port.
            List<string> all = new List<string> { "server", "--port", "0" };
            all.AddRange(args);
            GameProcess server = new GameProcess(dir, all.ToArray());
            server.Port = int.Parse(server.WaitFor(@"listening on \S+:(\d+)").Groups[1].Value);
            server.WaitFor("World .* started");
            return server;
        }

        public static GameProcess Client(GameProcess server, string dir, params string[] args)
        {
            // Uses the port that Server parsed. It stays 0 for a GameProcess that was not made by
            // Server.
            List<string> all = new List<string> { "client", "--port", server.Port.ToString() };
            all.AddRange(args);
            GameProcess client = new GameProcess(dir, all.ToArray());
            client.WaitFor("World .* started");
            return client;
        }

        public void Send(params string[] commands)
        {
            try
            {
                // If the game has already exited, the write throws IOException and any remaining
                // commands are dropped.
                foreach (string command in commands) _process.StandardInput.WriteLine(command);
                _process.StandardInput.Flush();
            }
            catch (IOException)
            {
                // the game has ended already
            }
        }

        /// <summary>Waits for a line that matches, printed after the first <paramref name="from"/> lines.</summary>
        public Match WaitFor(string pattern, int seconds = 30, int from = 0)
        {
            // Each pass rescans every line from index from and returns the first match, then
            // sleeps 50 ms. After the timeout it throws with the whole output attached, so the
            // failure shows what was printed.
            Regex regex = new Regex(pattern);
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (_lines)
                    for (int i = from; i < _lines.Count; i++)
                        if (regex.Match(_lines[i]) is { Success: true } match) return match;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("No line matching '" + pattern + "' in:\n" + Output);
        }

        public int LineCount
        {
            get { lock (_lines) return _lines.Count; }
        }

        /// <summary>Runs a look (map, hud, gui, players, config) and gives the lines it printed.</summary>
        public string Look(string command)
        {
            int from = LineCount;
            Send(command);
            // "gui" and "config" both fall through to the "^GUI:" header.
            string header = command == "hud" ? "^hudroot" : command == "map" ? "^Map pins:" : command == "players" ? "^Players:" : "^GUI:";
            WaitFor(header, 30, from);
            // Gives the rest of the block time to arrive after its header before it is cut out.
            Thread.Sleep(300);
            List<string> block = new List<string>();
            lock (_lines)
            {
                int start = _lines.FindIndex(from, line => Regex.IsMatch(line, header));
                // The block is the header line plus the lines that follow it, as long as each
                // starts with two spaces or is exactly "Players on the map:". It stops at the
                // first line that is neither.
                for (int i = start; i < _lines.Count && (i == start || _lines[i].StartsWith("  ") || _lines[i] == "Players on the map:"); i++)
                    block.Add(_lines[i]);
            }
            return string.Join("\n", block);
        }

        /// <summary>Repeats a look until what it shows has all the texts, and gives that.</summary>
        public string LookUntil(string command, params string[] texts)
        {
            string shown = Repeat(command, view => Array.TrueForAll(texts, view.Contains), 30);
            // Asserting again after Repeat times out makes the failure show the last view.
            foreach (string text in texts) Assert.Contains(text, shown);
            return shown;
        }

        /// <summary>Repeats a look until what it shows lacks the text, and gives that.</summary>
        public string LookWithout(string command, string text, int seconds = 30)
        {
            string shown = Repeat(command, view => !view.Contains(text), seconds);
            Assert.DoesNotContain(text, shown);
            return shown;
        }

        private string Repeat(string command, Predicate<string> done, int seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Looks at least once. There is no sleep between tries because each Look already waits
            // at least 300 ms.
            string shown = Look(command);
            while (!done(shown) && clock.Elapsed.TotalSeconds < seconds) shown = Look(command);
            return shown;
        }

        /// <summary>The index of a control in an admin's settings window, once its admin button is drawn.</summary>
        public int AdminConfigIndex(string control)
        {
            string window = LookUntil("config", control, "button \"Sync everybody's pins now\"");
            // For a window line such as '#17 textfield "Berries"', this gives 17.
            return int.Parse(Regex.Match(window, @"#(\d+) " + Regex.Escape(control)).Groups[1].Value);
        }

        /// <summary>Waits until a file in the config folder has the text, and gives the file.</summary>
        public string FileHas(string name, string text, int seconds = 30)
        {
            Stopwatch clock = Stopwatch.StartNew();
            string content = File(name);
            // File returns "" while the file is missing, so this loop keeps polling every 100 ms
            // until the text appears or the time runs out.
            while (!content.Contains(text) && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(100);
                content = File(name);
            }
            Assert.Contains(text, content);
            return content;
        }

        /// <summary>Sends the command, waits for its answer and gives the line from there.</summary>
        public string Ask(string command, string answer)
        {
            int from = LineCount;
            Send(command);
            // answer is used as a regex prefix, so the value runs from the answer to the end of
            // that line.
            return WaitFor(answer + ".*", 30, from).Value;
        }

        public void Wait(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>Stops the game's process, or lets it go on, so that what reaches it meanwhile is read in one frame.</summary>
        public void Pause(bool paused)
        {
            // Sends SIGSTOP or SIGCONT through the system kill command.
            Process.Start("kill", (paused ? "-STOP " : "-CONT ") + _process.Id).WaitForExit();
        }

        public string File(string name)
        {
            string path = Path.Combine(Dir, "BepInEx", "config", name);
            try
            {
                return System.IO.File.ReadAllText(path);
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException both derive from
                // IOException, so a file that does not exist yet reads as "".
                return "";
            }
        }

        public int Quit()
        {
            Send("quit");
            Assert.True(_process.WaitForExit(30000), "The game did not quit:\n" + Output);
            // Without a timeout, WaitForExit also waits for the asynchronous output readers to
            // finish, so Output holds everything the game printed.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
