/*
 * Waits for a game process, then listens on a local WebSocket for text messages and uses their
 * order to start and stop a recording of the screen and system audio. Main loads settings from
 * prop.txt, checks for the process, and hands control to the retry loop, which opens one
 * connection per attempt. Starting a recording runs a WASAPI loopback capture into a WAV file on a
 * worker task and an ffmpeg process that grabs the desktop into an MKV file. Stopping waits for
 * the audio capture to finish, kills ffmpeg, then runs a second ffmpeg that muxes both files into
 * an MP4. The file paths, writer, capture and process live in static fields shared by start and
 * stop, so the isRecording flag in ConnectWebSocket is what keeps each start paired with one stop.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace _2dxAutoClip
{
    internal class Program
    {
        private static readonly string WebsocketAddress = "localhost";
        private static readonly int WebsocketPort = 10573;

        /// <summary>
        /// Set during type initialisation from the current user name; LoadSettingsFromPropFile may
        /// replace it with a folder read from prop.txt.
        /// </summary>
        private static string _recordingFolderPath = GetDefaultVideosFolderPath();
        private static WaveFileWriter _writer = null;
        private static Process _ffmpegProcess;
        private static WasapiCapture _waveSource;
        /// <summary>
        /// Starts signaled, so StopAudioRecording returns at once if no capture was started.
        /// StartAudioRecording resets it, and the RecordingStopped handler or the failure path sets
        /// it again.
        /// </summary>
        private static readonly ManualResetEventSlim _audioStopped = new ManualResetEventSlim(true);
        /// <summary>
        /// Written at each recording start and read by StopRecording to find the files to mux. A
        /// new recording overwrites both paths.
        /// </summary>
        private static string _audioFilePath = null;
        private static string _videoFilePath = null;

        /// <summary>
        /// These defaults are replaced by matching keys in prop.txt.
        /// </summary>
        private static string _resolution = "1920x1080";
        private static int _framerate = 60;
        private static float _crf = 23;
        private static string _gameProcessName = "spice64";

        /// <summary>
        /// Settings load first because prop.txt can change the process name being checked.
        /// GetProcessesByName expects the name without ".exe".
        /// </summary>
        private static async Task Main(string[] args)
        {
            LoadSettingsFromPropFile();

            if (Process.GetProcessesByName(_gameProcessName).Length > 0)
            {
                Console.WriteLine("Found " + _gameProcessName + ", Attempting connection to TickerHookWS...");
                await TryConnectWebSocket();
            }
            else
            {
                Console.WriteLine("Unable to find " + _gameProcessName + ". Is the game running and TickerHook enabled?");
                return;
            }
        }

        /// <summary>
        /// Reads "key: value" lines from prop.txt in the working directory. A key is matched only
        /// at the very start of a line and is case-sensitive; a later duplicate key overrides an
        /// earlier one. Splitting on '\n' alone leaves a trailing '\r' in CRLF files, and the Trim
        /// on each value removes it. int.Parse and float.Parse throw on malformed numbers, and
        /// float.Parse reads the current culture's decimal separator.
        /// </summary>
        private static void LoadSettingsFromPropFile()
        {
            if (File.Exists("prop.txt"))
            {
                var lines = File.ReadAllText("prop.txt").Split('\n');
                foreach (var line in lines)
                {
                    // Reading path
                    if (line.StartsWith("path:"))
                    {
                        // For example, "path: D:\Clips\r" yields "D:\Clips".
                        var folderPath = line.Substring("path:".Length).Trim();
                        if (Directory.Exists(folderPath))
                        {
                            _recordingFolderPath = folderPath;
                        }
                        else
                        {
                            Console.WriteLine("The path specified in prop.txt does not exist. Using default recording path.");
                            // A missing folder is not created here; the default path is used
                            // instead.
                            _recordingFolderPath = GetDefaultVideosFolderPath();
                        }
                    }

                    // Reading resolution
                    if (line.StartsWith("resolution:"))
                    {
                        _resolution = line.Substring("resolution:".Length).Trim();
                        Console.WriteLine("Custom Resolution: " + _resolution);
                    }

                    // Reading framerate
                    if (line.StartsWith("framerate:"))
                    {
                        _framerate = int.Parse(line.Substring("framerate:".Length).Trim());
                        Console.WriteLine($"Custom framerate: {_framerate}");
                    }

                    // Reading CRF
                    if (line.StartsWith("crf:"))
                    {
                        _crf = float.Parse(line.Substring("crf:".Length).Trim());
                        Console.WriteLine($"custom crf: {_crf}");
                    }

                    // Reading game_process_name
                    if (line.StartsWith("game_process_name:"))
                    {
                        _gameProcessName = line.Substring("game_process_name:".Length).Trim();
                        Console.WriteLine("custom process name: " + _gameProcessName);
                    }
                }
            }
            else
            {
                Console.WriteLine("The file prop.txt does not exist. Using default values.");
                _recordingFolderPath = GetDefaultVideosFolderPath();
            }
        }

        /// <summary>
        /// Builds the path from the user name alone, so a user named &lt;name&gt; gets
        /// C:\Users\&lt;name&gt;\Videos.
        /// </summary>
        private static string GetDefaultVideosFolderPath()
        {
            var username = Environment.UserName;
            return Path.Combine($"C:\\Users\\{username}", "Videos");
        }

        /// <summary>
        /// Makes up to five attempts with ten seconds between them. ConnectWebSocket also returns
        /// true when an open connection ends without a receive error, so a normal close stops the
        /// retries as well.
        /// </summary>
        private static async Task TryConnectWebSocket()
        {
            var attempt = 0;

            while (attempt < 5)
            {
                Console.WriteLine($"Attempt {attempt + 1} of 5 to connect...");
                if (await ConnectWebSocket())
                {
                    break;
                }

                attempt++;
                if (attempt < 5)
                {
                    Console.WriteLine($"Retrying in 10 seconds... {5 - attempt} attempts remaining.");
                    await Task.Delay(10000);
                }
            }

            // attempt reaches 5 only when every attempt failed, because a success breaks out
            // before the increment.
            if (attempt == 5)
            {
                Console.WriteLine("Failed to connect after 5 attempts.");
            }
        }

        /// <summary>
        /// Handles one connection until the socket leaves the Open state. It returns false if the
        /// connect fails or a receive throws, and true otherwise. Its state variables are local, so
        /// each new connection starts with no recording flags set.
        /// </summary>
        private static async Task<bool> ConnectWebSocket()
        {
            var serverUri = new Uri($"ws://{WebsocketAddress}:{WebsocketPort}");
            var reconnecting = false;
            var lastMessage = string.Empty;
            var consecutiveMessageCount = 0;
            var isRecording = false;
            var currentSongName = string.Empty;
            var shouldCheckForMusicSelect = false;

            using (var clientWebSocket = new ClientWebSocket())
            {
                try
                {
                    await clientWebSocket.ConnectAsync(serverUri, CancellationToken.None);
                    Console.WriteLine("Connected to TickerHook WebSocket.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error connecting to TickerHook WebSocket: " + ex.Message);
                    return false;
                }

                // Each receive is decoded as one complete message of at most 1024 bytes.
                var buffer = new byte[1024];

                while (clientWebSocket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error receiving message: " + ex.Message);
                        reconnecting = true;
                        break;
                    }

                    // Upper-casing makes the Contains and EndsWith checks below case-insensitive.
                    // Trim lets repeats that differ only in surrounding whitespace compare equal.
                    var message = Encoding.UTF8.GetString(buffer, 0, result.Count).Trim().ToUpper();
                    Console.WriteLine("Received message: " + message);

                    // Check for duplicate messages
                    if (message == lastMessage && !message.Contains("SELECT FROM"))
                    {
                        // A message containing "SELECT FROM" never counts as a repeat, so it
                        // always resets the run to 1. For example, "SONG A" then "SONG A" gives a
                        // count of 2. "SONG A", "X", "SONG A" gives 1 each time.
                        consecutiveMessageCount++;
                    }
                    else
                    {
                        consecutiveMessageCount = 1;
                        lastMessage = message;
                    }

                    // Start recording on duplicate messages
                    if (consecutiveMessageCount >= 2 && !message.Contains("SELECT FROM") && !isRecording)
                    {
                        // The repeated message itself becomes the song name used in the file
                        // names.
                        currentSongName = message;
                        Console.WriteLine("Starting recording...");
                        StartRecording(currentSongName);
                        isRecording = true;
                    }

                    // Handle stopping recording
                    if (isRecording)
                    {
                        // Stopping takes two steps. A message ending in "CLEAR!" or "FAILED.."
                        // arms the check, and only a later message containing "MUSIC SELECT!!"
                        // stops the recording. Without that arming step, a MUSIC SELECT message
                        // during a recording is ignored.
                        if (shouldCheckForMusicSelect && message.Contains("MUSIC SELECT!!"))
                        {
                            Console.WriteLine("Stopping recording...");
                            StopRecording(currentSongName);
                            isRecording = false;
                            shouldCheckForMusicSelect = false;
                        }
                        else if (message.EndsWith("CLEAR!") || message.EndsWith("FAILED.."))
                        {
                            shouldCheckForMusicSelect = true;
                        }
                    }
                }

                // True when the socket left the Open state without a receive exception.
                return !reconnecting;
            }
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. The extra quote
        /// replacement covers platforms whose list omits '"', which would otherwise end the quoted
        /// paths in the ffmpeg arguments. On Windows, "A/B:C" becomes "A_B_C".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Replace('"', '_');
        }

        /// <summary>
        /// Audio starts on a thread-pool task while ffmpeg starts on the caller's thread, so
        /// _audioFilePath may still be unset when this returns. Each file takes its own timestamp,
        /// so the two names can differ by a second.
        /// </summary>
        private static void StartRecording(string songName)
        {
            songName = SanitizeFileName(songName);
            Task.Run(() => StartAudioRecording(songName));
            StartFfmpegRecording(songName);
        }

        private static void StartAudioRecording(string songName)
        {
            try
            {
                var dateTimeString = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                _audioFilePath = Path.Combine(_recordingFolderPath, $"{songName}_{dateTimeString}.wav");
                Directory.CreateDirectory(Path.GetDirectoryName(_audioFilePath));
                // Loopback capture records what the default output device plays, and the WAV
                // writer adopts its format.
                _waveSource = new WasapiLoopbackCapture();
                _writer = new WaveFileWriter(_audioFilePath, _waveSource.WaveFormat);
                _waveSource.DataAvailable += (sender, args) =>
                {
                    // Runs on the capture thread for each filled buffer.
                    _writer.Write(args.Buffer, 0, args.BytesRecorded);
                };
                // The writer must be disposed when capture stops so the WAV header is finished;
                // the capture object is disposed here as well, and StopAudioRecording waits for it.
                _waveSource.RecordingStopped += (sender, args) =>
                {
                    _writer.Dispose();
                    _waveSource.Dispose();
                    _audioStopped.Set();
                };
                // Reset comes before StartRecording. If it came after, a RecordingStopped raised
                // quickly could set the event and then be overwritten, leaving StopAudioRecording
                // waiting forever.
                _audioStopped.Reset();
                _waveSource.StartRecording();
                Console.WriteLine("WASAPI Audio recording started.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error starting audio recording: " + ex.Message);
                // Setting the event on failure lets StopAudioRecording's wait return instead of
                // blocking.
                _audioStopped.Set();
            }
        }

        private static void StartFfmpegRecording(string songName)
        {
            var dateTimeString = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            _videoFilePath = Path.Combine(_recordingFolderPath, $"{songName}_{dateTimeString}.mkv");
            // ddagrab captures desktop output 0 on the GPU; hwdownload and format=bgra bring the
            // frames into system memory for libx264. The CRF uses invariant formatting so 23.5 is
            // written with a '.', and -y overwrites an existing file.
            string ffmpegArgs = $"-framerate {_framerate} " +
                                $"-filter_complex \"ddagrab=0,hwdownload,format=bgra\" " +
                                $"-c:v libx264 -tune zerolatency -crf {_crf.ToString(CultureInfo.InvariantCulture)} -video_size {_resolution} -movflags +faststart -y \"{_videoFilePath}\"";


            _ffmpegProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ffmpeg",
                    Arguments = ffmpegArgs,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            // Redirecting stderr and reading it asynchronously forwards ffmpeg's log lines and
            // keeps the pipe drained, so ffmpeg does not stall on a full buffer.
            _ffmpegProcess.ErrorDataReceived += (_, args) => Console.WriteLine(args.Data);
            _ffmpegProcess.Start();
            _ffmpegProcess.BeginErrorReadLine();
            Console.WriteLine("FFmpeg recording started.");
        }

        /// <summary>
        /// The order matters: the WAV must be finalised and ffmpeg must have exited before the mux
        /// reads both files. Sanitising again is harmless because replacing already-replaced
        /// characters changes nothing.
        /// </summary>
        private static void StopRecording(string songName)
        {
            songName = SanitizeFileName(songName);
            StopAudioRecording();
            StopFfmpegRecording();
            CombineAudioAndVideo(_videoFilePath, _audioFilePath, songName);
        }

        private static void StopAudioRecording()
        {
            // StopRecording returns before the capture thread has raised RecordingStopped.
            _waveSource?.StopRecording();
            // Blocks until the RecordingStopped handler has disposed the writer and capture, or
            // until the failure path has set the event.
            _audioStopped.Wait();
            Console.WriteLine("WASAPI Audio recording stopped.");
        }

        private static void StopFfmpegRecording()
        {
            // If ffmpeg has already exited, the process object is neither disposed nor cleared.
            if (_ffmpegProcess != null && !_ffmpegProcess.HasExited)
            {
                _ffmpegProcess.Kill();
                // Waiting for exit ensures the MKV is no longer being written when the mux opens
                // it. Clearing the field makes a repeated stop do nothing.
                _ffmpegProcess.WaitForExit();
                _ffmpegProcess.Dispose();
                _ffmpegProcess = null;
                Console.WriteLine("FFmpeg recording stopped.");
            }
        }

        /// <summary>
        /// The video stream is copied unchanged and only the audio is encoded to AAC. The output
        /// file takes a third timestamp of its own.
        /// </summary>
        private static void CombineAudioAndVideo(string videoFilePath, string audioFilePath, string songName)
        {
            // Define the output file path
            var outputVideoPath = Path.Combine(_recordingFolderPath, $"{songName}_combined_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.mp4");

            // FFmpeg command to combine audio and video without re-encoding the video
            string arguments = $"-y -i \"{videoFilePath}\" -i \"{audioFilePath}\" -c:v copy -c:a aac -strict experimental \"{outputVideoPath}\"";

            using (var ffmpegProcess = Process.Start(new ProcessStartInfo
            {
                FileName = "ffmpeg",
                Arguments = arguments,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                if (ffmpegProcess == null)
                {
                    Console.WriteLine("FFmpeg failed to start.");
                    return;
                }

                // Read FFmpeg output
                string ffmpegError = ffmpegProcess.StandardError.ReadToEnd();
                // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a
                // full pipe while this thread waits.
                ffmpegProcess.WaitForExit();

                // Log FFmpeg output for debugging
                Console.WriteLine("FFmpeg Error: " + ffmpegError);
                // Success is judged by whether the output file exists, not by the exit code.
                if (File.Exists(outputVideoPath))
                {
                    Console.WriteLine("Audio and video have been successfully combined.");

                    // Clean up individual files; after a failure both are kept
                    File.Delete(videoFilePath);
                    File.Delete(audioFilePath);
                }
                else
                {
                    Console.WriteLine("Failed to combine audio and video. Check the logs for errors.");
                }
            }
        }
    }
}
