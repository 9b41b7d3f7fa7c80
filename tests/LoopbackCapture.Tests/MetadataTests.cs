using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LoopbackCapture.Tests
{
    // The lookup stand-in with its shipped catalogue, on a free port of this machine.
    public sealed class LookupServerFixture : IDisposable
    {
        internal readonly string Url;
        private readonly Process server;

        public LookupServerFixture()
        {
            // Binding to port 0 lets the system pick a free port, which is released before the
            // server takes it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Harness.Start("LookupServer.dll", Path.Combine(AppContext.BaseDirectory, "catalogue.json") + " --urls " + Url);
            using HttpClient client = new HttpClient();
            // Polls up to 100 times, 100 ms apart. Any HTTP answer, a 404 included, counts as
            // ready, and after about ten seconds the constructor returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    client.GetAsync(Url + "/deezer/track/1").GetAwaiter().GetResult();
                    return;
                }
                catch (HttpRequestException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The server runs until it is killed, so it is stopped once the class's tests are
            // done.
            server.Kill();
            server.Dispose();
        }
    }

    public class MetadataTests : IClassFixture<LookupServerFixture>
    {
        private readonly LookupServerFixture lookup;

        public MetadataTests(LookupServerFixture lookup)
        {
            this.lookup = lookup;
        }

        private static string Sessions(string lines)
        {
            // Each line holds a status, an artist and a title separated by tabs. A unique file
            // lets a test rewrite it while its program runs.
            string path = Path.Combine(Path.GetTempPath(), "sessions-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, lines);
            return path;
        }

        [Fact]
        public void PlayingTrackGivesMetadataGenreAndBpmAndFollowsAChangeOfTrack()
        {
            string sessions = Sessions("Playing\tDaddy Yankee\tGasolina\n");
            using UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

            using Process program = Harness.Start("LoopbackCapture.dll", port.ToString(), ("MEDIA_SESSIONS", sessions),
                ("ITUNES_URL", lookup.Url + "/itunes"), ("DEEZER_URL", lookup.Url + "/deezer"), ("LOOPBACK_WAV", null));
            // GENR and DIAG are sent on their own beats, so both are awaited.
            bool genre = false, anchor = false;
            // The |= flags remember each feature across packets, and the non-short-circuit &
            // evaluates both on every packet. The wait therefore stops only after both have been
            // seen.
            List<string> first = Harness.Receive(listener,
                packet => (genre |= packet.Contains(";metadata;")) & (anchor |= packet.Contains(";anchor=96.0")), 8000);
            // Rewriting the sessions file changes the playing track without restarting the
            // program.
            File.WriteAllText(sessions, "Playing\tMetallica\tEnter Sandman\n");
            List<string> second = Harness.Receive(listener, packet => packet.StartsWith("GENR:2;rock;"), 8000);
            program.Kill();
            program.WaitForExit();

            Assert.Contains("GENR:2;latin;1.000;metadata;detail=Reggaeton;latin=1.000;electronic=0.000;hiphop=0.000;rock=0.000;classical=0.000", first);
            // With LOOPBACK_WAV removed no audio arrives, so the detected bpm is 0.0, while the
            // anchor equals the 96.0 that the lookup command reports for this track.
            Assert.Contains("DIAG:1;meta=ok;track=Daddy Yankee - Gasolina;itunes=ok;deezer=ok;onnx=off;bpm=0.0;anchor=96.0", first);
            // The last packet is the one that ended the second wait, or simply the last to arrive
            // if the wait timed out.
            Assert.StartsWith("GENR:2;rock;1.000;metadata;detail=Metal;", second[second.Count - 1]);
        }

        [Fact]
        public void LookupCommandPrintsThePlayingTracksAnswers()
        {
            // The paused session comes first, so the test also shows that the playing one is
            // chosen.
            string sessions = Sessions("Paused\tLuciano Pavarotti\tNessun Dorma\nPlaying\tDaddy Yankee\tGasolina\n");

            using Process program = Harness.Start("LoopbackCapture.dll", "--lookup", ("MEDIA_SESSIONS", sessions),
                ("ITUNES_URL", lookup.Url + "/itunes"), ("DEEZER_URL", lookup.Url + "/deezer"));
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            Assert.Equal(0, program.ExitCode);
            Assert.Equal("track: Daddy Yankee - Gasolina\n"
                + "itunes: ok; genre=latin; detail=Reggaeton; reason=match\n"
                + "deezer: ok; bpm=96.0; reason=match\n", output);
        }

        [Fact]
        public void ItunesMatchesNeedTheTrackAndAgreeingMappedGenres()
        {
            // Doubled braces become literal braces in string.Format. The second result's title
            // carries a suffix after the track name.
            const string Format = "{{\"results\":[{{\"artistName\":\"{0}\",\"trackName\":\"Song\",\"primaryGenreName\":\"{1}\"}},"
                + "{{\"artistName\":\"{2}\",\"trackName\":\"Song (Remastered)\",\"primaryGenreName\":\"{3}\"}}]}}";

            // A genre that GenreMap lacks is passed over.
            Assert.Equal(("latin", "Salsa"), GenreMetadataProvider.MatchResponse(string.Format(Format, "The Band", "Jazz", "The Band", "Salsa"), "The Band", "Song"));
            // Two matches that map to different labels give none.
            Assert.Equal((null, null), GenreMetadataProvider.MatchResponse(string.Format(Format, "The Band", "Rock", "The Band", "Dance"), "The Band", "Song"));
            // The artist matches on whole words only.
            Assert.Equal((null, null), GenreMetadataProvider.MatchResponse(string.Format(Format, "Bandit", "Rock", "Bandits", "Rock"), "Band", "Song"));
            // The first artist fails the whole-word rule. The second still matches despite extra
            // words around the artist and the suffix on its title.
            Assert.Equal(("rock", "Rock"), GenreMetadataProvider.MatchResponse(string.Format(Format, "Bandit", "Rock", "The Band feat. X", "Rock"), "The Band", "Song"));
        }

        [Fact]
        public void DeezerAnswersNoMatchAndNoBpm()
        {
            // This sets the variable for the whole test process, not only for one call.
            Environment.SetEnvironmentVariable("DEEZER_URL", lookup.Url + "/deezer");

            Assert.Equal((0f, "no-match", "nessun risultato di ricerca Deezer"), GenreMetadataProvider.LookupDeezerDetailed("Nobody", "Nothing"));
            // Here the search finds the track, but no BPM comes with it.
            Assert.Equal((0f, "no-bpm", "BPM assente"), GenreMetadataProvider.LookupDeezerDetailed("Luciano Pavarotti", "Nessun Dorma"));
        }
    }
}
