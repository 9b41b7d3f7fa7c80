using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LoopbackCapture.Tests
{
    public class OnnxTests
    {
        [Fact]
        public void ModelRunsOnTheNewestSamples()
        {
            string dump = Path.Combine(Path.GetTempPath(), "features-" + Guid.NewGuid().ToString("N") + ".csv");
            GenreOnnxProvider provider = new GenreOnnxProvider(5, dump);
            provider.Start();

            // The model is a Softmax over 5 samples. Until it has run, older samples favour latin.
            Stopwatch clock = Stopwatch.StartNew();
            while (provider.GetPrediction() == null && clock.ElapsedMilliseconds < 10_000)
            {
                foreach (float sample in new[] { 9f, 0f, 0f, 0f, 0f })
                {
                    provider.AddSample(sample);
                }
                Thread.Sleep(100);
            }
            foreach (float sample in new[] { 0f, 0f, 4f, 0f, 0f })
            {
                provider.AddSample(sample);
            }
            // The first prediction made after the newest samples came.
            long added = Environment.TickCount64;
            GenrePrediction? prediction = null;
            while ((prediction == null || prediction.ExpiresMs <= added + 10_000) && clock.ElapsedMilliseconds < 15_000)
            {
                Thread.Sleep(100);
                prediction = provider.GetPrediction();
            }

            Assert.NotNull(prediction);
            Assert.Equal("hiphop", prediction.Label);
            Assert.Equal("onnx", prediction.Source);
            Assert.Equal("ok", provider.Status);
            // Each prediction is a row of the ONNX dump beside the rules' dump.
            string[] rows = File.ReadAllLines(Path.ChangeExtension(dump, ".onnx.csv"));
            Assert.StartsWith("ms,label,conf,p_latin,", rows[0]);
            Assert.Contains(",hiphop,", rows[rows.Length - 1]);
        }
    }
}
