/*
 * Captures what the system plays, turns each frame into one mono sample, and feeds it to both the
 * rule analyzer and the ONNX source. A loop then calls the analyzer's Publish every 100 ms and
 * sends a diagnostic packet every second, both over UDP to a port on the loopback address. The
 * capture callback and the loop share the analyzer under one lock. When track metadata gives a
 * tempo, that tempo is published instead of the detected one. With --lookup the program instead
 * prints the answers of both metadata lookups for the current or a given track, then exits.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Text;
using System.Threading;
using NAudio.Wave;

namespace LoopbackCapture
{
    internal static class Program
    {
        private const string Usage = "usage: LoopbackCapture <port> [dump.csv] | LoopbackCapture --lookup [artist title]";

        private static int Main(string[] args)
        {
            // --lookup takes either no further argument, which uses the playing track, or exactly
            // an artist and a title. Any other count falls through to the port check and gets the
            // usage text.
            if (args.Length > 0 && args[0] == "--lookup" && (args.Length == 1 || args.Length == 3))
            {
                return Lookup(args);
            }
            // Too many arguments or a port outside 1..65535 ends with exit code 2, and so does an
            // unparsable port such as "noport".
            if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string dump = args.Length > 1 ? args[1] : "";
            IPEndPoint destination = new IPEndPoint(IPAddress.Loopback, port);
            UdpClient udp = new UdpClient();

            WasapiLoopbackCapture capture = new WasapiLoopbackCapture();
            // The callback below relies on the capture delivering float32 frames with this channel
            // count.
            int rate = capture.WaveFormat.SampleRate;
            int channels = capture.WaveFormat.Channels;
            // 100 hops a second, as the rhythm features take for granted.
            RuleGenreAnalyzer analyzer = new RuleGenreAnalyzer(rate, rate / 100, dump);
            GenreSources.InitializeOnnx(rate, dump);
            GenreSources.Start();

            // The capture callback and the publishing loop run on two threads; this lock guards the analyzer.
            object sync = new object();
            // -1 means no data has arrived yet, so the first callback never resets the rhythm.
            long lastData = -1;
            capture.DataAvailable += (sender, e) =>
            {
                long now = Environment.TickCount64;
                lock (sync)
                {
                    // Data after more than a second without any is another piece.
                    if (lastData >= 0 && now - lastData > 1000)
                    {
                        // For example, a callback 1500 ms after the previous one resets the rhythm
                        // before its samples go in, while a gap of exactly 1000 ms does not.
                        analyzer.ResetRhythm();
                    }
                    lastData = now;
                    // The frames are interleaved float32; each gives one mono sample, the mean of its channels.
                    int frameBytes = channels * sizeof(float);
                    // A trailing partial frame is not read. Stereo frames are 8 bytes, so 3840
                    // recorded bytes give 480 mono samples.
                    for (int frame = 0; frame + frameBytes <= e.BytesRecorded; frame += frameBytes)
                    {
                        float sum = 0f;
                        for (int channel = 0; channel < channels; channel++)
                        {
                            sum += BitConverter.ToSingle(e.Buffer, frame + channel * sizeof(float));
                        }
                        float mono = sum / channels;
                        analyzer.AddSample(mono);
                        GenreSources.AddOnnxSample(mono);
                    }
                    // The time is marked once per callback, after its samples. Publishing more
                    // than a second after the last mark yields an unknown label.
                    analyzer.MarkData(now);
                }
            };
            capture.StartRecording();

            // Because this starts at zero, the first pass of the loop sends a diagnostic packet
            // once now is at least 1000.
            long lastDiag = 0;
            // The loop never ends, so the process runs until it is killed.
            while (true)
            {
                Thread.Sleep(100);
                long now = Environment.TickCount64;
                float detected;
                lock (sync)
                {
                    // The detected tempo is kept outside the lock for the diagnostic packet, which
                    // reports it even when the metadata BPM is published.
                    detected = (float)analyzer.EstimateTempo();
                    // The metadata BPM, when there is one, stands in for the detected tempo.
                    double bpm = GenreSources.TryGetMetadataBpm(out float metadataBpm)
                        ? RuleGenreAnalyzer.CanonicalTempo(metadataBpm) : detected;
                    analyzer.Publish(now, bpm, udp, destination);
                }
                if (now - lastDiag >= 1000)
                {
                    lastDiag = now;
                    byte[] packet = Encoding.UTF8.GetBytes(GenreSources.BuildDiagPacket(detected));
                    udp.Send(packet, packet.Length, destination);
                }
            }
        }

        // Prints the track and the answers of both lookups with their statuses and reasons.
        private static int Lookup(string[] args)
        {
            // With three arguments the artist and title come from the command line; otherwise
            // ReadCurrentTrack supplies them.
            string? artist = args.Length == 3 ? args[1] : null;
            string? title = args.Length == 3 ? args[2] : null;
            if (artist == null)
            {
                (artist, title) = GenreMetadataProvider.ReadCurrentTrack();
            }
            // A missing artist or title exits with 1 before either lookup runs.
            if (artist == null || title == null)
            {
                Console.WriteLine("track: none playing");
                return 1;
            }
            Console.WriteLine("track: " + artist + " - " + title);
            (string? genre, string? detail, string itunesStatus, string itunesReason) = GenreMetadataProvider.LookupItunesDetailed(artist, title);
            Console.WriteLine("itunes: " + itunesStatus + "; genre=" + genre + "; detail=" + detail + "; reason=" + itunesReason);
            (float bpm, string deezerStatus, string deezerReason) = GenreMetadataProvider.LookupDeezerDetailed(artist, title);
            // The BPM is printed with one decimal in invariant culture, such as 96.0, whatever the
            // machine's locale.
            Console.WriteLine("deezer: " + deezerStatus + "; bpm=" + bpm.ToString("F1", CultureInfo.InvariantCulture) + "; reason=" + deezerReason);
            // Returns 0 whenever a track was found, whatever statuses the lookups report.
            return 0;
        }
    }
}
