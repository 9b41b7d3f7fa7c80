/*
 * Holds a genre probability vector with its source and expiry, and derives the label from the
 * highest-scoring index.
 */
using System.Linq;

namespace LoopbackCapture;

sealed class GenrePrediction
{
    internal readonly string Label;
    internal readonly string Source;
    internal readonly string? Detail;
    internal readonly float[] Probabilities;
    internal readonly long ExpiresMs;

    internal float Confidence => Probabilities.Max();

    internal GenrePrediction(float[] probabilities, string source, long expires, string? detail = null)
    {
        Probabilities = probabilities;
        Source = source;
        ExpiresMs = expires;
        Detail = detail;
        var best = 0;
        for (var i = 1; i < probabilities.Length; i++)
            if (probabilities[i] > probabilities[best]) best = i;
        // The first highest probability wins ties, and when it is below 0.3 the label becomes
        // "unknown".
        Label = probabilities[best] < 0.3f ? "unknown" : GenreOnnxProvider.Labels[best];
    }
}
