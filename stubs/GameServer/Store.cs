// Plain stand-in for the game's server (not the real server): music catalogue and saved state.
using System.Text.Json;
using System.Xml.Linq;

namespace GameServer;

public class Song
{
    public int Id;
    public string Name, Folder, Creator = "", Description = "", Url = "";
    public string Mp3Path => Path.Combine(Folder, Name + ".mp3");
    public string TrackPath => Path.Combine(Folder, Name + "_Track.xml");
}

public class User
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Dictionary<int, DateTime> LastPlayed { get; set; } = new();
}

public class SongStats
{
    public int Plays { get; set; }
    public Dictionary<int, float> Ratings { get; set; } = new();
    public Dictionary<int, int> Scores { get; set; } = new();
}

public class State
{
    public Dictionary<int, User> Users { get; set; } = new();
    public Dictionary<int, SongStats> Songs { get; set; } = new();
}

public class Store
{
    public readonly string Folder;
    public List<Song> Catalogue = new();
    public State State = new();
    string StatePath => Path.Combine(Folder, "state.json");

    public Store(string folder) { Folder = folder; }

    public void Load()
    {
        Directory.CreateDirectory(Folder);
        Catalogue.Clear();
        foreach (var dir in Directory.GetDirectories(Folder))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int id)) continue;
            foreach (var mp3 in Directory.GetFiles(dir, "*.mp3").OrderBy(f => f, StringComparer.Ordinal))
            {
                var song = new Song { Id = id, Name = Path.GetFileNameWithoutExtension(mp3), Folder = dir };
                if (!File.Exists(song.TrackPath)) continue;
                ReadInfo(song);
                Catalogue.Add(song);
                break;
            }
        }
        Catalogue.Sort((a, b) => a.Id.CompareTo(b.Id));
        State = File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State() : new State();
    }

    static void ReadInfo(Song song)
    {
        string path = Path.Combine(song.Folder, song.Name + "_Info.xml");
        if (!File.Exists(path)) return;
        try
        {
            var info = XDocument.Load(path).Descendants("Info").FirstOrDefault();
            if (info == null) return;
            song.Creator = (string)info.Attribute("creator") ?? "";
            song.Description = (string)info.Attribute("description") ?? "";
            song.Url = (string)info.Attribute("url") ?? "";
        }
        catch (Exception e) { Console.WriteLine($"bad info file {path}: {e.Message}"); }
    }

    public void Save()
    {
        string tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, StatePath, true);
    }

    public User GetUser(int id) => State.Users.TryGetValue(id, out var u) ? u : null;

    public User AddUser(int id)
    {
        var user = new User { Id = id };
        State.Users[id] = user;
        Save();
        return user;
    }

    public int NextUserId() => State.Users.Count == 0 ? 1 : Math.Max(1, State.Users.Keys.Max() + 1);

    public SongStats Stats(int musicId)
    {
        if (!State.Songs.TryGetValue(musicId, out var s)) State.Songs[musicId] = s = new SongStats();
        return s;
    }

    public float Score(int musicId) =>
        State.Songs.TryGetValue(musicId, out var s) && s.Ratings.Count > 0 ? s.Ratings.Values.Average() : 0.5f;

    public static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Contains('/') && !name.Contains('\\') && !name.Contains("..")
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    public bool NameFree(string name) => Catalogue.All(s => s.Name != name);

    public Song Publish(string name, string creator, string description, string url, byte[] mp3, byte[] track)
    {
        int id = Math.Max(1, Catalogue.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1);
        while (Directory.Exists(Path.Combine(Folder, id.ToString()))) id++;
        var song = new Song { Id = id, Name = name, Folder = Path.Combine(Folder, id.ToString()), Creator = creator, Description = description, Url = url };
        Directory.CreateDirectory(song.Folder);
        File.WriteAllBytes(song.Mp3Path, mp3);
        File.WriteAllBytes(song.TrackPath, track);
        new XDocument(new XElement("r", new XElement("Info",
            new XAttribute("creator", creator), new XAttribute("originalMusic", "0"),
            new XAttribute("description", description), new XAttribute("url", url))))
            .Save(Path.Combine(song.Folder, name + "_Info.xml"));
        Catalogue.Add(song);
        return song;
    }
}
