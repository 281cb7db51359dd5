// Stand-in for the Windows audio device behind NAudio's WASAPI capture, compiled in only when not
// building on Windows: Core Audio (COM) does not exist here. It "captures" a steady sine tone, paced
// by real time, in the usual shared-mode mix format.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private volatile bool _stop;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            _stop = false;
            new Thread(CaptureLoop) { IsBackground = true }.Start();
        }

        // Returns at once, as NAudio's does: the capture thread ends and then raises RecordingStopped.
        public void StopRecording()
        {
            _stop = true;
        }

        // Called from the RecordingStopped handler, so it must not wait on the capture thread.
        public void Dispose()
        {
            _stop = true;
        }

        private void CaptureLoop()
        {
            var clock = Stopwatch.StartNew();
            long framesDone = 0;
            while (!_stop)
            {
                Thread.Sleep(10);
                var framesDue = clock.ElapsedTicks * WaveFormat.SampleRate / Stopwatch.Frequency;
                var frames = (int)(framesDue - framesDone);
                var buffer = new byte[frames * WaveFormat.BlockAlign];
                for (var i = 0; i < frames; i++)
                {
                    // A 440 Hz tone at half scale, the same on every channel.
                    var sample = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * (framesDone + i) / WaveFormat.SampleRate));
                    for (var channel = 0; channel < WaveFormat.Channels; channel++)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(buffer, (i * WaveFormat.Channels + channel) * 4, 4), sample);
                    }
                }
                framesDone += frames;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }
    }

    public class WasapiLoopbackCapture : WasapiCapture
    {
    }
}
