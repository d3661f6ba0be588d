// Plain stand-in for the game's server (not the real server): connections and message handling.
using LiteNetLib;
using LiteNetLib.Utils;

namespace GameServer;

public class Server
{
    const string Key = "musicStarConnection";
    const int ChunkSize = 10240;

    class Pending
    {
        public string Name, Description, Url;
        public int Mp3Chunks, TrackChunks;
        public SortedDictionary<int, byte[]> Mp3 = new(), Track = new();
    }

    class Conn
    {
        public int UserId;
        public Pending Publish;
    }

    readonly Store store;
    readonly Dictionary<NetPeer, Conn> conns = new();
    NetManager manager;
    Thread thread;
    volatile bool running;

    public Server(string folder) { store = new Store(folder); }

    public void Start(int port = 5555)
    {
        store.Load();
        Console.WriteLine($"catalogue: {store.Catalogue.Count} songs, {store.State.Users.Count} users");
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += request => request.AcceptIfKey(Key);
        listener.PeerConnectedEvent += peer => { conns[peer] = new Conn(); Console.WriteLine($"peer {peer.Id} connected"); };
        listener.PeerDisconnectedEvent += (peer, info) => { conns.Remove(peer); Console.WriteLine($"peer {peer.Id} disconnected ({info.Reason})"); };
        listener.NetworkReceiveEvent += OnReceive;
        manager = new NetManager(listener);
        if (!manager.Start(port)) throw new InvalidOperationException($"cannot listen on port {port}");
        running = true;
        thread = new Thread(() =>
        {
            while (running)
            {
                manager.PollEvents();
                Thread.Sleep(10);
            }
        }) { IsBackground = true, Name = "GameServer poll" };
        thread.Start();
    }

    public void Stop()
    {
        if (thread == null) return;
        running = false;
        if (Thread.CurrentThread != thread) thread.Join();
        thread = null;
        manager.Stop();
        conns.Clear();
    }

