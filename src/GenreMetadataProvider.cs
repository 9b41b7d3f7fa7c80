/*
 * Runs a background thread that every five seconds finds the Windows media session that is
 * playing, looks up a coarse genre on iTunes and a BPM on Deezer, and publishes the result as a
 * snapshot that expires after ten seconds. Other threads read the snapshot through GetLabel,
 * GetDetail and TryGetBpm, and read the status strings through Volatile reads, while only the
 * worker writes them. Lookups are cached per normalized artist and title key, so a track that
 * keeps playing does not trigger new requests. Nothing is published until Start has been called.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace LoopbackCapture;

sealed class GenreMetadataProvider
{
    /// <summary>
    /// Each loop iteration aims to take PollMs in total, lookup time included; the snapshot lives
    /// for two poll periods, and each WinRT call is given up on after three seconds.
    /// </summary>
    const int PollMs = 5000, SnapshotTtlMs = 10000, WinRtTimeoutMs = 3000;
    /// <summary>
    /// A cached entry with a genre lives 24 hours and one without a genre lives 5 minutes; in
    /// bpm-only mode the genre is always null, so every entry gets the short lifetime.
    /// </summary>
    const long PositiveCacheMs = 86_400_000, NegativeCacheMs = 300_000;
    /// <summary>
    /// Once the cache holds this many entries it is emptied all at once rather than evicted entry
    /// by entry.
    /// </summary>
    const int CacheLimit = 512;
    // The lookups' base addresses; ITUNES_URL and DEEZER_URL point them elsewhere.
    static string ItunesUrl => Environment.GetEnvironmentVariable("ITUNES_URL") ?? "https://itunes.apple.com";
    static string DeezerUrl => Environment.GetEnvironmentVariable("DEEZER_URL") ?? "https://api.deezer.com";

    /// <summary>
    /// Keyed by the normalized "artist\ntitle" key; it is read and written only by Lookup, which
    /// runs on the worker thread.
    /// </summary>
    readonly Dictionary<string, CacheEntry> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps iTunes primaryGenreName values, ignoring case, to coarse labels; MatchResponse skips
    /// any result whose genre is missing from this map.
    /// </summary>
    static readonly Dictionary<string,string> GenreMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Latin"]="latin",["Reggaeton"]="latin",["Salsa"]="latin",["Bachata"]="latin",
        ["Electronic"]="electronic",["Dance"]="electronic",["House"]="electronic",["Techno"]="electronic",["Trance"]="electronic",
        ["Hip-Hop/Rap"]="hiphop",["Rap"]="hiphop",
        ["Rock"]="rock",["Metal"]="rock",["Hard Rock"]="rock",["Alternative"]="rock",["Punk"]="rock",
        ["Classical"]="classical",["Opera"]="classical"
    };
    /// <summary>
    /// Immutable and swapped as a whole, so a reader that does one Volatile.Read of current sees
    /// the label, detail, BPM and expiry of the same lookup.
    /// </summary>
    sealed class Snapshot {
        internal readonly string? Label, Detail;
        internal readonly float Bpm;
        internal readonly long Expires;
        internal Snapshot(string? label,string? detail,float bpm,long expires)
        { Label=label; Detail=detail; Bpm=bpm; Expires=expires; }
    }
    /// <summary>
    /// Also stores the provider statuses, so a cache hit can restore them exactly as they were
    /// after the original lookup.
    /// </summary>
    sealed class CacheEntry
    {
        internal string? Label, Detail;
        internal float Bpm;
        internal long Expires;
        internal string? ItunesStatus, DeezerStatus;
    }
    /// <summary>
    /// Written only by the worker; readers treat null or an elapsed Expires as "nothing known".
    /// </summary>
    Snapshot? current;
    string? currentKey;
    readonly bool wantGenre;
    internal string LastStatus { get; private set; } = "starting";
    string metaStatus = "starting", itunesStatus = "skipped", deezerStatus = "skipped", trackText = "";

    /// <summary>
    /// In bpm-only mode iTunes is never queried, so its status starts as "off" instead of
    /// "skipped".
    /// </summary>
    internal GenreMetadataProvider(bool wantGenre) { this.wantGenre = wantGenre;
        if (!wantGenre) { metaStatus = "bpm-only"; itunesStatus = "off"; } }
    internal string MetaStatus => Volatile.Read(ref metaStatus);
    internal string ItunesStatus => Volatile.Read(ref itunesStatus);
    internal string DeezerStatus => Volatile.Read(ref deezerStatus);
    internal string TrackText => Volatile.Read(ref trackText);
    void SetMeta(string s) => Volatile.Write(ref metaStatus, s);
    void SetItunes(string s) => Volatile.Write(ref itunesStatus, s);
    void SetDeezer(string s) => Volatile.Write(ref deezerStatus, s);
    void SetTrack(string s) => Volatile.Write(ref trackText, s);

    /// <summary>
    /// If the thread cannot be created or started, the provider reports an error state and never
    /// publishes anything.
    /// </summary>
    internal void Start()
    {
        try
        {
            // A background thread, so it does not keep the process alive on exit.
            var thread = new Thread(Worker) { IsBackground = true, Name = "Genre metadata" };
            // Apartments exist only on Windows; elsewhere setting one throws.
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }
        catch { Clear("unavailable"); SetMeta("error"); }
    }

    internal string? GetLabel()
    {
        try
        {
            var s = Volatile.Read(ref current);
            // The expiry check means a stalled worker stops exposing an old label after at most
            // SnapshotTtlMs.
            return s is not null && Environment.TickCount64 < s.Expires ? s.Label : null;
        }
        catch { return null; }
    }

    internal string? GetDetail()
    {
        try
        {
            var s = Volatile.Read(ref current);
            return s is not null && Environment.TickCount64 < s.Expires ? s.Detail : null;
        }
        catch { return null; }
    }

    internal bool TryGetBpm(out float bpm)
    {
        bpm = 0;
        try
        {
            var s = Volatile.Read(ref current);
            if (s is null || Environment.TickCount64 >= s.Expires) return false;
            // A BPM of zero or less counts as absent, even though the snapshot itself is still
            // valid.
            if (s.Bpm <= 0) return false;
            bpm = s.Bpm;
            return true;
        }
        catch { return false; }
    }

    void Clear(string status)
    {
        // Nulling the snapshot makes every getter return nothing immediately, before the next
        // lookup completes.
        Volatile.Write(ref current, null);
        currentKey = null;
        LastStatus = status;
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after WinRtTimeoutMs and blocks the calling thread until
    /// then; the WinRT operation itself is not cancelled.
    /// </summary>
    static T AwaitWinRt<T>(Task<T> task) =>
        task.WaitAsync(TimeSpan.FromMilliseconds(WinRtTimeoutMs)).GetAwaiter().GetResult();

    sealed class Track
    {
        internal GlobalSystemMediaTransportControlsSession Session = null!;
        internal string Artist = "", Title = "", Key = "";
    }

    /// <summary>
    /// Returns the first session that reports Playing and has a non-empty normalized artist and
    /// title; Artist and Title keep the raw text for queries, while Key uses the normalized form,
    /// so "Song (Live)" and "Song" share the key "…\nsong".
    /// </summary>
    static Track? ReadPlayingTrack()
    {
        // This request is outside the per-session try, so a failure or timeout here reaches the
        // caller (Worker reports "unavailable").
        var manager = AwaitWinRt(GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask());
        foreach (var session in manager.GetSessions())
        {
            try
            {
                if (session.GetPlaybackInfo()?.PlaybackStatus !=
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) continue;
                var props = AwaitWinRt(session.TryGetMediaPropertiesAsync().AsTask());
                var artist = Normalize(props.Artist);
                var title = Normalize(props.Title);
                if (artist.Length == 0 || title.Length == 0) continue;
                return new Track { Session = session, Artist = props.Artist!, Title = props.Title!,
                    Key = artist + "\n" + title };
            }
            catch { }
        }
        return null;
    }

    // Rimuove i separatori ';' e '=' e gli a capo dal testo della traccia.
    static string SanitizeTrack(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            sb.Append(c is ';' or '=' or '\r' or '\n' ? ' ' : c);
        return sb.ToString().Trim();
    }

    void Worker()
    {
        while (true)
        {
            // Taking the time before the lookup lets the sleep subtract the work: a 3200 ms
            // iteration sleeps 1800 ms, and one that takes over 5000 ms sleeps just 1 ms.
            var started = Environment.TickCount64;
            try
            {
                var track = ReadPlayingTrack();
                if (track is null)
                {
                    Clear("no-playing-track");
                    SetMeta(wantGenre ? "no-track" : "bpm-only");
                    SetTrack("");
                    SetItunes(wantGenre ? "skipped" : "off");
                    SetDeezer("skipped");
                }
                else
                {
                    SetTrack(SanitizeTrack(track.Artist + " - " + track.Title));
                    // Clearing only when the key changes removes the previous track's label at
                    // once, while the same track keeps its current snapshot during the refresh.
                    if (track.Key != currentKey) Clear("lookup");
                    currentKey = track.Key;
                    if (wantGenre) SetMeta("starting");
                    var (label, detail, bpm) = Lookup(track);
                    // Non pubblicare se nel frattempo la traccia è cambiata (la lookup può durare più secondi).
                    var props = AwaitWinRt(track.Session.TryGetMediaPropertiesAsync().AsTask());
                    // Compared in normalized form, matching how Key was built in ReadPlayingTrack.
                    var stillSame = Normalize(props.Artist) + "\n" + Normalize(props.Title) == track.Key;
                    var stillPlaying = stillSame && track.Session.GetPlaybackInfo()?.PlaybackStatus ==
                                       GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    // A track change takes priority over the lookup outcome, so results for a
                    // track that has already ended are never published.
                    if (!stillSame || !stillPlaying)
                    {
                        Clear("track-changed");
                        if (wantGenre) SetMeta("starting");
                    }
                    else if (wantGenre && label is null)
                    { Clear("no-match-or-lookup-unavailable"); SetMeta("no-match"); }
                    else if (!wantGenre && bpm <= 0)
                    { Clear("no-bpm"); }
                    else
                    {
                        currentKey = track.Key;
                        // Each successful poll renews the ten-second expiry, so the label stays
                        // visible as long as polling keeps succeeding.
                        Volatile.Write(ref current, new Snapshot(label, detail, bpm, Environment.TickCount64 + SnapshotTtlMs));
                        LastStatus = wantGenre ? "metadata" : "bpm";
                        SetMeta(wantGenre ? "ok" : "bpm-only");
                    }
                }
            }
            catch { Clear("unavailable"); SetMeta("error"); }
            // Math.Max keeps the argument at least 1; if Sleep throws, the loop ends and the
            // thread exits.
            try { Thread.Sleep((int)Math.Max(1, PollMs - (Environment.TickCount64 - started))); }
            catch { break; }
        }
    }

    (string? Label, string? Detail, float Bpm) Lookup(Track track)
    {
        var now = Environment.TickCount64;
        // A hit that has not expired returns without any network request.
        if (cache.TryGetValue(track.Key, out var entry) && now < entry.Expires)
        {
            // Gli stati vengono ripristinati anche quando il risultato arriva dalla cache.
            SetItunes(entry.ItunesStatus ?? (wantGenre ? "skipped" : "off"));
            SetDeezer(entry.DeezerStatus ?? "skipped");
            return (entry.Label, entry.Detail, entry.Bpm);
        }
        string? genre = null, detail = null, itunesStatus;
        // Only the genre lookup depends on wantGenre; Deezer is queried for the BPM in both modes.
        if (wantGenre) (genre, detail, itunesStatus, _) = LookupItunesDetailed(track.Artist, track.Title);
        else itunesStatus = "off";
        var (bpm, deezerStatus, _) = LookupDeezerDetailed(track.Artist, track.Title);
        SetItunes(itunesStatus);
        SetDeezer(deezerStatus);
        if (cache.Count >= CacheLimit) cache.Clear();
        cache[track.Key] = new CacheEntry
        {
            Label = genre, Detail = detail, Bpm = bpm,
            Expires = now + (genre is null ? NegativeCacheMs : PositiveCacheMs),
            ItunesStatus = itunesStatus, DeezerStatus = deezerStatus
        };
        return (genre, detail, bpm);
    }

    internal static (string? Genre, string? Detail, string Status, string Reason) LookupItunesDetailed(string artist, string title)
    {
        try
        {
            // The raw artist and title form the search term; up to five song results come from the
            // IT storefront, and MatchResponse then filters them.
            var url = ItunesUrl + "/search?term=" + Uri.EscapeDataString(artist + " " + title)
                      + "&entity=song&limit=5&country=IT";
            // GetStringAsync throws on a non-success status, which ClassifyHttp turns into "HTTP
            // <code>".
            var (genre, detail) = MatchResponse(Http.Client.GetStringAsync(url).GetAwaiter().GetResult(), artist, title);
            return genre is null ? (null, null, "no-match", "nessun match iTunes (artista/titolo non corrispondenti o genere non mappato)")
                                 : (genre, detail, "ok", "match");
        }
        catch (Exception ex) { return (null, null, "error", ClassifyHttp(ex)); }
    }

    internal static (float Bpm, string Status, string Reason) LookupDeezerDetailed(string artist, string title)
    {
        try
        {
            // Only the top search hit is used; a second request fetches that track by id, and
            // DeezerTrackBpmStatus reads its BPM and checks its artist and title.
            var searchUrl = DeezerUrl + "/search?q=" + Uri.EscapeDataString(artist + " " + title) + "&limit=1";
            var searchJson = Http.Client.GetStringAsync(searchUrl).GetAwaiter().GetResult();
            var trackId = DeezerSearchId(searchJson);
            if (trackId <= 0) return (0f, "no-match", "nessun risultato di ricerca Deezer");
            var trackUrl = DeezerUrl + "/track/" + trackId;
            var trackJson = Http.Client.GetStringAsync(trackUrl).GetAwaiter().GetResult();
            var (bpm, status) = DeezerTrackBpmStatus(trackJson, artist, title);
            // "no-bpm": il match artista/titolo c'è ma Deezer non ha il BPM.
            return (bpm, status, status == "ok" ? "match" : status == "no-bpm" ? "BPM assente" : "artista/titolo non corrispondenti");
        }
        catch (Exception ex) { return (0f, "error", ClassifyHttp(ex)); }
    }

    /// <summary>
    /// Status codes come from HttpRequestException, the client's 3-second timeout surfaces as
    /// TaskCanceledException, and malformed responses raise JsonException.
    /// </summary>
    static string ClassifyHttp(Exception ex) => ex switch
    {
        HttpRequestException h when h.StatusCode is { } code => "HTTP " + (int)code,
        TaskCanceledException => "timeout (3s)",
        JsonException => "JSON invalido",
        _ => ex.GetType().Name + ": " + ex.Message
    };

    /// <summary>
    /// Gives callers outside the worker a one-off read of the playing track, returning (null, null)
    /// on any failure.
    /// </summary>
    internal static (string? Artist, string? Title) ReadCurrentTrack()
    {
        try
        {
            var track = ReadPlayingTrack();
            return track is null ? (null, null) : (track.Artist, track.Title);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Returns the first numeric "id" in the "data" array, or 0 when none is found; the caller
    /// treats 0 or less as no result.
    /// </summary>
    static long DeezerSearchId(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return 0;
        foreach (var item in data.EnumerateArray())
            if (item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
                return id.GetInt64();
        return 0;
    }

    /// <summary>
    /// Each missing or mistyped field yields "no-match"; "no-bpm" is returned only once artist and
    /// title have matched.
    /// </summary>
    static (float Bpm, string Status) DeezerTrackBpmStatus(string json, string artist, string title)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("title", out var titleEl) || titleEl.ValueKind != JsonValueKind.String)
            return (0f, "no-match");
        var foundTitle = titleEl.GetString();
        if (!root.TryGetProperty("artist", out var artistEl) || artistEl.ValueKind != JsonValueKind.Object)
            return (0f, "no-match");
        if (!artistEl.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
            return (0f, "no-match");
        var foundArtist = nameEl.GetString();
        if (!MatchesTrack(foundArtist, foundTitle, artist, title)) return (0f, "no-match");
        if (!root.TryGetProperty("bpm", out var bpmEl) || bpmEl.ValueKind != JsonValueKind.Number)
            return (0f, "no-bpm");
        var bpm = bpmEl.GetSingle();
        return (bpm > 0 ? bpm : 0f, bpm > 0 ? "ok" : "no-bpm");
    }

    // Guardia come per il genere: titolo uguale e artista coincidente, altrimenti è il match sbagliato.
    static bool MatchesTrack(string? foundArtist, string? foundTitle, string wantedArtist, string wantedTitle)
    {
        var fa = Normalize(foundArtist);
        var ft = Normalize(foundTitle);
        var wa = Normalize(wantedArtist);
        var wt = Normalize(wantedTitle);
        // Titles must be equal after normalization. The artist matches if either name contains the
        // other as a whole word sequence: "daft punk" fits "daft punk pharrell williams", and the
        // space padding keeps "art" from matching "artist".
        if (fa.Length == 0 || ft.Length == 0 || wa.Length == 0 || wt.Length == 0) return false;
        if (ft != wt) return false;
        var containsWanted = (" " + fa + " ").Contains(" " + wa + " ", StringComparison.Ordinal);
        var containsFound = (" " + wa + " ").Contains(" " + fa + " ", StringComparison.Ordinal);
        return containsWanted || containsFound;
    }

    /// <summary>
    /// Drops text in parentheses or brackets, lowercases, keeps letters and digits, and turns any
    /// run of other characters into one inner space: "Song (Remix) - Live!" becomes "song live",
    /// "AC/DC" becomes "ac dc".
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        value = Regex.Replace(value, @"\([^)]*\)|\[[^\]]*\]", " ").ToLowerInvariant();
        var sb = new StringBuilder();
        var space = false;
        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c)) { if (space && sb.Length > 0) sb.Append(' '); sb.Append(c); space = false; }
            else space = true;
        }
        return sb.ToString();
    }

    internal static (string? Genre, string? Detail) MatchResponse(string json, string artist, string title)
    {
        var wantedArtist = Normalize(artist);
        var wantedTitle = Normalize(title);
        // An empty artist or title after normalization cannot match anything, so the response is
        // not parsed at all.
        if (wantedArtist.Length == 0 || wantedTitle.Length == 0) return (null, null);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            return (null, null);
        // Il genere conta solo se viene dalla traccia giusta: si matchano artista e titolo e
        // si esigono segnali concordi (se più match hanno generi diversi, niente segnale).
        string? found = null, detail = null;
        foreach (var result in results.EnumerateArray())
        {
            if (!result.TryGetProperty("artistName", out var artistProp) || artistProp.ValueKind != JsonValueKind.String
                || !result.TryGetProperty("trackName", out var titleProp) || titleProp.ValueKind != JsonValueKind.String
                || !result.TryGetProperty("primaryGenreName", out var genreProp) || genreProp.ValueKind != JsonValueKind.String)
                continue;
            var candidateArtist = Normalize(artistProp.GetString());
            var candidateTitle = Normalize(titleProp.GetString());
            // Candidates use the same rule as MatchesTrack: an exact normalized title plus an
            // artist containment check in either direction.
            if (candidateArtist.Length == 0 || candidateTitle != wantedTitle) continue;
            var containsWanted = (" " + candidateArtist + " ").Contains(" " + wantedArtist + " ", StringComparison.Ordinal);
            var containsCandidate = (" " + wantedArtist + " ").Contains(" " + candidateArtist + " ", StringComparison.Ordinal);
            if (!containsWanted && !containsCandidate) continue;
            var rawGenre = genreProp.GetString()!.Trim();
            // A matching result with an unmapped genre is skipped instead of counting as a
            // disagreement.
            if (!GenreMap.TryGetValue(rawGenre, out var mapped)) continue;
            // Agreement is checked after mapping, so raw genres "Rock" and "Metal" both give
            // "rock", and detail keeps the first raw genre seen.
            if (found is not null && found != mapped) return (null, null); // segnali discordi
            found = mapped;
            detail ??= rawGenre;
        }
        return (found, detail);
    }

    /// <summary>
    /// One shared client for every lookup, with a 3-second timeout per request.
    /// </summary>
    static class Http
    {
        static HttpClient Create()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ldcc/1.0");
            return client;
        }
        internal static readonly HttpClient Client = Create();
    }
}
