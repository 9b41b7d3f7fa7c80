/*
 * Turns a stream of loopback audio samples into a genre estimate, sent at most once a second as a
 * UDP text packet; optional metadata and ONNX providers can replace the rule result.
 * RuleGenreAnalyzer.AddSample fills a sample ring. Every hop it runs an FFT that updates smoothed
 * spectral features and appends an onset novelty value to a short and a long history. Publish then
 * derives rhythm, tempo-fit and loudness-span features, scores each label with fixed linear
 * weights and a softmax, and asks GenreSources.GetPrediction for an override before formatting the
 * packet. GenreSources keeps the provider instances in static fields that its Start and
 * InitializeOnnx methods set.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.IO;
using System.Text;

namespace LoopbackCapture
{
    /// <summary>
    /// Holds the process-wide provider instances behind compile-time flags. Until Start, and
    /// InitializeOnnx for ONNX, have run, GetPrediction, TryGetMetadataBpm and BuildDiagPacket see
    /// only their null fallbacks.
    /// </summary>
    internal static class GenreSources
    {
        /// <summary>
        /// Each flag is passed into a private overload as an argument. With EnableOnnxGenre false,
        /// onnx stays null, so AddOnnxSample does nothing and Select never takes its ONNX branch.
        /// </summary>
        internal const bool EnableMetadataGenre = true;
        internal const bool EnableOnnxGenre = false;
        internal const bool EnableMetadataBpm = true;

        /// <summary>
        /// Both fields stay null until their start method runs with the source enabled. Every
        /// reader null-checks them, so a null field means that source reports off.
        /// </summary>
        private static GenreMetadataProvider metadata;
        private static GenreOnnxProvider onnx;

        internal static void InitializeOnnx(int rate, string dump)
        {
            InitializeOnnxIfEnabled(EnableOnnxGenre, rate, dump);
        }

        private static void InitializeOnnxIfEnabled(bool enabled, int rate, string dump)
        {
            if (!enabled)
            {
                return;
            }
            // Start runs right after construction. Unlike StartMetadata, an exception here is not
            // caught and reaches the caller.
            onnx = new GenreOnnxProvider(rate, dump);
            onnx.Start();
        }

        internal static void AddOnnxSample(float sample)
        {
            // The null-conditional call makes this a no-op before initialization or when ONNX is
            // disabled, so the audio path can call it for every sample.
            onnx?.AddSample(sample);
        }

        internal static void Start()
        {
            StartMetadata(EnableMetadataGenre);
        }

        private static void StartMetadata(bool enabled)
        {
            try
            {
                if (!enabled)
                {
                    return;
                }

                metadata = new GenreMetadataProvider(EnableMetadataBpm);
                metadata.Start();
            }
            catch
            {
                // An exception from construction or Start leaves metadata null, so later calls
                // fall back to "off" and no label instead of failing.
                metadata = null;
            }
        }

        internal static GenrePrediction GetPrediction(out string source)
        {
            return Select(EnableMetadataGenre, EnableOnnxGenre, out source);
        }

        private static GenrePrediction Select(bool useMetadata, bool useOnnx, out string source)
        {
            source = "rules";
            try
            {
                // Metadata wins only when it yields a label that also appears in
                // GenreOnnxProvider.Labels. The probabilities are then one-hot: a match at index 3
                // of a five-entry table gives [0, 0, 0, 1, 0].
                string label = useMetadata ? metadata?.GetLabel() : null;
                if (label != null)
                {
                    int labelIndex = Array.IndexOf(GenreOnnxProvider.Labels, label);
                    if (labelIndex >= 0)
                    {
                        float[] probabilities = new float[GenreOnnxProvider.Labels.Length];
                        probabilities[labelIndex] = 1f;
                        source = "metadata";
                        // The third argument is the current Environment.TickCount64 plus 10,000
                        // ms.
                        return new GenrePrediction(probabilities, source, Environment.TickCount64 + 10000L,
                                                   metadata?.GetDetail());
                    }
                }

                // An absent or unrecognized metadata label falls through to ONNX, and from there
                // to a null result.
                if (useOnnx)
                {
                    GenrePrediction prediction = onnx?.GetPrediction();
                    if (prediction != null)
                    {
                        source = "onnx";
                        return prediction;
                    }
                }
            }
            catch
            {
            }
            // Exceptions from either provider are swallowed above. A null return with source
            // "rules" tells the caller to send its own rule output.
            source = "rules";
            return null;
        }

        internal static bool TryGetMetadataBpm(out float bpm)
        {
            return TryGetMetadataBpm(EnableMetadataBpm, out bpm);
        }

        private static bool TryGetMetadataBpm(bool enabled, out float bpm)
        {
            // bpm is 0 on every false path: disabled, no provider, a provider with no tempo, or a
            // provider that throws.
            bpm = 0f;
            if (!enabled)
            {
                return false;
            }
            try
            {
                // A null metadata provider yields false through the ?? operator.
                return metadata?.TryGetBpm(out bpm) ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike TryGetMetadataBpm, this ignores EnableMetadataBpm and reads the provider whenever
        /// it exists. It returns 0 when no tempo is available or the call throws.
        /// </summary>
        private static float GetMetadataBpmForDiag()
        {
            try
            {
                return (metadata != null && metadata.TryGetBpm(out float bpm)) ? bpm : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Makes free text fit between the ';' and '=' separators of a diagnostic packet.
        /// Separators and line breaks become spaces and output stops at maxLength characters, so
        /// "Song;Mix" becomes "Song Mix". Null or empty input gives "".
        /// </summary>
        private static string SanitizeDiagTrack(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            StringBuilder output = new StringBuilder(Math.Min(value.Length, maxLength));
            foreach (char c in value)
            {
                // The limit counts characters before trimming, so leading spaces use up length and
                // the result can be shorter than maxLength.
                if (output.Length >= maxLength)
                {
                    break;
                }
                switch (c)
                {
                    case ';':
                    case '=':
                    case '\r':
                    case '\n':
                        output.Append(' ');
                        break;
                    default:
                        output.Append(c);
                        break;
                }
            }
            return output.ToString().Trim();
        }

        /// <summary>
        /// Builds one line
        /// "DIAG:1;meta=...;track=...;itunes=...;deezer=...;onnx=...;bpm=...;anchor=...". Without a
        /// provider every status is "off". A provider with a null status gives "error" for meta but
        /// "off" for itunes and deezer. Anchor is the metadata tempo, or 0.0.
        /// </summary>
        internal static string BuildDiagPacket(float detectedBpm)
        {
            string meta;
            string itunes;
            string deezer;
            string track;
            if (metadata == null)
            {
                meta = "off";
                itunes = "off";
                deezer = "off";
                track = "";
            }
            else
            {
                meta = metadata.MetaStatus ?? "error";
                itunes = metadata.ItunesStatus ?? "off";
                deezer = metadata.DeezerStatus ?? "off";
                track = metadata.TrackText ?? "";
            }
            track = SanitizeDiagTrack(track, 80);
            string onnxStatus = onnx != null ? (onnx.Status ?? "failed") : "off";
            float anchorBpm = GetMetadataBpmForDiag();
            // Invariant culture keeps '.' as the decimal point, so 128.04 formats as "128.0" on
            // every locale.
            return "DIAG:1;meta=" + meta +
                   ";track=" + track +
                   ";itunes=" + itunes +
                   ";deezer=" + deezer +
                   ";onnx=" + onnxStatus +
                   ";bpm=" + detectedBpm.ToString("F1", CultureInfo.InvariantCulture) +
                   ";anchor=" + anchorBpm.ToString("F1", CultureInfo.InvariantCulture);
        }
    }


    /// <summary>
    /// Keeps all audio state in fixed-size arrays sized by the constants below. AddSample writes
    /// them per sample and per hop, and Publish reads them. Neither method takes a lock.
    /// </summary>
    internal sealed class RuleGenreAnalyzer {
        // Label order is also the candidate order for the UDP packet.
        private static readonly double[] FoldFactors = { 1.0, 0.75, 1.25 };
        /// <summary>
        /// These indices match the Weights rows, the Bias entries and the cases of the feature-2
        /// switch in Publish, so reordering one means reordering all of them.
        /// </summary>
        private static readonly string[] Labels = { "latin", "electronic", "hiphop", "rock", "classical" };
        /// <summary>
        /// FftSize must stay 2048: the constructor's bit-reversal loop is fixed at 11 bits, and the
        /// butterflies need a power of two.
        /// </summary>
        private const int FftSize = 2048;
        /// <summary>
        /// At 100 hops a second, ShortHops is 4 s and RhythmHops 16 s. Dynamics keeps 160 loudness
        /// values, one per 10 hops, which is also 16 s.
        /// </summary>
        private const int ShortHops = 400;
        private const int RhythmHops = 1600;
        private const int DynamicsSamples = 160;
        private const int DynamicsHopCount = 10;
        private const int MinDynamicsSamples = 40;
        private const int MinBars = 4;
        private const int MinPeaks = 4;
        /// <summary>
        /// After the first frame, each hop moves every spectral feature 5% of the way toward the
        /// new frame's value.
        /// </summary>
        private const double FeatureAlpha = 0.05;
        /// <summary>
        /// Scores are divided by 0.2 before exp, so two scores 0.2 apart get a probability ratio of
        /// e, about 2.72.
        /// </summary>
        private const double Temperature = 0.2;
        /// <summary>
        /// When all five probabilities are equal at 0.2, the best one stays below 0.3, so an
        /// inactive stream is reported as "unknown".
        /// </summary>
        private const double ConfidenceThreshold = 0.3;
        private const double BandMinHz = 100.0;
        private const double BandMaxHz = 8000.0;
        private const double HighHz = 2000.0;
        private const double LowMinHz = 40.0;
        private const double LowMaxHz = 120.0;
        private const double MidMinHz = 200.0;
        private const double MidMaxHz = 5000.0;
        private const double CentroidMinHz = 500.0;
        private const double CentroidMaxHz = 4000.0;
        private const double FlatnessMin = 0.02;
        private const double FlatnessMax = 0.5;
        private const double HighRatioMin = 0.05;
        private const double HighRatioMax = 0.6;
        private const double LowRatioMin = 0.05;
        private const double LowRatioMax = 0.5;
        private const double DensityMax = 8.0;
        private const double DynamicsMinDb = 6.0;
        private const double DynamicsMaxDb = 24.0;
        private const double LatinMinBpm = 85.0;
        private const double LatinMaxBpm = 105.0;
        private const double ElectronicMinBpm = 115.0;
        private const double ElectronicMaxBpm = 135.0;
        private const double HipHopMinBpm = 80.0;
        private const double HipHopMaxBpm = 95.0;
        private const double TempoShoulderBpm = 15.0;
        /// <summary>
        /// Latin gets 0.35 extra when the dembow score is at least 0.4 and the Latin tempo fit is
        /// at least 0.5. A raw template overlap at or below 0.4375 maps to a dembow score of 0.
        /// </summary>
        private const double DembowGate = 0.4;
        private const double DembowBonus = 0.35;
        private const double DembowBaseline = 0.4375;
        /// <summary>
        /// A later fold candidate must beat the best dembow score so far by more than 0.05 to
        /// replace it.
        /// </summary>
        private const double FoldMargin = 0.05;
        private const double MinFoldBpm = 50.0;
        private const double RegularityCenter = 0.5;
        private const double RegularityWidth = 0.5;
        private const double PeakSigma = 1.0;
        /// <summary>
        /// PowerEpsilon floors bin power before Math.Log. RmsFloor limits loudness to -120 dB.
        /// ActiveRms is the level below which Publish treats input as silent.
        /// </summary>
        private const double PowerEpsilon = 1e-20;
        private const double RmsFloor = 1e-6;
        private const double ActiveRms = 1e-5;
        /// <summary>
        /// Hop counts become seconds and BPM through HopsPerSecond, so these match real time only
        /// when hop equals rate / 100.
        /// </summary>
        private const double HopsPerSecond = 100.0;
        /// <summary>
        /// Publish runs at most every 1000 ms. If the last MarkData is more than 1000 ms old,
        /// capture counts as not receiving.
        /// </summary>
        private const int PublishMs = 1000;
        private const int StaleMs = 1000;
        /// <summary>
        /// Per-label offsets in Labels order, added before the weighted feature sum.
        /// </summary>
        private static readonly double[] Bias = { -0.273, -0.119, -0.197, 0.018, 0.191 };
        // Rows are Latin, Electronic, Hip-hop, Rock, Classical. Columns are
        // the 11 features built in Publish(), in that exact order.
        //
        // Feature column 2 is derived per row from the effective BPM:
        //   Latin 85-105, Electronic 115-135, Hip hop 80-95, zero otherwise.
        //
        // Column notes:
        // 0 dembow, 1 four-on-the-floor, 2 Latin/electronic/hip-hop tempo.
        // 3-5 low/flat/high spectrum, 6 density, 7 centroid, 8-9 regularity,
        // 10 dynamic span.
        private static readonly double[,] Weights = {
            { 0.50, 0.00, 0.25, 0.25, 0.00, 0.00, 0.00, 0.00, 0.00, 0.00, 0.00 },
            { 0.00, 0.35, 0.25, 0.15, 0.00, 0.00, 0.00, 0.00, 0.25, 0.00, 0.00 },
            { 0.00, 0.00, 0.00, 0.15, 0.00, 0.00, 0.00, 0.00, 0.20, 0.35, 0.30 },
            { 0.00, 0.00, 0.00, 0.00, 0.25, 0.15, 0.00, 0.00, -0.20, -0.25, -0.15 },
            { 0.00, 0.00, 0.00, 0.00, -0.40, -0.45, 0.00, 0.00, 0.00, 0.00, 0.15 }
        };
        /// <summary>
        /// One bar of sixteenth-note steps with hits at 0, 3, 6, 8, 11 and 14. Fold scores every
        /// one of its 16 rotations against the folded onset bar.
        /// </summary>
        private static readonly int[] DembowTemplate = {
            1, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1, 0, 0, 1, 0
        };

        private readonly int rate;
        private readonly int hop;
        /// <summary>
        /// A ring of the last 2048 samples. Once full, the next write slot is also the oldest
        /// sample, which is why Spectrum reads from write onward.
        /// </summary>
        private readonly double[] samples = new double[FftSize];
        private readonly double[] hann = new double[FftSize];
        private readonly double[] real = new double[FftSize];
        private readonly double[] imag = new double[FftSize];
        /// <summary>
        /// Twiddle tables hold e^(-2πik/N) for k below N/2. reverse holds the 11-bit reversed index
        /// of each position.
        /// </summary>
        private readonly double[] cos = new double[FftSize / 2];
        private readonly double[] sin = new double[FftSize / 2];
        private readonly int[] reverse = new int[FftSize];
        /// <summary>
        /// The previous frame's one-sided power per bin, used for the positive flux of the next
        /// frame.
        /// </summary>
        private readonly double[] previousPower = new double[FftSize / 2 + 1];
        /// <summary>
        /// Both rings get the same novelty value each hop and keep 400 and 1600 entries. Each head
        /// is the next write slot, each count stops at capacity, and the oldest entry is at (head -
        /// count + capacity) % capacity.
        /// </summary>
        private readonly double[] shortOnset = new double[ShortHops];
        private readonly double[] rhythm = new double[RhythmHops];
        private readonly double[] envelope = new double[ShortHops];
        /// <summary>
        /// Sixteen sixteenth-note slots of one averaged bar, overwritten by every Fold call.
        /// </summary>
        private readonly double[] folded = new double[16];
        /// <summary>
        /// A ring of loudness values in dB. sortedDynamics is a scratch copy that Publish sorts for
        /// percentiles.
        /// </summary>
        private readonly double[] dynamics = new double[DynamicsSamples];
        private readonly double[] sortedDynamics = new double[DynamicsSamples];
        /// <summary>
        /// Eleven features in Weights column order. Entry 2 is rewritten for each label during
        /// scoring.
        /// </summary>
        private readonly double[] features = new double[11];
        private readonly double[] probabilities = new double[Labels.Length];

        private int write;
        /// <summary>
        /// filled stops at FftSize. Until the buffer is full, no FFT runs and each hop's novelty is
        /// 0.
        /// </summary>
        private int filled;
        /// <summary>
        /// Samples counted since the last hop. Reaching hop triggers one analysis step.
        /// </summary>
        private int hopFrames;
        private int shortHead;
        private int shortCount;
        private int rhythmHead;
        private int rhythmCount;
        private int dynamicsHead;
        private int dynamicsCount;
        /// <summary>
        /// Squared samples and their count are gathered across 10 hops and turned into one RMS
        /// value.
        /// </summary>
        private int dynamicsHops;
        private int dynamicsFrames;
        private double dynamicsSum;
        /// <summary>
        /// The last completed RMS value, used by Publish's activity check.
        /// </summary>
        private double recentRms;
        private double centroid;
        private double flatness;
        private double highRatio;
        private double lowRatio;
        private double dembow;
        private double fourFloor;
        private double density;
        private double regularity;
        private double dynamicRange;
        /// <summary>
        /// False until the first FFT frame. That frame yields no flux and seeds the smoothed
        /// features directly with alpha 1.
        /// </summary>
        private bool spectrumReady;
        private bool dynamicReady;
        /// <summary>
        /// -1 means MarkData has not been called, so Publish treats capture as not receiving.
        /// </summary>
        private long lastDataMs = -1;
        private long lastPublishMs;
        /// <summary>
        /// Null when no path was given or after any write error.
        /// </summary>
        private StreamWriter dump;
        /// <summary>
        /// DembowPhase is the best template rotation as a fraction of a bar, from 0 to 15/16.
        /// EffectiveBpm is the tempo of the chosen fold, or 0 when none fits.
        /// </summary>
        public double DembowPhase { get; private set; }
        public double EffectiveBpm { get; private set; }

        /// <summary>
        /// hopSize is the number of samples per analysis hop. A null or empty dumpPath turns off
        /// the CSV dump.
        /// </summary>
        public RuleGenreAnalyzer(int sampleRate, int hopSize, string dumpPath)
        {
            rate = sampleRate;
            hop = hopSize;

            for (int i = 0; i < FftSize; i++) {
                // The symmetric Hann form divides by FftSize - 1, so both ends of the window are
                // exactly 0.
                hann[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / (FftSize - 1));
                int n = i;
                int r = 0;
                // Reverses the low 11 bits: index 1 (00000000001) maps to 1024.
                for (int bit = 0; bit < 11; bit++) {
                    r = (r << 1) | (n & 1);
                    n >>= 1;
                }
                reverse[i] = r;
            }
            for (int i = 0; i < cos.Length; i++) {
                // The negative angle gives the forward transform.
                cos[i] = Math.Cos(-2.0 * Math.PI * i / FftSize);
                sin[i] = Math.Sin(-2.0 * Math.PI * i / FftSize);
            }

            if (!string.IsNullOrEmpty(dumpPath)) {
                try {
                    dump = new StreamWriter(dumpPath, false, Encoding.UTF8);
                    // The 28 columns follow the row order in Publish: 12 state values, 11 features
                    // and 5 raw scores.
                    dump.WriteLine("ms,bpm,dembow,fourfloor,density,flatness,centroid,regularity,highRatio,lowRatio,label,conf,f0_latin_dembow,f1_fourfloor,f2_tempo_latin,f3_low,f4_flat,f5_high,f6_density,f7_centroid,f8_reg,f9_regmid,f10_dyn,s_latin,s_electronic,s_hiphop,s_rock,s_classical");
                    dump.Flush();
                }
                catch (Exception ex) {
                    // A failure to open the file or write the header only turns off the dump;
                    // construction still succeeds.
                    DisableDump(ex);
                }
            }
        }

        private void DisableDump(Exception ex)
        {
            // The error goes to stderr. Errors while disposing are ignored and the writer is
            // dropped.
            Console.Error.WriteLine("Feature dump disabled: " + ex.Message);
            if (dump != null) {
                try { dump.Dispose(); } catch {}
                dump = null;
            }
        }

        // Loopback callbacks are silent when no application is rendering audio,
        // so capture continuity is tracked separately from sample content.
        public void MarkData(long now)
        {
            // Uses the same clock units as the now passed to Publish, which compares it against
            // StaleMs.
            lastDataMs = now;
        }

        /// <summary>
        /// Clears the long history and the fold results. shortOnset, the spectral features,
        /// dynamics and EffectiveBpm are kept.
        /// </summary>
        public void ResetRhythm()
        {
            rhythmHead = 0;
            rhythmCount = 0;
            Array.Clear(rhythm, 0, rhythm.Length);
            dembow = 0.0;
            fourFloor = 0.0;
            DembowPhase = 0.0;
        }

        /// <summary>
        /// Moves a positive tempo by octaves into the range 70 to 145. For example, 160 becomes 80,
        /// 40 becomes 80, and 300 becomes 150 and then 75. Zero or negative input gives 0.
        /// </summary>
        public static double CanonicalTempo(double bpm)
        {
            if (bpm <= 0.0) {
                return 0.0;
            }
            while (bpm >= 145.0) {
                bpm /= 2.0;
            }
            while (bpm < 70.0) {
                bpm *= 2.0;
            }
            return bpm;
        }

        public double EstimateTempo()
        {
            // The tempo is the lag with the strongest autocorrelation of the onset novelty, over
            // the lags for 70-145 BPM at 100 hops a second. It is 0 until 4 seconds are stored.
            if (rhythmCount < ShortHops) {
                return 0.0;
            }
            double best = 0.0;
            double bestBpm = 0.0;
            // At 100 hops a second, lags run from 42 to 85, which is about 142.9 down to 70.6 BPM.
            for (int lag = (int)Math.Ceiling(60.0 * HopsPerSecond / 145.0); lag <= (int)(60.0 * HopsPerSecond / 70.0); lag++) {
                double sum = 0.0;
                for (int i = lag; i < rhythmCount; i++) {
                    // Adding RhythmHops keeps the index non-negative. Since i is at least lag,
                    // index - lag stays non-negative too.
                    int index = rhythmHead - rhythmCount + i + RhythmHops;
                    sum += rhythm[index % RhythmHops] * rhythm[(index - lag) % RhythmHops];
                }
                // Dividing by the number of products keeps short and long lags comparable. Only a
                // strictly larger sum replaces the best, so ties keep the shorter, faster lag.
                sum /= rhythmCount - lag;
                if (sum > best) {
                    best = sum;
                    bestBpm = 60.0 * HopsPerSecond / lag;
                }
            }
            return bestBpm;
        }

        public void AddSample(float value)
        {
            // NaN and infinity are stored as 0, so one bad sample cannot spread through the FFT
            // and RMS sums.
            double sample = (float.IsNaN(value) || float.IsInfinity(value)) ? 0.0 : value;
            samples[write] = sample;
            write = (write + 1) % FftSize;
            if (filled < FftSize) {
                filled++;
            }
            // Loudness is gathered for every sample, even before the FFT buffer is full.
            dynamicsSum += sample * sample;
            dynamicsFrames++;
            if (++hopFrames < hop) {
                return;
            }

            hopFrames = 0;
            // Every hop pushes exactly one novelty value into both histories, so they advance
            // together.
            double novelty = filled == FftSize ? Spectrum() : 0.0;
            shortOnset[shortHead] = novelty;
            shortHead = (shortHead + 1) % ShortHops;
            shortCount = Math.Min(shortCount + 1, ShortHops);
            rhythm[rhythmHead] = novelty;
            rhythmHead = (rhythmHead + 1) % RhythmHops;
            rhythmCount = Math.Min(rhythmCount + 1, RhythmHops);

            // Every 10 hops one RMS value becomes a dB entry; an RMS of 0.1 gives -20 dB.
            if (++dynamicsHops >= DynamicsHopCount) {
                recentRms = Math.Sqrt(dynamicsSum / Math.Max(1, dynamicsFrames));
                dynamics[dynamicsHead] = 20.0 * Math.Log10(Math.Max(RmsFloor, recentRms));
                dynamicsHead = (dynamicsHead + 1) % DynamicsSamples;
                dynamicsCount = Math.Min(dynamicsCount + 1, DynamicsSamples);
                dynamicsSum = 0.0;
                dynamicsFrames = 0;
                dynamicsHops = 0;
            }
        }

        /// <summary>
        /// Returns positive spectral flux in the 200 to 5000 Hz band as the hop's novelty, and
        /// updates the smoothed centroid, flatness and band ratios as a side effect.
        /// </summary>
        private double Spectrum()
        {
            for (int i = 0; i < FftSize; i++) {
                // Samples go in oldest first and windowed, at bit-reversed positions, so the
                // in-place butterflies leave the output in natural order.
                real[reverse[i]] = samples[(write + i) % FftSize] * hann[i];
                imag[reverse[i]] = 0.0;
            }
            // An iterative radix-2 transform: block size doubles from 2 to 2048, and step picks
            // every (N/size)-th twiddle.
            for (int size = 2; size <= FftSize; size <<= 1) {
                int half = size / 2;
                int step = FftSize / size;
                for (int start = 0; start < FftSize; start += size) {
                    for (int k = 0; k < half; k++) {
                        int even = start + k;
                        int odd = even + half;
                        int twiddle = k * step;
                        double tr = cos[twiddle] * real[odd] - sin[twiddle] * imag[odd];
                        double ti = sin[twiddle] * real[odd] + cos[twiddle] * imag[odd];
                        real[odd] = real[even] - tr;
                        imag[odd] = imag[even] - ti;
                        real[even] += tr;
                        imag[even] += ti;
                    }
                }
            }

            double total = 0.0;
            double band = 0.0;
            double weighted = 0.0;
            double logSum = 0.0;
            double high = 0.0;
            double low = 0.0;
            double mid = 0.0;
            int bins = 0;
            for (int bin = 0; bin <= FftSize / 2; bin++) {
                // Bins are rate/2048 apart, about 23.4 Hz at 48000 Hz. Bin 1024 is the Nyquist
                // bin.
                double hz = bin * (double)rate / FftSize;
                // Dividing by N² and doubling the interior bins gives one-sided power. DC and
                // Nyquist have no mirror image, so they are not doubled.
                double power = (real[bin] * real[bin] + imag[bin] * imag[bin]) / ((double)FftSize * FftSize);
                if (bin > 0 && bin < FftSize / 2) {
                    power *= 2.0;
                }
                total += power;
                if (hz >= BandMinHz && hz <= BandMaxHz) {
                    band += power;
                    weighted += hz * power;
                    logSum += Math.Log(Math.Max(PowerEpsilon, power));
                    bins++;
                }
                if (hz > HighHz) {
                    high += power;
                }
                if (hz >= LowMinHz && hz <= LowMaxHz) {
                    low += power;
                }
                // Only rises in power count, so decays do not register as onsets. The first frame
                // is skipped because it has no predecessor.
                if (hz >= MidMinHz && hz <= MidMaxHz && spectrumReady) {
                    mid += Math.Max(0.0, power - previousPower[bin]);
                }
                // Stored for every bin, including bins outside the flux band.
                previousPower[bin] = power;
            }

            // Alpha 1 copies the first frame's values. After that the features form a 5%
            // exponential moving average.
            double alpha = spectrumReady ? FeatureAlpha : 1.0;
            centroid += alpha * ((band > PowerEpsilon ? weighted / band : 0.0) - centroid);
            // Flatness is the geometric mean over the arithmetic mean of band power: near 1 for
            // flat noise, near 0 for a few strong tones.
            flatness += alpha * ((band > PowerEpsilon && bins > 0
                ? Clamp(Math.Exp(logSum / bins) / (band / bins)) : 0.0) - flatness);
            highRatio += alpha * ((total > PowerEpsilon ? high / total : 0.0) - highRatio);
            lowRatio += alpha * ((total > PowerEpsilon ? low / total : 0.0) - lowRatio);
            spectrumReady = true;
            return mid;
        }

        private static double Clamp(double x)
        {
            return Math.Max(0.0, Math.Min(1.0, x));
        }

        /// <summary>
        /// Maps min to 0 and max to 1 linearly, then clamps. A centroid of 2250 Hz on 500 to 4000
        /// gives 0.5.
        /// </summary>
        private static double Normalize(double x, double min, double max)
        {
            return Clamp((x - min) / (max - min));
        }

        /// <summary>
        /// The fit is 1 inside [min, max] and falls linearly to 0 at 15 BPM outside. For Latin, 112
        /// BPM gives 1 - 7/15, about 0.53. A non-positive bpm gives 0.
        /// </summary>
        private static double Tempo(double bpm, double min, double max)
        {
            return bpm <= 0.0 ? 0.0
                : Clamp(1.0 - Math.Max(min - bpm, Math.Max(0.0, bpm - max)) / TempoShoulderBpm);
        }

        /// <summary>
        /// Same replacement as SanitizeDiagTrack, with no length limit. The value must not be null;
        /// Publish calls this only after an IsNullOrEmpty check.
        /// </summary>
        private static string SanitizeDetail(string value)
        {
            StringBuilder output = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case ';':
                    case '=':
                    case '\r':
                    case '\n':
                        output.Append(' ');
                        break;
                    default:
                        output.Append(c);
                        break;
                }
            }

            return output.ToString().Trim();
        }

        /// <summary>
        /// Computes onset density and regularity from the last 4 s, then picks the best tempo fold
        /// for the dembow and four-on-the-floor scores.
        /// </summary>
        private void RhythmFeatures(double bpm)
        {
            // The tiny starting maximum lets an all-zero envelope be divided safely; it stays all
            // zero.
            double max = 1e-20;
            for (int i = 0; i < shortCount; i++) {
                envelope[i] = shortOnset[(shortHead - shortCount + i + ShortHops) % ShortHops];
                max = Math.Max(max, envelope[i]);
            }
            double sum = 0.0;
            double sumSq = 0.0;
            for (int i = 0; i < shortCount; i++) {
                envelope[i] /= max;
                sum += envelope[i];
            }
            sum /= Math.Max(1, shortCount);
            for (int i = 0; i < shortCount; i++) {
                sumSq += (envelope[i] - sum) * (envelope[i] - sum);
            }

            // The peak threshold is one standard deviation above the mean of the normalized
            // envelope.
            double threshold = sum + PeakSigma * Math.Sqrt(sumSq / Math.Max(1, shortCount));
            int peaks = 0;
            int last = -1;
            double gapSum = 0.0;
            double gapSq = 0.0;
            int gaps = 0;
            for (int i = 1; i < shortCount - 1; i++) {
                // Strictly greater on the left and at least equal on the right, so a flat-topped
                // peak counts once, at its first hop.
                if (envelope[i] > threshold && envelope[i] > envelope[i - 1] && envelope[i] >= envelope[i + 1]) {
                    peaks++;
                    if (last >= 0) {
                        double gap = i - last;
                        gapSum += gap;
                        gapSq += gap * gap;
                        gaps++;
                    }
                    last = i;
                }
            }

            // Density is peaks per 100 hops, one second. The 0.01 floor avoids dividing by zero
            // when no hops are stored.
            density = peaks / Math.Max(0.01, shortCount / HopsPerSecond);
            // Regularity is 1 minus the coefficient of variation of the peak gaps. Gaps all 50
            // give 1. Gaps alternating 25 and 75 have mean 50 and deviation 25, giving 0.5.
            regularity = peaks < MinPeaks || gaps == 0
                ? 0.0
                : 1.0 - Clamp(Math.Sqrt(Math.Max(0.0, gapSq / gaps - Math.Pow(gapSum / gaps, 2.0))) / (gapSum / gaps));

            // Reset first, so a zero tempo or no usable fold leaves all four outputs at 0.
            dembow = 0.0;
            fourFloor = 0.0;
            DembowPhase = 0.0;
            EffectiveBpm = 0.0;
            if (bpm <= 0.0) {
                return;
            }
            double bestD = 0.0, bestF = 0.0, bestP = 0.0, bestBpm = 0.0;
            bool foundFold = false;
            // Tries the tempo itself, 0.75 times it and 1.25 times it; 120 BPM tries 120, 90 and
            // 150. The first successful fold is always taken.
            foreach (double factor in FoldFactors) {
                double d, fl, ph;
                if (!Fold(bpm * factor, out d, out fl, out ph)) {
                    continue;
                }
                if (!foundFold || d > bestD + FoldMargin) {
                    bestD = d;
                    bestF = fl;
                    bestP = ph;
                    bestBpm = bpm * factor;
                    foundFold = true;
                }
            }
            if (foundFold) {
                dembow = bestD;
                fourFloor = bestF;
                DembowPhase = bestP;
                EffectiveBpm = bestBpm;
            }
        }

        /// <summary>
        /// Averages the most recent whole bars of novelty into 16 sixteenth-note slots and scores
        /// them against the templates. Returns false when the tempo is under 50 BPM, fewer than 4
        /// bars fit, or the history is silent.
        /// </summary>
        private bool Fold(double bpm, out double dembowScore, out double fourFloorScore, out double phaseScore)
        {
            dembowScore = 0.0;
            fourFloorScore = 0.0;
            phaseScore = 0.0;
            if (bpm < MinFoldBpm) {
                return false;
            }
            // A beat length is measured in hops, 100 of them a second. At 120 BPM a beat is 50 hops
            // and a bar is 200, so the 1600-hop history holds 8 bars. At least 4 bars, 800 hops,
            // are needed.
            double beat = 60.0 / bpm * HopsPerSecond;
            double bar = beat * 4.0;
            int availableBars = (int)Math.Floor(rhythmCount / bar);
            if (availableBars < MinBars) {
                return false;
            }
            // Uses only whole bars. At 120 BPM, a full 1600-hop history gives 8 bars and all 1600
            // frames.
            int frames = (int)Math.Floor(availableBars * bar);
            Array.Clear(folded, 0, folded.Length);
            double barMax = 1e-20;
            for (int i = 0; i < frames; i++) {
                // Values are scaled by the loudest novelty in the window, so the slots do not
                // depend on overall level.
                barMax = Math.Max(barMax, rhythm[(rhythmHead - frames + i + RhythmHops) % RhythmHops]);
            }
            for (int i = 0; i < frames; i++) {
                double value = rhythm[(rhythmHead - frames + i + RhythmHops) % RhythmHops] / barMax;
                // A slot spans a quarter of a beat. Dividing by availableBars makes each slot an
                // average over the bars.
                folded[(int)Math.Floor(i / beat * 4.0) % 16] += value / availableBars;
            }

            double sum = 0.0;
            for (int i = 0; i < 16; i++) {
                sum += folded[i];
            }
            if (sum <= 1e-20) {
                return false;
            }
            // Slots are scaled to sum to 1, so template overlap is the share of onset energy that
            // falls on template steps.
            for (int i = 0; i < 16; i++) {
                folded[i] /= sum;
            }

            // Each phase shifts the bar against both patterns. dembowScore keeps the best raw
            // overlap and phaseScore its rotation.
            for (int phase = 0; phase < 16; phase++) {
                double d = 0.0;
                for (int i = 0; i < 16; i++) {
                    d += folded[(i + phase) % 16] * DembowTemplate[i];
                }
                if (d > dembowScore) {
                    dembowScore = Clamp(d);
                    phaseScore = phase / 16.0;
                }

                double accent = 0.0;
                double minimum = 1.0;
                for (int i = 0; i < 4; i++) {
                    double value = folded[(phase + 4 * i) % 16];
                    accent += value;
                    minimum = Math.Min(minimum, value);
                }
                // When accent is above 0 this equals 4 × minimum. Four beat slots of 0.2 score
                // 0.8, while one empty beat scores 0.
                double four = accent > 0.0 ? accent * Clamp(minimum / (accent / 4.0)) : 0.0;
                fourFloorScore = Math.Max(fourFloorScore, Clamp(four));
            }
            // Rescales so a raw 0.4375 maps to 0 and 1 stays 1; a raw 0.71875 maps to 0.5.
            dembowScore = Clamp((dembowScore - DembowBaseline) / (1.0 - DembowBaseline));
            return true;
        }

        /// <summary>
        /// Interpolates linearly in the sorted values and needs dynamicsCount of at least 1. With
        /// 160 values and fraction 0.9, position 143.1 lies 10% of the way from entry 143 to entry
        /// 144.
        /// </summary>
        private double Percentile(double fraction)
        {
            double position = (dynamicsCount - 1) * fraction;
            int lo = (int)position;
            int hi = Math.Min(lo + 1, dynamicsCount - 1);
            return sortedDynamics[lo] + (sortedDynamics[hi] - sortedDynamics[lo]) * (position - lo);
        }

        /// <summary>
        /// Does nothing until PublishMs has passed since the last publish. Otherwise it computes
        /// features and scores, sends one packet, and appends a dump row when dumping is on.
        /// </summary>
        public void Publish(long now, double bpm, UdpClient udp, IPEndPoint destination)
        {
            if (now - lastPublishMs < PublishMs) {
                return;
            }
            lastPublishMs = now;

            // Capture counts as receiving only if MarkData was called within the last StaleMs.
            bool receivingNow = lastDataMs >= 0 && (now - lastDataMs) <= StaleMs;

            RhythmFeatures(bpm);
            // Falls back to the autocorrelation tempo when no fold was chosen.
            double effectiveBpm = EffectiveBpm > 0.0 ? EffectiveBpm : bpm;
            // Needs 40 loudness values, 4 s, before the dynamic span counts.
            dynamicReady = dynamicsCount >= MinDynamicsSamples;
            dynamicRange = 0.0;
            if (dynamicReady) {
                Array.Copy(dynamics, sortedDynamics, dynamicsCount);
                Array.Sort(sortedDynamics, 0, dynamicsCount);
                // The span between the 90th and 10th percentile loudness in dB, later mapped from
                // 6 to 24 dB onto 0 to 1.
                dynamicRange = Percentile(0.90) - Percentile(0.10);
            }

            features[0] = dembow;
            features[1] = fourFloor;
            features[3] = Normalize(lowRatio, LowRatioMin, LowRatioMax);
            features[4] = Normalize(flatness, FlatnessMin, FlatnessMax);
            features[5] = Normalize(highRatio, HighRatioMin, HighRatioMax);
            features[6] = Normalize(density, 0.0, DensityMax);
            features[7] = Normalize(centroid, CentroidMinHz, CentroidMaxHz);
            features[8] = regularity;
            // Feature 9 peaks at regularity 0.5 and falls to 0 at 0 and at 1; a regularity of 0.75
            // gives 0.5.
            features[9] = Clamp(1.0 - Math.Abs(regularity - RegularityCenter) / RegularityWidth);
            features[10] = dynamicReady
                ? Normalize(dynamicRange, DynamicsMinDb, DynamicsMaxDb) : 0.0;

            double maximum = double.NegativeInfinity;
            double[] raw = new double[Labels.Length];
            for (int label = 0; label < Labels.Length; label++) {
                // Feature 2 is rewritten before each label's sum, so each row sees its own tempo
                // fit. Rock and classical see 0.
                switch (label) {
                    case 0:
                        features[2] = Tempo(effectiveBpm, LatinMinBpm, LatinMaxBpm);
                        break;
                    case 1:
                        features[2] = Tempo(effectiveBpm, ElectronicMinBpm, ElectronicMaxBpm);
                        break;
                    case 2:
                        features[2] = Tempo(effectiveBpm, HipHopMinBpm, HipHopMaxBpm);
                        break;
                    default:
                        features[2] = 0.0;
                        break;
                }
                double score = Bias[label];
                for (int j = 0; j < features.Length; j++) {
                    score += features[j] * Weights[label, j];
                }
                // The bonus is added outside the weight table and uses the rescaled dembow score
                // directly.
                if (label == 0 && dembow >= DembowGate && Tempo(effectiveBpm, LatinMinBpm, LatinMaxBpm) >= 0.5) {
                    score += DembowBonus;
                }
                probabilities[label] = score;
                // raw keeps the scores before the softmax for the dump; probabilities is
                // overwritten below.
                raw[label] = score;
                maximum = Math.Max(maximum, score);
            }
            double sum = 0.0;
            // Active needs recent data, an RMS of at least 1e-5 and a full 400-hop short history.
            // Otherwise every label gets 1.0, which normalizes to 0.2 each and yields "unknown".
            bool active = receivingNow && recentRms >= ActiveRms && shortCount >= ShortHops;
            for (int label = 0; label < Labels.Length; label++) {
                // Subtracting the maximum keeps every exponent at or below 0, so exp cannot
                // overflow.
                probabilities[label] = active ? Math.Exp((probabilities[label] - maximum) / Temperature) : 1.0;
                sum += probabilities[label];
            }
            int best = 0;
            for (int label = 0; label < Labels.Length; label++) {
                probabilities[label] /= sum;
                // The strict comparison keeps the lowest index on ties.
                if (probabilities[label] > probabilities[best]) {
                    best = label;
                }
            }
            string predictedLabel = probabilities[best] < ConfidenceThreshold ? "unknown" : Labels[best];

            // Provider flags live in GenreSources. With both false this path
            // sends the ordinary 5-element rule output unchanged.
            string effectiveSource = "rules";
            GenrePrediction effective = null;
            try {
                // A non-null provider prediction replaces the label, confidence and probabilities
                // in the packet. The rule values still go to the dump.
                effective = GenreSources.GetPrediction(out effectiveSource);
            }
            catch {
                effective = null;
                effectiveSource = "rules";
            }

            StringBuilder effectivePacket = new StringBuilder();
            // Produces, for example, "GENR:2;latin;0.612;rules;latin=0.612;electronic=..." with
            // three decimals in invariant culture.
            effectivePacket.AppendFormat(CultureInfo.InvariantCulture,
                "GENR:2;{0};{1:F3};{2}",
                effective?.Label ?? predictedLabel,
                effective?.Confidence ?? probabilities[best],
                effectiveSource);
            // The detail is sanitized so its text cannot add fields to the packet.
            if (effective != null && !string.IsNullOrEmpty(effective.Detail)) {
                effectivePacket.Append(";detail=").Append(SanitizeDetail(effective.Detail));
            }
            // Provider probabilities are read at the same positions as this class's Labels.
            for (int i = 0; i < Labels.Length; i++) {
                effectivePacket.AppendFormat(CultureInfo.InvariantCulture, ";{0}={1:F3}",
                    Labels[i], (effective != null) ? effective.Probabilities[i] : probabilities[i]);
            }
            try {
                byte[] packet = Encoding.UTF8.GetBytes(effectivePacket.ToString());
                udp.Send(packet, packet.Length, destination);
            } catch {
                // Diagnostics must never disturb capture.
            }

            // The state values are written as 0 when not receiving, but the features and raw
            // scores are always written as computed.
            if (dump != null) {
                try {
                    StringBuilder row = new StringBuilder();
                    row.AppendFormat(CultureInfo.InvariantCulture,
                        "{0},{1:F3},{2:F3},{3:F3},{4:F3},{5:F6},{6:F3},{7:F3},{8:F6},{9:F6},{10},{11:F3}",
                        now, effectiveBpm,
                        receivingNow ? dembow : 0.0,
                        receivingNow ? fourFloor : 0.0,
                        receivingNow ? density : 0.0,
                        receivingNow ? flatness : 0.0,
                        receivingNow ? centroid : 0.0,
                        receivingNow ? regularity : 0.0,
                        receivingNow ? highRatio : 0.0,
                        receivingNow ? lowRatio : 0.0,
                        predictedLabel, probabilities[best]);
                    for (int j = 0; j < features.Length; j++) {
                        row.AppendFormat(CultureInfo.InvariantCulture, ",{0:F3}", features[j]);
                    }
                    for (int i = 0; i < Labels.Length; i++) {
                        row.AppendFormat(CultureInfo.InvariantCulture, ",{0:F3}", raw[i]);
                    }
                    dump.WriteLine(row.ToString());
                    dump.Flush();
                }
                catch (Exception ex) {
                    DisableDump(ex);
                }
            }
        }
    }
}
