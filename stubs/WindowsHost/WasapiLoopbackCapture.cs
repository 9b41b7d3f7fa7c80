// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture (the system's audio output), which only Windows
// has. It plays the WAV file that LOOPBACK_WAV names as what the system plays: float32 frames of the
// file's rate and channels, 10 ms at a time, paced in real time. After the end of the file, or with
// no file, it delivers nothing, as a system on which nothing plays.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public sealed class WasapiLoopbackCapture
    {
        private readonly string? path = Environment.GetEnvironmentVariable("LOOPBACK_WAV");

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public WasapiLoopbackCapture()
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                path = null;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
                return;
            }
            using (WaveFileReader reader = new WaveFileReader(path))
            {
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
            }
        }

        public void StartRecording()
        {
            if (path == null)
            {
                return;
            }
            Thread thread = new Thread(Play) { IsBackground = true, Name = "Loopback stand-in" };
            thread.Start();
        }

        private void Play()
        {
            using WaveFileReader reader = new WaveFileReader(path!);
            ISampleProvider samples = reader.ToSampleProvider();
            float[] block = new float[WaveFormat.SampleRate / 100 * WaveFormat.Channels];
            Stopwatch clock = Stopwatch.StartNew();
            int read;
            for (long blocks = 1; (read = samples.Read(block, 0, block.Length)) > 0; blocks++)
            {
                byte[] buffer = new byte[read * sizeof(float)];
                Buffer.BlockCopy(block, 0, buffer, 0, buffer.Length);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                // Each block is due 10 ms after the one before it.
                long wait = blocks * 10 - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }
    }
}
