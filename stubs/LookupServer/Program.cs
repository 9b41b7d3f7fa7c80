// Stand-in for the iTunes Search API and the Deezer API, which this machine can't reach. It serves
// the tracks of a catalogue JSON file (id, artist, title, genre, bpm) in the shapes that
// GenreMetadataProvider reads:
//   LookupServer <catalogue.json> --urls http://127.0.0.1:<port>
// then ITUNES_URL=http://127.0.0.1:<port>/itunes and DEEZER_URL=http://127.0.0.1:<port>/deezer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

List<Track> catalogue = JsonSerializer.Deserialize<List<Track>>(File.ReadAllText(args[0]),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
WebApplication app = WebApplication.CreateBuilder(args[1..]).Build();

// The tracks whose artist and title together hold every word of the query, in catalogue order.
IEnumerable<Track> Search(string query, int limit)
{
    string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return catalogue.Where(t => words.All(w => (t.Artist + " " + t.Title).Contains(w, StringComparison.OrdinalIgnoreCase))).Take(limit);
}

app.MapGet("/itunes/search", (string term, int limit) =>
{
    List<Track> found = Search(term, limit).ToList();
    return new { resultCount = found.Count, results = found.Select(t => new { artistName = t.Artist, trackName = t.Title, primaryGenreName = t.Genre }) };
});
app.MapGet("/deezer/search", (string q, int limit) => new { data = Search(q, limit).Select(t => new { id = t.Id }) });
app.MapGet("/deezer/track/{id:long}", (long id) => catalogue.FirstOrDefault(t => t.Id == id) is Track t
    ? Results.Json(new { id = t.Id, title = t.Title, artist = new { name = t.Artist }, bpm = t.Bpm })
    : Results.NotFound());
app.Run();

internal sealed record Track(long Id, string Artist, string Title, string Genre, float? Bpm);
