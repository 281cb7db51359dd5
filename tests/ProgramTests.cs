using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The tests run a process named spice64, which every program under test would find.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoClip.Tests
{
    public class ProgramTests : IDisposable
    {
        private static readonly string Built = AppContext.BaseDirectory;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder for prop.txt,
        /// ticker files and clips.
        /// </summary>
        private readonly string _workFolder = Directory.CreateTempSubdirectory("autoclip-").FullName;
        private readonly List<Running> _started = new List<Running>();

        /// <summary>
        /// Processes are stopped first so that nothing is still running in the folder when it is
        /// deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (var running in _started)
            {
                running.Stop();
            }
            Directory.Delete(_workFolder, true);
        }

        [Fact]
        public void PrintsSettingsFromPropTxtAndEndsWhenTheGameIsNotRunning()
        {
            // CRLF line endings check that each setting is still read and echoed without a stray
            // carriage return.
            var program = StartProgram($"path: {_workFolder}\r\nresolution: 1280x720\r\nframerate: 30\r\ncrf: 28\r\ngame_process_name: no-such-game\r\n");

            Assert.Equal(0, program.WaitForExit());
            Assert.Equal(
                "Custom Resolution: 1280x720\nCustom framerate: 30\ncustom crf: 28\ncustom process name: no-such-game\n" +
                "Unable to find no-such-game. Is the game running and TickerHook enabled?\n",
                program.Output);
        }

        [Theory]
        [InlineData("path: /no/such/folder\n", "The path specified in prop.txt does not exist. Using default recording path.")]
        [InlineData(null, "The file prop.txt does not exist. Using default values.")]
        public void FallsBackToDefaults(string propTxt, string message)
        {
            // With null, no prop.txt is written, and the default process name spice64 is expected
            // in the message because no game has been started.
            var program = StartProgram(propTxt);

            Assert.Equal(0, program.WaitForExit());
            Assert.Equal(message + "\nUnable to find spice64. Is the game running and TickerHook enabled?\n", program.Output);
        }

        [Fact]
        public void FramerateThatIsNotANumberEndsTheProgramBeforeConnecting()
        {
            // The exception reaches Output because standard error is merged in; the missing
            // "Attempt" shows the program ended before trying to connect.
            var program = StartProgram("framerate: sixty\n");

            Assert.NotEqual(0, program.WaitForExit());
            Assert.Contains("FormatException", program.Output);
            Assert.DoesNotContain("Attempt", program.Output);
        }

        [Fact]
        public void ConnectsPrintsTheTickerAndEndsOnNormalClose()
        {
            // The expected lines show each ticker message trimmed and upper-cased, so "  Welcome
            // " arrives as WELCOME.
            StartGame(100, "  Welcome  ", "select from 3 songs", "Song one");
            var program = StartProgram(null);

            Assert.Equal(0, program.WaitForExit());
            Assert.Contains(
                "Found spice64, Attempting connection to TickerHookWS...\nAttempt 1 of 5 to connect...\nConnected to TickerHook WebSocket.\n" +
                "Received message: WELCOME\nReceived message: SELECT FROM 3 SONGS\nReceived message: SONG ONE\n",
                program.Output);
            Assert.DoesNotContain("Attempt 2", program.Output);
        }

        [Fact]
        public void ReconnectsAfterAReceiveError()
        {
            // A 60-second pause keeps the second line from being sent before the game is killed,
            // so the connection breaks in the middle of the ticker.
            var firstGame = StartGame(60000, "first game", "never sent");
            var program = StartProgram(null);
            program.WaitFor("Received message: FIRST GAME");

            firstGame.Stop();
            program.WaitFor("Retrying in 10 seconds... 4 attempts remaining.");
            Assert.Contains("Error receiving message: ", program.Output);
            // Started only after the retry message, so the program's second attempt reaches this
            // new game on the same port.
            StartGame(100, "second game");

            Assert.Equal(0, program.WaitForExit());
            Assert.Contains("Attempt 2 of 5 to connect...\nConnected to TickerHook WebSocket.\nReceived message: SECOND GAME\n", program.Output);
            Assert.DoesNotContain("NEVER SENT", program.Output);
        }

        [Fact]
        public void RecordsEachSongIntoACombinedClip()
        {
            var clips = Directory.CreateDirectory(Path.Combine(_workFolder, "clips")).FullName;
            // Twelve copies of a title at 1000 ms each make a song of about twelve seconds; STAGE
            // CLEAR! and STAGE FAILED.. each end a song.
            var ticker = new List<string> { "Welcome", "SELECT FROM 2 SONGS", "SELECT FROM 2 SONGS" };
            ticker.AddRange(Enumerable.Repeat("First Song", 12));
            ticker.AddRange(new[] { "STAGE CLEAR!", "MUSIC SELECT!!" });
            ticker.AddRange(Enumerable.Repeat("Night/Day", 12));
            ticker.AddRange(new[] { "STAGE FAILED..", "MUSIC SELECT!!" });
            StartGame(1000, ticker.ToArray());
            // "23,5" uses a decimal comma to match the de_DE culture set in Start.
            var program = StartProgram($"path: {clips}\ncrf: 23,5\n");

            // Longer limit, since two songs are recorded and then combined.
            Assert.Equal(0, program.WaitForExit(180));
            var files = Directory.GetFiles(clips).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            // The names show "Night/Day" saved as NIGHT_DAY, with the slash replaced.
            Assert.Collection(files,
                name => Assert.StartsWith("FIRST SONG_combined_", name),
                name => Assert.StartsWith("NIGHT_DAY_combined_", name));
            foreach (var name in files)
            {
                Assert.EndsWith(".mp4", name);
                var probe = Start("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{Path.Combine(clips, name)}\"");
                Assert.Equal(0, probe.WaitForExit());
                // ffprobe prints one codec type per stream; once sorted, there must be exactly one
                // audio and one video stream.
                Assert.Equal("audio\nvideo", string.Join("\n", probe.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).OrderBy(type => type)));
            }
        }

        [Fact]
        public void KeepsBothPartsWhenTheCombineFails()
        {
            // A song of two seconds leaves an .mkv that FFmpeg cannot read yet.
            var clips = Directory.CreateDirectory(Path.Combine(_workFolder, "clips")).FullName;
            StartGame(1000, "Short Song", "Short Song", "STAGE FAILED..", "MUSIC SELECT!!");
            var program = StartProgram($"path: {clips}\n");

            Assert.Equal(0, program.WaitForExit());
            Assert.Contains("Failed to combine audio and video.", program.Output);
            // When the combine fails, no .mp4 is left, only the two separate recordings.
            Assert.Equal(new[] { ".mkv", ".wav" }, Directory.GetFiles(clips).Select(Path.GetExtension).OrderBy(extension => extension));
        }

        // Starts the program as a user would, in the work folder, with stubs/ first on PATH.
        private Running StartProgram(string propTxt)
        {
            if (propTxt != null)
            {
                File.WriteAllText(Path.Combine(_workFolder, "prop.txt"), propTxt);
            }
            // The working directory is the work folder, so the program finds prop.txt there.
            return Start("dotnet", $"\"{Path.Combine(Built, "AutoClip.dll")}\"");
        }

        // Starts the stand-in game on a ticker file of the given lines, and waits until it listens.
        private Running StartGame(int pauseMilliseconds, params string[] tickerLines)
        {
            // _started.Count also counts the program, so each game started in a test gets a
            // different ticker file name.
            var ticker = Path.Combine(_workFolder, $"ticker{_started.Count}.txt");
            File.WriteAllLines(ticker, tickerLines);
            var game = Start(Path.Combine(Built, "spice64"), $"\"{ticker}\" {pauseMilliseconds}");
            game.WaitFor("Serving");
            return game;
        }

        private Running Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = _workFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            var stubs = Path.GetFullPath(Path.Combine(Built, "../../../../stubs"));
            // Putting stubs first means anything the program starts by name is looked up there
            // before the system's PATH.
            startInfo.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // A culture that writes decimals with a comma, as many users' systems do.
            startInfo.Environment["LC_ALL"] = "de_DE.UTF-8";
            var running = new Running(startInfo);
            // Recorded here so that Dispose stops it even when an assertion fails in the middle of
            // a test.
            _started.Add(running);
            return running;
        }
    }

    // A started process and what it has printed so far, standard output and error together.
    internal class Running
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public Running(ProcessStartInfo startInfo)
        {
            _process = new Process { StartInfo = startInfo };
            // Data is null when the stream ends; Append ignores it.
            _process.OutputDataReceived += (_, args) => Append(args.Data);
            _process.ErrorDataReceived += (_, args) => Append(args.Data);
            _process.Start();
            // Asynchronous reading must begin after Start, and it keeps the pipes drained so the
            // child never blocks on a full buffer.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                // The output handlers run on other threads, so every read and write of the builder
                // holds this lock.
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public void WaitFor(string text, int seconds = 60)
        {
            // Polls every 100 ms; at the deadline the assertion fails and shows everything printed
            // so far.
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.Now < deadline, $"No \"{text}\" within {seconds} s in:\n{Output}");
                Thread.Sleep(100);
            }
        }

        public int WaitForExit(int seconds = 60)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), $"Still running after {seconds} s:\n{Output}");
            // The wait without a timeout also waits for the asynchronous output handlers to
            // finish, so Output is complete before the exit code is returned.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Stop()
        {
            if (!_process.HasExited)
            {
                // true kills the whole process tree, including any children the program started.
                _process.Kill(true);
                _process.WaitForExit();
            }
        }

        private void Append(string line)
        {
            if (line != null)
            {
                lock (_output)
                {
                    // Lines are joined with '\n' on every platform, which is why the assertions
                    // use '\n'.
                    _output.Append(line).Append('\n');
                }
            }
        }
    }
}
