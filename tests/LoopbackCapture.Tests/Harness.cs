using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NAudio.Wave;

namespace LoopbackCapture.Tests
{
    // Synthetic drums, the built programs and the packets they send, shared by the tests.
    internal static class Harness
    {
        // Dembow: kicks on the beats, snares on the sixteenths 3, 6, 11 and 14 of the bar.
        internal static float[] Dembow(int rate, double bpm, double seconds)
        {
            // The fixed seed makes the noise, and so every generated signal, identical on each
            // run.
            Random random = new Random(1);
            float[] samples = new float[(int)(rate * seconds)];
            // This is the sixteenth length in samples: 60 / 95 / 4 * 22050 ≈ 3481.6 at 95 BPM.
            // Each hit's start is step times this value, truncated, so rounding does not build up
            // over the bars.
            double sixteenth = 60.0 / bpm / 4.0 * rate;
            for (int step = 0; step * sixteenth < samples.Length; step++)
            {
                int slot = step % 16;
                // Slots 0, 4, 8 and 12 are kicks; every slot that is neither a kick nor one of the
                // four snare slots is skipped.
                bool kick = slot % 4 == 0;
                if (!kick && slot != 3 && slot != 6 && slot != 11 && slot != 14)
                {
                    continue;
                }
                int start = (int)(step * sixteenth);
                // Each hit lasts rate / 5 samples, which is 200 ms, and is cut off at the end of
                // the buffer. Hits are added together, so overlapping tails sum.
                for (int i = 0; i < rate / 5 && start + i < samples.Length; i++)
                {
                    double t = (double)i / rate;
                    // The kick is a 60 Hz sine decaying as e^-20t plus a short noise click. The
                    // snare is noise decaying as e^-30t.
                    samples[start + i] += kick
                        ? (float)(0.6 * Math.Sin(2 * Math.PI * 60 * t) * Math.Exp(-20 * t) + 0.3 * (random.NextDouble() - 0.5) * Math.Exp(-200 * t))
                        : (float)(0.8 * (random.NextDouble() - 0.5) * Math.Exp(-30 * t));
                }
            }
            // A faint noise floor, as recorded music never falls to digital silence.
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] += (float)(0.001 * (random.NextDouble() - 0.5));
            }
            return samples;
        }

        internal static string WriteWav(float[] samples, int rate)
        {
            // A fresh name in the temp folder keeps tests from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "drums-" + Guid.NewGuid().ToString("N") + ".wav");
            using (WaveFileWriter writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1)))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
            return path;
        }

        // Starts a built program of the test's folder with dotnet, as a user starts it.
        internal static Process Start(string program, string arguments, params (string Name, string? Value)[] environment)
        {
            // The program path is resolved against the test's output folder.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program) + " " + arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach ((string name, string? value) in environment)
            {
                // A null value removes the variable, so the child does not inherit it from the
                // test process, as with LOOPBACK_WAV for a run with no audio.
                if (value == null)
                {
                    info.Environment.Remove(name);
                }
                else
                {
                    info.Environment[name] = value;
                }
            }
            return Process.Start(info)!;
        }

        // The packets that arrive until one matches `until` or the time runs out.
        internal static List<string> Receive(UdpClient udp, Func<string, bool> until, int timeoutMs)
        {
            List<string> packets = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                // The socket timeout is the time left, at least 1 ms, because a timeout of 0 would
                // wait forever.
                udp.Client.ReceiveTimeout = (int)Math.Max(1, timeoutMs - clock.ElapsedMilliseconds);
                IPEndPoint? from = null;
                try
                {
                    packets.Add(Encoding.UTF8.GetString(udp.Receive(ref from)));
                }
                catch (SocketException)
                {
                    // A timeout surfaces as a SocketException and ends the wait with the packets
                    // that have arrived.
                    break;
                }
                // A packet that satisfies the condition is kept, as the last element of the list.
                if (until(packets[packets.Count - 1]))
                {
                    break;
                }
            }
            return packets;
        }
    }
}
