using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LoopbackCapture.Tests
{
    public class StartTests
    {
        [Fact]
        public void SendsGenreAndDiagPacketsAndFillsTheDump()
        {
            string wav = Harness.WriteWav(Harness.Dembow(22050, 95.0, 3.0), 22050);
            string dump = Path.ChangeExtension(wav, ".csv");
            using UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

            using Process program = Harness.Start("LoopbackCapture.dll", port + " " + dump,
                ("LOOPBACK_WAV", wav), ("MEDIA_SESSIONS", null));
            // Nothing ends the wait early, so every packet sent within 3.5 s is collected.
            List<string> packets = Harness.Receive(listener, packet => false, 3500);
            program.Kill();
            program.WaitForExit();

            Assert.Contains(packets, packet => packet.StartsWith("GENR:2;") && packet.Contains(";rules;latin="));
            // With MEDIA_SESSIONS removed no track is found, and both lookups are skipped.
            Assert.Contains(packets, packet => packet.StartsWith("DIAG:1;meta=no-track;track=;itunes=skipped;deezer=skipped;onnx=off;bpm="));
            string[] rows = File.ReadAllLines(dump);
            // A byte order mark, if one was written, is trimmed before the header is compared.
            Assert.StartsWith("ms,bpm,dembow,", rows[0].TrimStart('\uFEFF'));
            Assert.True(rows.Length >= 3, "one dump row a second");
            // While the WAV plays, the rows carry its spectrum (the centroid column).
            Assert.Contains(rows[1..], row => double.Parse(row.Split(',')[6], CultureInfo.InvariantCulture) > 0.0);
        }

        [Fact]
        public void BadPortPrintsUsage()
        {
            using Process program = Harness.Start("LoopbackCapture.dll", "noport");
            program.WaitForExit();

            // The parse failure exits with 2; the test only requires a non-zero code.
            Assert.NotEqual(0, program.ExitCode);
            // The usage text goes to standard error, not standard output.
            Assert.StartsWith("usage: LoopbackCapture <port>", program.StandardError.ReadToEnd());
        }
    }
}