    void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        try
        {
            if (!conns.TryGetValue(peer, out var conn)) conns[peer] = conn = new Conn();
            Handle(peer, conn, reader.GetByte(), reader);
        }
        catch (Exception e)
        {
            Console.WriteLine($"error handling message from peer {peer.Id}: {e}");
        }
        finally
        {
            reader.Recycle();
        }
    }

    static NetDataWriter Message(byte type)
    {
        var w = new NetDataWriter();
        w.Put((short)0);
        w.Put((byte)0);
        w.Put(type);
        return w;
    }

    static void PutS8(NetDataWriter w, string s)
    {
        s ??= "";
        if (s.Length > 255) s = s.Substring(0, 255);
        w.Put((byte)s.Length);
        w.Put(s);
    }

    static void PutS16(NetDataWriter w, string s)
    {
        s ??= "";
        if (s.Length > short.MaxValue) s = s.Substring(0, short.MaxValue);
        w.Put((short)s.Length);
        w.Put(s);
    }

    static void Send(NetPeer peer, NetDataWriter w) => peer.Send(w, DeliveryMethod.ReliableOrdered);

    static int Chunks(long size) => (int)((size + ChunkSize - 1) / ChunkSize);

    void Handle(NetPeer peer, Conn conn, byte type, NetPacketReader r)
    {
        switch (type)
        {
            case 0: // requestUID
            {
                var user = store.AddUser(store.NextUserId());
                conn.UserId = user.Id;
                var w = Message(1);
                w.Put(user.Id);
                Send(peer, w);
                Console.WriteLine($"new user {user.Id}");
                break;
            }
            case 2: // connectingToServer
            {
                int id = r.GetInt();
                var user = store.GetUser(id) ?? store.AddUser(id);
                conn.UserId = id;
                var w = Message(3);
                bool registered = user.Name.Length > 0;
                w.Put(registered);
                if (registered) PutS8(w, user.Name);
                Send(peer, w);
                Console.WriteLine($"user {id} connected, {(registered ? $"name '{user.Name}'" : "not registered")}");
                break;
            }
            case 4: // registerRequest
            {
                string name = r.GetString(r.GetByte());
                var user = store.GetUser(conn.UserId);
                bool ok = user != null && !string.IsNullOrWhiteSpace(name)
                    && store.State.Users.Values.All(u => u.Id == user.Id || u.Name != name);
                if (ok)
                {
                    user.Name = name;
                    store.Save();
                }
                var w = Message(5);
                w.Put(ok);
                Send(peer, w);
                Console.WriteLine(ok ? $"user {user.Id} registered '{name}'" : $"user {conn.UserId} refused name '{name}'");
                break;
            }
            case 6: // requestShowMusic
                SendMusicList(peer, conn, r.GetByte());
                break;
            case 8: // requestShowMusicSizes
            {
                int id = r.GetInt();
                var song = store.Catalogue.FirstOrDefault(s => s.Id == id);
                if (song == null) { Console.WriteLine($"sizes: unknown music {id}"); break; }
                long mp3 = new FileInfo(song.Mp3Path).Length, track = new FileInfo(song.TrackPath).Length;
                var w = Message(9);
                w.Put(mp3);
                w.Put(track);
                w.Put(Chunks(mp3));
                w.Put(Chunks(track));
                Send(peer, w);
                Console.WriteLine($"sizes of music {id}: {mp3} + {track} bytes");
                break;
            }
            case 10: // requestMusicDownload
            {
                int id = r.GetInt();
                var song = store.Catalogue.FirstOrDefault(s => s.Id == id);
                if (song == null) { Console.WriteLine($"download: unknown music {id}"); break; }
                int n = SendFile(peer, 0, File.ReadAllBytes(song.Mp3Path)) + SendFile(peer, 1, File.ReadAllBytes(song.TrackPath));
                Console.WriteLine($"download of music {id}: {n} chunks sent");
                break;
            }
            case 12: // requestUserMusicRate
            {
                int id = r.GetInt();
                float rating = r.GetFloat();
                store.Stats(id).Ratings[conn.UserId] = rating;
                store.Save();
                Console.WriteLine($"user {conn.UserId} rated music {id}: {rating}");
                break;
            }
            case 13: // requestUserMusicHighscore
            {
                int id = r.GetInt(), score = r.GetInt();
                var stats = store.Stats(id);
                stats.Plays++;
                if (!stats.Scores.TryGetValue(conn.UserId, out int best) || score > best) stats.Scores[conn.UserId] = score;
                var user = store.GetUser(conn.UserId);
                if (user != null) user.LastPlayed[id] = DateTime.UtcNow;
                store.Save();
                Console.WriteLine($"user {conn.UserId} played music {id}: score {score}");
                break;
            }
            case 14: // requestHighscore
            {
                int id = r.GetInt();
                var ranked = store.Stats(id).Scores.OrderByDescending(p => p.Value).ThenBy(p => p.Key).ToList();
                var rows = ranked.Select((p, i) => (p.Key, p.Value, i)).Where(e => e.i < 10 || e.Key == conn.UserId).ToList();
                var w = Message(15);
                w.Put((byte)rows.Count);
                foreach (var (userId, score, rank) in rows)
                {
                    w.Put(userId);
                    PutS8(w, store.GetUser(userId)?.Name ?? "");
                    w.Put(score);
                    w.Put(rank);
                }
                Send(peer, w);
                Console.WriteLine($"highscores of music {id}: {rows.Count} rows");
                break;
            }
            case 16: // requestPublishMusicKey
            {
                string name = r.GetString(r.GetByte());
                bool ok = Store.ValidName(name) && store.NameFree(name);
                var w = Message(17);
                w.Put(ok);
                Send(peer, w);
                Console.WriteLine($"publish name '{name}': {(ok ? "free" : "refused")}");
                break;
            }
            case 18: // requestPublishMusic
            {
                conn.Publish = new Pending
                {
                    Name = r.GetString(r.GetByte()),
                    Description = r.GetString(r.GetShort()),
                    Url = r.GetString(r.GetByte()),
                    Mp3Chunks = r.GetInt(),
                    TrackChunks = r.GetInt()
                };
                Send(peer, Message(19));
                Console.WriteLine($"publish '{conn.Publish.Name}' announced: {conn.Publish.Mp3Chunks} + {conn.Publish.TrackChunks} chunks");
                break;
            }
            case 20: // requestPublishMusicData
            {
                byte fileType = r.GetByte();
                int chunkId = r.GetInt();
                byte[] data = r.GetRemainingBytes();
                var p = conn.Publish;
                if (p == null) { Console.WriteLine("publish data without announcement ignored"); break; }
                var (chunks, count) = fileType == 0 ? (p.Mp3, p.Mp3Chunks) : (p.Track, p.TrackChunks);
                if (chunkId < 0 || chunkId >= count) { Console.WriteLine($"publish chunk {fileType}/{chunkId} out of range"); break; }
                chunks[chunkId] = data;
                if (p.Mp3.Count == p.Mp3Chunks && p.Track.Count == p.TrackChunks) FinishPublish(peer, conn);
                break;
            }
            default:
                Console.WriteLine($"ignored message type {type}");
                break;
        }
    }

    void SendMusicList(NetPeer peer, Conn conn, byte sortType)
    {
        var user = store.GetUser(conn.UserId);
        DateTime LastPlayed(Song s) => user != null && user.LastPlayed.TryGetValue(s.Id, out var t) ? t : DateTime.MinValue;
        int Plays(Song s) => store.State.Songs.TryGetValue(s.Id, out var st) ? st.Plays : 0;
        IEnumerable<Song> list = store.Catalogue.OrderBy(s => s.Id);
        list = sortType switch
        {
            1 => list.OrderBy(s => s.Name, StringComparer.Ordinal),
            2 => list.OrderBy(Plays),
            3 => list.OrderBy(s => store.Score(s.Id)),
            4 => list.OrderByDescending(LastPlayed),
            _ => list
        };
        var songs = list.ToList();
        int start = 0;
        do
        {
            var part = songs.Skip(start).Take(255).ToList();
            var w = Message(7);
            w.Put((byte)part.Count);
            foreach (var s in part)
            {
                w.Put(s.Id);
                PutS8(w, s.Name);
                w.Put(store.State.Songs.TryGetValue(s.Id, out var st) ? st.Ratings.Count : 0);
                w.Put(store.Score(s.Id));
                w.Put(Plays(s));
                PutS8(w, s.Creator);
                PutS16(w, s.Description);
                PutS8(w, s.Url);
            }
            Send(peer, w);
            start += 255;
        } while (start < songs.Count);
        Console.WriteLine($"music list for user {conn.UserId}, sort {sortType}: {songs.Count} songs");
    }

    static int SendFile(NetPeer peer, byte fileType, byte[] bytes)
    {
        int n = Chunks(bytes.Length);
        for (int i = 0; i < n; i++)
        {
            var w = Message(11);
            w.Put(fileType);
            w.Put(i);
            w.Put(bytes, i * ChunkSize, Math.Min(ChunkSize, bytes.Length - i * ChunkSize));
            Send(peer, w);
        }
        return n;
    }

    void FinishPublish(NetPeer peer, Conn conn)
    {
        var p = conn.Publish;
        conn.Publish = null;
        bool ok = Store.ValidName(p.Name) && store.NameFree(p.Name);
        if (ok)
        {
            var song = store.Publish(p.Name, store.GetUser(conn.UserId)?.Name ?? "", p.Description, p.Url,
                p.Mp3.Values.SelectMany(b => b).ToArray(), p.Track.Values.SelectMany(b => b).ToArray());
            Console.WriteLine($"user {conn.UserId} published '{p.Name}' as music {song.Id}");
        }
        else Console.WriteLine($"publish '{p.Name}' refused at completion");
        var w = Message(21);
        w.Put(ok);
        Send(peer, w);
    }
}
