// Stand-in for the Windows API Windows.Media.Control (the OS's media sessions), which only Windows
// has. The sessions come from the text file that MEDIA_SESSIONS names, one a line,
// Status<TAB>Artist<TAB>Title, read afresh at each call. No variable or no file: no sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Closed,
        Opened,
        Changing,
        Stopped,
        Playing,
        Paused
    }

    // Stands in for the WinRT asynchronous operation that AsTask turns into a Task.
    public sealed class MediaOperation<T>
    {
        private readonly T result;

        internal MediaOperation(T result)
        {
            this.result = result;
        }

        public Task<T> AsTask()
        {
            return Task.FromResult(result);
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static MediaOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return new MediaOperation<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
            int count = ReadLines().Length;
            for (int i = 0; i < count; i++)
            {
                sessions.Add(new GlobalSystemMediaTransportControlsSession(i));
            }
            return sessions;
        }

        internal static string[] ReadLines()
        {
            string? path = Environment.GetEnvironmentVariable("MEDIA_SESSIONS");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? Array.Empty<string>() : File.ReadAllLines(path);
        }
    }

    // A session is one line of the file, read again at each call, so a changed line is seen.
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly int line;

        internal GlobalSystemMediaTransportControlsSession(int line)
        {
            this.line = line;
        }

        private string Field(int index)
        {
            string[] lines = GlobalSystemMediaTransportControlsSessionManager.ReadLines();
            // In this stub, the session's line is re-read at each call. If the file has been
            // shortened, the artist and title come back as empty strings rather than as a closed
            // session's data.
            string[] fields = line < lines.Length ? lines[line].Split('\t') : Array.Empty<string>();
            return index < fields.Length ? fields[index].Trim() : "";
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            GlobalSystemMediaTransportControlsSessionPlaybackStatus status;
            // In this stub, a status field that is empty or names no member parses to Closed, the
            // enum's default. The same happens when the file has lost this line since GetSessions.
            Enum.TryParse(Field(0), true, out status);
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(status);
        }

        public MediaOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return new MediaOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>(
                new GlobalSystemMediaTransportControlsSessionMediaProperties(Field(1), Field(2)));
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }

        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            PlaybackStatus = status;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Artist { get; }
        public string Title { get; }

        internal GlobalSystemMediaTransportControlsSessionMediaProperties(string artist, string title)
        {
            Artist = artist;
            Title = title;
        }
    }
}
