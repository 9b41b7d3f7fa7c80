/*
 * Runs the ONNX model genre.onnx, found beside the program, on a background thread and classifies
 * the newest audio samples into the five labels. Audio-thread callers feed AddSample, which fills
 * a ring buffer under a lock. The ring exists only after the model has loaded, because its size
 * comes from the model's input shape. About once a second the worker copies the full ring, runs
 * the model and publishes a prediction that GetPrediction serves for ten seconds. It can also
 * append each prediction to a CSV file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LoopbackCapture;

sealed class GenreOnnxProvider
{
    /// <summary>
    /// The order of RuleGenreAnalyzer's labels, in which the GENR packet prints the probabilities.
    /// </summary>
    internal static readonly string[] Labels = { "latin", "electronic", "hiphop", "rock", "classical" };
    /// <summary>
    /// RunMs is the pause between runs. PredictionTtlMs makes a prediction lapse if no newer one
    /// replaces it, for example after the worker has set "error".
    /// </summary>
    const int RunMs = 1000, PredictionTtlMs = 10000;

    readonly int rate;
    readonly string dumpPath;
    readonly object sync = new();
    float[]? ring;
    /// <summary>
    /// head is the next slot to write; once the ring is full it is also the oldest sample. filled
    /// stops at the ring's length.
    /// </summary>
    int head, filled;
    GenrePrediction? current;
    string status = "starting";

    internal GenreOnnxProvider(int rate, string dump)
    {
        this.rate = rate;
        // The predictions go to a file of their own beside the rules' dump: features.csv gives features.onnx.csv.
        dumpPath = string.IsNullOrEmpty(dump) ? "" : Path.ChangeExtension(dump, ".onnx.csv");
    }

    internal string Status => Volatile.Read(ref status);
    void SetStatus(string s) => Volatile.Write(ref status, s);

    internal void Start() => new Thread(Worker) { IsBackground = true, Name = "Genre onnx" }.Start();

    internal GenrePrediction? GetPrediction()
    {
        var p = Volatile.Read(ref current);
        // A prediction made at 5000 ms expires at 15000 ms, and from then on this returns null.
        return p is not null && Environment.TickCount64 < p.ExpiresMs ? p : null;
    }

    /// <summary>
    /// Samples are kept only once the model is loaded and the ring has the size of its input.
    /// </summary>
    internal void AddSample(float sample)
    {
        lock (sync)
        {
            if (ring is null) return;
            ring[head] = sample;
            head = (head + 1) % ring.Length;
            filled = Math.Min(filled + 1, ring.Length);
        }
    }

    void Worker()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "genre.onnx");
        if (!File.Exists(path)) { SetStatus("no-model"); return; }
        try
        {
            using var session = new InferenceSession(path);
            var (name, meta) = session.InputMetadata.First();
            // A dynamic dimension counts 1, but the last one takes one second of samples.
            var shape = meta.Dimensions.Select((d, i) => d > 0 ? d : i == meta.Dimensions.Length - 1 ? rate : 1).ToArray();
            var input = new float[shape.Aggregate(1, (a, b) => a * b)];
            lock (sync) ring = new float[input.Length];
            // The writer is opened with append set to false, so each start overwrites the previous
            // file.
            using var dump = dumpPath.Length == 0 ? null : new StreamWriter(dumpPath, false);
            dump?.WriteLine("ms,label,conf," + string.Join(",", Labels.Select(l => "p_" + l)));
            while (true)
            {
                Thread.Sleep(RunMs);
                lock (sync)
                {
                    // Until one full input of samples has arrived, the model is skipped. Leaving
                    // through continue also releases the lock.
                    if (filled < input.Length) continue;
                    // The ring is copied oldest-first.
                    for (var i = 0; i < input.Length; i++) input[i] = ring![(head + i) % input.Length];
                }
                using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(input, shape)) });
                // The first output is read in Labels order. If it holds fewer than five values,
                // the array is shorter.
                var probabilities = results.First().AsEnumerable<float>().Take(Labels.Length).ToArray();
                var now = Environment.TickCount64;
                var prediction = new GenrePrediction(probabilities, "onnx", now + PredictionTtlMs);
                dump?.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:F3},{3}", now, prediction.Label,
                    prediction.Confidence, string.Join(",", probabilities.Select(p => p.ToString("F3", CultureInfo.InvariantCulture)))));
                dump?.Flush();
                Volatile.Write(ref current, prediction);
                // A run that throws ends the loop through the catch.
                SetStatus("ok");
            }
        }
        catch { SetStatus("error"); }
    }
}
