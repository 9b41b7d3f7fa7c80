/*
 * Drives the rule analyzer directly with synthetic drums and reads the genre packet it publishes.
 * The tests check the tempo folding and the latin label, the unknown answer after a gap in data,
 * and the 0.3 threshold on a prediction's label.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LoopbackCapture.Tests
{
    public class RuleTests
    {
        private const int Rate = 22050;

        // Feeds the audio as the capture does, 10 ms blocks each marked at its own time, and
        // returns the time of the last block.
        private static long Feed(RuleGenreAnalyzer analyzer, float[] samples, long start)
        {
            long now = start;
            for (int i = 0; i < samples.Length; i++)
            {
                analyzer.AddSample(samples[i]);
                // Rate / 100 is 220, so a mark falls every 220 samples at start + i * 1000 / 22050
                // ms, truncated; for i = 220 that is 9 ms after start.
                if (i % (Rate / 100) == 0)
                {
                    now = start + i * 1000L / Rate;
                    analyzer.MarkData(now);
                }
            }
            return now;
        }

        private static string Publish(RuleGenreAnalyzer analyzer, long now, double bpm)
        {
            using UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using UdpClient udp = new UdpClient();
            analyzer.Publish(now, bpm, udp, (IPEndPoint)listener.Client.LocalEndPoint!);
            // Returns the first packet that arrives within 2 s. If none arrives, indexing the
            // empty list throws.
            return Harness.Receive(listener, packet => true, 2000)[0];
        }

        [Fact]
        public void DetectedTempoOfADembowFoldsTo95AndGivesLatin()
        {
            RuleGenreAnalyzer analyzer = new RuleGenreAnalyzer(Rate, Rate / 100, "");
            long now = Feed(analyzer, Harness.Dembow(Rate, 95.0, 17.0), 10_000);

            double detected = analyzer.EstimateTempo();
            string packet = Publish(analyzer, now, detected);

            Assert.InRange(detected, 70.0, 145.0);
            // A tempo of 95 is expected here, within 2 BPM either way.
            Assert.InRange(analyzer.EffectiveBpm, 93.0, 97.0);
            Assert.StartsWith("GENR:2;latin;", packet);
            Assert.Contains(";rules;", packet);
        }

        [Fact]
        public void NoDataForOverASecondGivesUnknown()
        {
            RuleGenreAnalyzer analyzer = new RuleGenreAnalyzer(Rate, Rate / 100, "");
            long now = Feed(analyzer, Harness.Dembow(Rate, 95.0, 5.0), 10_000);

            // Five seconds end with a mark at 14998 ms, for the block starting at sample 110220.
            // Publishing at 16498 is therefore 1500 ms after the last mark.
            string packet = Publish(analyzer, now + 1500, 95.0);

            Assert.Equal("GENR:2;unknown;0.200;rules;latin=0.200;electronic=0.200;hiphop=0.200;rock=0.200;classical=0.200", packet);
        }

        [Fact]
        public void TopProbabilityUnder0Point3IsUnknown()
        {
            Assert.Equal("unknown", new GenrePrediction(new[] { 0.29f, 0.2f, 0.2f, 0.2f, 0.11f }, "onnx", 0).Label);
            // A top probability of 0.29 gives unknown, while 0.3 gives a label; index 1 maps to
            // electronic.
            Assert.Equal("electronic", new GenrePrediction(new[] { 0.1f, 0.3f, 0.2f, 0.2f, 0.2f }, "onnx", 0).Label);
        }
    }
}
