using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // The server's side of the detailed map: the tiles it has drawn, kept on disk, painted on a
    // background thread and sent to the players who want them.
    internal static class DetailServer
    {
        /// <summary>
        /// Written with BinaryWriter.Write(string), so it is length-prefixed. Load rejects any file
        /// that does not start with it.
        /// </summary>
        private const string Magic = "BrasaVo.Cartographer.Tiles";
        /// <summary>
        /// The layout of the tiles file. Load refuses any file with a higher layout, and layouts
        /// below 2 load as no tiles.
        /// </summary>
        public const int Version = 2;

        // The most one message of tiles may hold, unless a single tile is bigger.
        public const int MessageBytes = 6144;

        // How much may wait in a connection's send queue before a client is held back.
        public const int QueueRoom = 2048;

        // The gap between messages to one client, and the longest one may wait however full its
        // connection is.
        private const float Pace = 0.1f;
        private const float LongestWait = 1f;

        // How long a frame may be spent choosing tiles to paint.
        private const float Budget = 0.002f;

        // How far around each player the drawn tiles are checked again, and how often.
        private const float WatchReach = 48f;
        private const float WatchEvery = 5f;

        // How many tiles may wait for the painter at once.
        private const int MostQueued = 8;

        /// <summary>
        /// Null when no world is loaded or its file could not be read. SaveNow and DeleteFile do
        /// nothing then, so an unreadable file is never written over.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Set by every change and cleared when a save starts. Changes made during a save set it
        /// again, and those get a save of their own.
        /// </summary>
        private static bool _dirty;

        /// <summary>
        /// Set while a save runs, possibly on its own thread. A SaveNow meanwhile returns with
        /// _dirty still set, so a later Tick tries again.
        /// </summary>
        private static bool _saving;
        private static double _saveAt;

        /// <summary>
        /// Setting _nextOrder to 0 makes the next Work reorder the fill list straight away.
        /// </summary>
        private static double _nextWatch;
        private static double _nextOrder;

        private static Thread _thread;
        /// <summary>
        /// Volatile because the painter thread reads it outside the lock.
        /// </summary>
        private static volatile bool _stop;
        /// <summary>
        /// Per player: the earliest time their next message may go, and when their last one went.
        /// </summary>
        private static readonly Dictionary<long, (double At, double Last)> Paced = new Dictionary<long, (double, double)>();
        private static readonly Dictionary<long, (uint Signature, byte[] Png)> Tiles = new Dictionary<long, (uint, byte[])>();

        /// <summary>
        /// Asked, Sent and Waiting each hold one entry per player who wants tiles, and Want creates
        /// or drops all three together. Sent holds every key sent or promised to that player, and
        /// Waiting holds the keys for their next message.
        /// </summary>
        private static readonly Dictionary<long, List<long>> Asked = new Dictionary<long, List<long>>();
        private static readonly Dictionary<long, HashSet<long>> Sent = new Dictionary<long, HashSet<long>>();
        private static readonly Dictionary<long, List<long>> Waiting = new Dictionary<long, List<long>>();
        /// <summary>
        /// Explored tiles still to look at, taken from the end. Filled keeps every key ever added,
        /// so a tile is queued only once.
        /// </summary>
        private static readonly List<long> ToFill = new List<long>();

        // Tiles around the players, waiting to be looked at again.
        private static readonly List<long> ToCheck = new List<long>();
        /// <summary>
        /// Exactly the keys now in ToCheck, so a watched tile is queued only once.
        /// </summary>
        private static readonly HashSet<long> Checking = new HashSet<long>();
        private static readonly HashSet<long> Filled = new HashSet<long>();
        /// <summary>
        /// Guards ToPaint, Finished and InHand, which the painter thread shares. It is also the
        /// monitor the painter waits on.
        /// </summary>
        private static readonly object Lock = new object();

        private static readonly Queue<TilePainter.Job> ToPaint = new Queue<TilePainter.Job>();
        /// <summary>
        /// Finished jobs waiting to be taken on the main thread.
        /// </summary>
        private static readonly Queue<TilePainter.Job> Finished = new Queue<TilePainter.Job>();

        // Every tile given to the painter whose answer hasn't come back yet.
        private static readonly HashSet<long> InHand = new HashSet<long>();

        public static int Count => Tiles.Count;

        public static bool Has(long key) => Tiles.ContainsKey(key);

        // How many tiles the painter has finished, and how many of them had been drawn before.
        public static int Painted { get; private set; }
        public static int Repainted { get; private set; }

        // The explored tiles not yet looked at.
        public static int StillToFill => ToFill.Count;

        // Whether the detailed map is allowed: when it isn't, nothing is asked, watched or saved.
        private static bool Allowed =>
            Plugin.DetailedMapAllowed == null || Plugin.DetailedMapAllowed.Value;

        // The world's tiles file, beside its pin file: a header, then each tile's key, signature
        // and PNG.
        public static string PathFor(World world) =>
            Path.ChangeExtension(PinFile.PathFor(world), ".tiles");

        public static void Load(World world)
        {
            Reset();
            _path = PathFor(world);
            try
            {
                if (File.Exists(_path))
                {
                    // Entries are an Int64 key, a UInt32 signature, an Int32 length and that many
                    // PNG bytes, in the same order SaveNow writes them.
                    using var reader = new BinaryReader(File.OpenRead(_path));
                    if (reader.ReadString() != Magic)
                    {
                        throw new InvalidDataException("not a Cartographer tiles file");
                    }
                    var version = reader.ReadInt32();
                    if (version > Version)
                    {
                        throw new InvalidDataException($"made by a newer Cartographer (layout {version})");
                    }
                    // Older layouts hold no tiles that are read back.
                    if (version >= 2)
                    {
                        var count = reader.ReadInt32();
                        for (var i = 0; i < count; i++)
                        {
                            var key = reader.ReadInt64();
                            var signature = reader.ReadUInt32();
                            var png = reader.ReadBytes(reader.ReadInt32());
                            Tiles[key] = (signature, png);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not read {_path}: {exception.Message}. Starting with no map detail; the file is left as it is and will not be written over.");
                Tiles.Clear();
                // With _path cleared, the unreadable file is neither saved over nor deleted.
                _path = null;
            }
            // A tiles file left from when the detailed map was allowed is deleted once it isn't.
            if (!Allowed)
            {
                DeleteFile();
                Tiles.Clear();
            }
            Plugin.Log.LogInfo($"Cartographer: {Tiles.Count} tiles of map detail" + (Allowed ? "" : " (the detailed map is turned off on this server)"));
            // The painter is started even while the map is not allowed, because turning the map on
            // later does not start it.
            StartThread();
            _nextOrder = 0;
        }

        /// <summary>
        /// Stops the painter, then saves on this thread so the file is complete before everything
        /// is forgotten.
        /// </summary>
        public static void Unload()
        {
            StopThread();
            // A background save still writing is waited for, so what changed since it began is
            // saved here too.
            SpinWait.SpinUntil(() => !_saving);
            SaveNow(true);
            Reset();
            _path = null;
        }

        private static void Reset()
        {
            Tiles.Clear();
            Asked.Clear();
            Sent.Clear();
            Waiting.Clear();
            Paced.Clear();
            ToFill.Clear();
            ToCheck.Clear();
            Checking.Clear();
            Filled.Clear();
            // Taken because the painter thread uses these queues too.
            lock (Lock)
            {
                ToPaint.Clear();
                Finished.Clear();
                InHand.Clear();
            }
            _dirty = false;
            Repainted = Painted = 0;
        }

        public static void AllowedChanged(bool allowed)
        {
            // With no world loaded and the map turned off, there is nothing to forget or delete.
            if (_path == null && !allowed)
            {
                return;
            }
            if (!allowed)
            {
                Asked.Clear();
                Sent.Clear();
                Waiting.Clear();
                Paced.Clear();
                ToFill.Clear();
                Filled.Clear();
                ToCheck.Clear();
                Checking.Clear();
                lock (Lock)
                {
                    ToPaint.Clear();
                    Finished.Clear();
                    InHand.Clear();
                }
                Tiles.Clear();
                _dirty = false;
                DeleteFile();
                Plugin.Log.LogInfo("Cartographer: the detailed map is turned off; its tiles are forgotten and their file deleted");
            }
            else
            {
                // Because Filled was cleared when the map was turned off, the reorder rebuilds the
                // fill list from the fog.
                _nextOrder = 0;
                Plugin.Log.LogInfo("Cartographer: the detailed map is turned on; every explored part will be drawn in the background");
            }
        }

        private static void DeleteFile()
        {
            if (_path == null)
            {
                return;
            }
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not delete {_path}: {exception.Message}");
            }
        }

        // Writes the tiles out, on a thread of its own unless `wait` is asked for.
        public static void SaveNow(bool wait = false)
        {
            if (!_dirty || _path == null || _saving)
            {
                return;
            }
            // A copy for the save thread, so Tiles can keep changing on this thread while the save
            // writes.
            var all = new List<KeyValuePair<long, (uint, byte[])>>(Tiles);
            var path = _path;
            _dirty = false;
            _saving = true;
            void Save()
            {
                try
                {
                    // Into a file of its own first, so a partly written file never replaces the
                    // last complete one.
                    var temporary = path + ".tmp";
                    using (var f = File.Create(temporary))
                    using (var w = new BinaryWriter(f))
                    {
                        w.Write(Magic);
                        w.Write(Version);
                        w.Write(all.Count);
                        foreach (var entry in all)
                        {
                            w.Write(entry.Key);
                            w.Write(entry.Value.Item1);
                            w.Write(entry.Value.Item2.Length);
                            w.Write(entry.Value.Item2);
                        }
                    }
                    // File.Move does not overwrite an existing file on .NET Framework, so the old
                    // file is deleted first.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(temporary, path);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"Could not save the Cartographer map detail to {path}: {exception.Message}");
                }
                finally
                {
                    _saving = false;
                }
            }
            if (wait)
            {
                Save();
            }
            else
            {
                new Thread(Save) { Name = "BrasaVo Cartographer tiles save" }.Start();
            }
        }

        // Whether a player is sent tiles at all.
        public static void Want(long player, bool want)
        {
            // A player who already wants tiles keeps their lists, so asking again does not reset
            // what they were sent.
            if (want && Allowed)
            {
                if (!Sent.ContainsKey(player))
                {
                    Sent[player] = new HashSet<long>();
                    Asked[player] = new List<long>();
                    Waiting[player] = new List<long>();
                }
            }
            else
            {
                Sent.Remove(player);
                Asked.Remove(player);
                Waiting.Remove(player);
                Paced.Remove(player);
            }
        }

        public static bool Wants(long player) => Sent.ContainsKey(player);

        // A player's ask for tiles, kept to be looked at before anything else.
        public static void Ask(long player, List<long> keys)
        {
            if (!Allowed)
            {
                return;
            }
            // Asking also signs the player up for tiles.
            Want(player, true);
            var tiles = Asked[player];
            foreach (var key in keys)
            {
                // Up to 4096 pending keys per player, with duplicates dropped; Contains scans the
                // list each time.
                if (tiles.Count < 4096 && !tiles.Contains(key))
                {
                    tiles.Add(key);
                }
            }
        }

        // Every detail tile some explored pixel of the fog falls inside, to be filled in.
        public static void Explored(int size, IEnumerable<int> pixels)
        {
            if (!Allowed || size <= 0)
            {
                return;
            }
            // The metres per fog pixel come from the minimap, or are 12 when there is no minimap.
            var pixel = Minimap.instance != null ? Minimap.instance.m_pixelSize : 12f;
            foreach (var i in pixels)
            {
                // Index i is column i % size and row i / size, with the fog centred on the origin.
                // For example, with size 4 and i 5 the pixel is column 1, row 1, so x = (1 - 2 +
                // 0.5) * pixel = -0.5 pixel, and z is the same.
                var (tx, tz) = Detail.TileOf(new Vector3((i % size - size / 2f + 0.5f) * pixel, 0f, (i / size - size / 2f + 0.5f) * pixel));
                var key = Detail.Key(tx, tz);
                if (Filled.Add(key))
                {
                    ToFill.Add(key);
                }
            }
        }

        public static void Work()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }
            // Finished jobs are taken even while the map is off, so InHand empties and those
            // results are dropped.
            TakeFinished();
            if (!Allowed)
            {
                return;
            }
            if (Clock.Now >= _nextOrder)
            {
                // The fill list is reordered every 120 seconds as the players move about.
                _nextOrder = Clock.Now + 120;
                OrderFill();
            }
            var stop = Clock.Now + Budget;
            while (Clock.Now < stop)
            {
                // Asked tiles first, then the ones around the players, then the rest explored.
                if (Queued() >= MostQueued)
                {
                    break;
                }
                if (NextAsked(out var key, out var asker))
                {
                    Look(key, asker);
                }
                else if (ToCheck.Count > 0)
                {
                    // Taken from the end, where removal is cheap.
                    key = ToCheck[ToCheck.Count - 1];
                    ToCheck.RemoveAt(ToCheck.Count - 1);
                    Checking.Remove(key);
                    Look(key, 0);
                }
                else if (ToFill.Count > 0)
                {
                    key = ToFill[ToFill.Count - 1];
                    ToFill.RemoveAt(ToFill.Count - 1);
                    Look(key, 0);
                }
                else
                {
                    break;
                }
            }
        }

        private static int Queued()
        {
            lock (Lock)
            {
                return ToPaint.Count;
            }
        }

        /// <summary>
        /// Takes the oldest ask of the first player, in the dictionary's order, who has any ask
        /// left.
        /// </summary>
        private static bool NextAsked(out long key, out long asker)
        {
            foreach (var pair in Asked)
            {
                if (pair.Value.Count > 0)
                {
                    key = pair.Value[0];
                    pair.Value.RemoveAt(0);
                    asker = pair.Key;
                    return true;
                }
            }
            key = asker = 0;
            return false;
        }

        // One tile: answered from what is kept when its signature hasn't changed, forgotten when
        // there is nothing worth drawing, and otherwise handed to the painter.
        private static void Look(long key, long asker)
        {
            // An asker of 0 means that no player asked, and Changed then sends only to players who
            // were sent the tile before.
            var x = Detail.KeyX(key);
            var z = Detail.KeyZ(key);
            lock (Lock)
            {
                // Already with the painter: the asker is recorded in Sent, so that Changed sends
                // them the tile when it comes back, and the tile is not painted twice.
                if (InHand.Contains(key))
                {
                    if (asker != 0)
                    {
                        WaitFor(key, asker);
                    }
                    return;
                }
            }
            // The snapshot is taken on this thread; a Sig of 0 means there is nothing worth
            // drawing.
            var job = TilePainter.Snapshot(x, z);
            var have = Tiles.TryGetValue(key, out var had);
            // Unchanged: nothing to draw and none kept, or kept with the same signature.
            if (job.Sig == 0 ? !have : have && had.Signature == job.Sig)
            {
                // The asker still gets the kept tile, or an empty one when nothing is kept.
                if (asker != 0)
                {
                    Send(asker, key);
                }
                return;
            }
            if (job.Sig == 0)
            {
                // Nothing worth drawing any more: the kept tile goes, and is sent as empty.
                Tiles.Remove(key);
                Changed(key, asker);
                return;
            }
            // The asker travels with the job so that TakeFinished can send the result back to
            // them.
            job.Asker = asker;
            lock (Lock)
            {
                InHand.Add(key);
                ToPaint.Enqueue(job);
                // Wakes the painter if it is waiting.
                Monitor.Pulse(Lock);
            }
        }

        // The asker is sent the tile once the painter has finished it.
        private static void WaitFor(long key, long asker)
        {
            if (Sent.TryGetValue(asker, out var sent))
            {
                sent.Add(key);
            }
        }

        // Keeps what the painter has finished.
        private static void TakeFinished()
        {
            while (true)
            {
                TilePainter.Job job;
                lock (Lock)
                {
                    if (Finished.Count == 0)
                    {
                        return;
                    }
                    job = Finished.Dequeue();
                    InHand.Remove(Detail.Key(job.Tx, job.Tz));
                }
                // The map was turned off while this job was being painted, so the result is
                // dropped.
                if (!Allowed)
                {
                    continue;
                }
                var key = Detail.Key(job.Tx, job.Tz);
                // Read before the write below, so that it tells whether a tile was kept already.
                var repainted = Tiles.ContainsKey(key);
                Painted++;
                if (repainted)
                {
                    Repainted++;
                }
                // A failed draw comes back with no PNG. The kept tile is then dropped and sent as
                // empty.
                if (job.Png == null)
                {
                    Tiles.Remove(key);
                }
                else
                {
                    Tiles[key] = (job.Sig, job.Png);
                }
                Changed(key, job.Asker);
            }
        }

        // A tile changed: saved within a minute, and sent to its asker and to everyone who has
        // been sent it before.
        private static void Changed(long key, long asker)
        {
            // Only the first change after a save sets the time, so a save follows within 60
            // seconds of it however many changes come after.
            if (!_dirty)
            {
                _saveAt = Clock.Now + 60;
            }
            _dirty = true;
            foreach (var pair in Sent)
            {
                // The asker is left out here and sent to below.
                if (pair.Key != asker && pair.Value.Contains(key))
                {
                    Send(pair.Key, key);
                }
            }
            if (asker != 0)
            {
                Send(asker, key);
            }
        }

        // Queues a tile to be sent to a player.
        private static void Send(long player, long key)
        {
            // Only players who want tiles have a Waiting list, so others are ignored.
            if (!Waiting.TryGetValue(player, out var keys))
            {
                return;
            }
            if (!keys.Contains(key))
            {
                keys.Add(key);
            }
            // Recorded as sent, so that later changes to this tile reach this player.
            Sent[player].Add(key);
        }

        private static void StartThread()
        {
            if (_thread != null)
            {
                return;
            }
            _stop = false;
            // A background thread, so it does not keep the process alive.
            _thread = new Thread(PaintLoop) { IsBackground = true, Name = "BrasaVo Cartographer painter", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        private static void StopThread()
        {
            if (_thread == null)
            {
                return;
            }
            _stop = true;
            lock (Lock)
            {
                Monitor.PulseAll(Lock);
            }
            // The painter checks _stop only while waiting and between tiles, so the join waits for
            // the tile being drawn: a painter let go would keep running beside the next world's.
            _thread.Join();
            _thread = null;
        }

        // The painter thread: draws each queued tile and hands it back.
        private static void PaintLoop()
        {
            while (!_stop)
            {
                TilePainter.Job job;
                lock (Lock)
                {
                    while (ToPaint.Count == 0 && !_stop)
                    {
                        // Wakes at least once a second even without a pulse, so that _stop is
                        // seen.
                        Monitor.Wait(Lock, 1000);
                    }
                    if (_stop)
                    {
                        return;
                    }
                    job = ToPaint.Dequeue();
                }
                try
                {
                    // Drawn outside the lock, so the main thread can queue and take jobs
                    // meanwhile.
                    TilePainter.Draw(job);
                }
                catch (Exception exception)
                {
                    Plugin.LogOnce($"Cartographer: a tile of the detailed map could not be drawn: {exception.Message}");
                    // Nothing drawn: the tile reads as no detail at all.
                    job.Png = null;
                }
                lock (Lock)
                {
                    Finished.Enqueue(job);
                }
            }
        }

        // Orders the tiles still to fill so that those nearest a player are taken first.
        private static void OrderFill()
        {
            // An empty Filled means the fill list was never built, or was cleared, so it is built
            // again from the server's fog.
            if (Filled.Count == 0)
            {
                Explored(Server.FogSize, Server.ExploredPixels());
            }
            if (ToFill.Count == 0)
            {
                return;
            }
            var places = new List<Vector3>();
            float Nearest(long key)
            {
                var c = Detail.Centre(Detail.KeyX(key), Detail.KeyZ(key));
                var best = float.MaxValue;
                foreach (var p in places)
                {
                    best = Mathf.Min(best, (c.x - p.x) * (c.x - p.x) + (c.z - p.z) * (c.z - p.z));
                }
                return best;
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                places.Add(peer.m_refPos);
            }
            if (Player.m_localPlayer != null)
            {
                places.Add(Player.m_localPlayer.transform.position);
            }
            // With no one about, tiles are ordered by distance from the world's origin.
            if (places.Count == 0)
            {
                places.Add(Vector3.zero);
            }
            var ordered = new List<(long Key, float Distance)>(ToFill.Count);
            foreach (var key in ToFill)
            {
                ordered.Add((key, Nearest(key)));
            }
            // Farthest first, since tiles are taken from the end.
            ordered.Sort((a, b) => b.Distance.CompareTo(a.Distance));
            ToFill.Clear();
            foreach (var pair in ordered)
            {
                ToFill.Add(pair.Key);
            }
        }

        public static void Tick()
        {
            var now = Clock.Now;
            if (Allowed && now >= _nextWatch)
            {
                _nextWatch = now + WatchEvery;
                Watch();
            }
            if (_dirty && now >= _saveAt)
            {
                SaveNow();
            }
        }

        // Sends each player a message of the tiles waiting for them, paced per connection.
        public static void Send()
        {
            if (Waiting.Count == 0 || ZNet.instance == null)
            {
                return;
            }
            var now = Clock.Now;
            var host = ZDOMan.GetSessionID();
            foreach (var player in new List<long>(Waiting.Keys))
            {
                ZNetPeer peer = null;
                if (player != host)
                {
                    peer = ZNet.instance.GetPeer(player);
                    if (peer == null)
                    {
                        // Gone: nothing more is kept for them.
                        Want(player, false);
                        Paced.Remove(player);
                        continue;
                    }
                }
                var keys = Waiting[player];
                if (keys.Count == 0)
                {
                    continue;
                }
                // The host's own player is never paced and has no peer.
                if (player != host)
                {
                    // A player with no entry reads as (0, 0) and is sent to straight away.
                    Paced.TryGetValue(player, out var last);
                    // Held back until Pace has passed since the last message, and also while the
                    // send queue holds more than QueueRoom bytes, but never for more than
                    // LongestWait. A Pace of 0.1 s allows at most ten messages a second.
                    if (now < last.At || (peer.m_socket != null && peer.m_socket.GetSendQueueSize() > QueueRoom && now - last.Last < LongestWait))
                    {
                        continue;
                    }
                    Paced[player] = (now + Pace, now);
                }
                var page = new List<long>();
                var size = 0;
                while (keys.Count > 0)
                {
                    var key = keys[0];
                    // 16 covers the key, signature and length written beside the PNG. A tile no
                    // longer kept costs only those 16.
                    var cost = Tiles.TryGetValue(key, out var got) ? got.Png.Length + 16 : 16;
                    // The first tile always goes in, so a tile bigger than MessageBytes goes
                    // alone. For example, three 2000-byte PNGs cost 3 x 2016 = 6048 and fit, but a
                    // fourth would make 8064.
                    if (page.Count > 0 && size + cost > MessageBytes)
                    {
                        break;
                    }
                    page.Add(key);
                    size += cost;
                    keys.RemoveAt(0);
                }
                Net.SendTiles(player, Message(page));
            }
        }

        // Queues the drawn or explored tiles around every player to be looked at again.
        private static void Watch()
        {
            var mids = new List<Vector3>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                mids.Add(peer.m_refPos);
            }
            if (Player.m_localPlayer != null)
            {
                mids.Add(Player.m_localPlayer.transform.position);
            }
            // Each player's tile has a square of 2 x span + 1 tiles on a side looked at around it.
            var span = Mathf.CeilToInt(WatchReach / Detail.TileSize);
            var around = new HashSet<long>();
            foreach (var mid in mids)
            {
                var (tx, tz) = Detail.TileOf(mid);
                for (var x = tx - span; x <= tx + span; x++)
                {
                    for (var z = tz - span; z <= tz + span; z++)
                    {
                        var key = Detail.Key(x, z);
                        // Only tiles that are drawn or explored are included, so unexplored ground
                        // near a player is never queued.
                        if (Tiles.ContainsKey(key) || Filled.Contains(key))
                        {
                            around.Add(key);
                        }
                    }
                }
            }
            foreach (var key in around)
            {
                if (Checking.Add(key))
                {
                    ToCheck.Add(key);
                }
            }
        }

        private static ZPackage Message(List<long> keys)
        {
            // The client reads a count, then for each tile its key, its signature as an int and
            // its PNG bytes. No detail is sent as signature 0 with an empty array, which Put takes
            // as an empty tile.
            var package = Net.NewPackage();
            package.Write(keys.Count);
            foreach (var key in keys)
            {
                package.Write(key);
                if (Tiles.TryGetValue(key, out var got))
                {
                    package.Write((int)got.Signature);
                    package.Write(got.Png);
                }
                else
                {
                    // No detail: sent as an empty tile.
                    package.Write(0);
                    package.Write(new byte[0]);
                }
            }
            return package;
        }
    }
}
