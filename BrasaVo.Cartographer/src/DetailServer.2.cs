using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // ---------------------------------------------------------------------------
    // The server's side of detail -- Tiles are painted for explored ground on a thread of
    // this mod's, kept in a file beside the world's pins, and sent to the clients that want
    // them: the tiles a client asks for, and any tile a client already has whenever it
    // changes. Explored tiles and the tiles around the players are worked through in the
    // background, nearest to a player first.

    #region == DetailServer ==
    internal static class DetailServer
    {
        /// <summary>
        /// Written first by Write as a length-prefixed string; Load refuses any file that does not
        /// begin with it.
        /// </summary>
        const string Magic = "BrasaVo.Cartographer.Tiles";
        /// <summary>
        /// A file of a newer layout is refused; an older layout is read as no tiles, leaving the
        /// whole world to be painted again.
        /// </summary>
        public const int Version = 2;
        // How many bytes of tiles go into one message at most; a single tile larger than that
        // still goes, alone.
        public const int MessageBytes = 49152;
        // How long a frame may spend handing out work.
        const float Budget = 0.002f;
        // How far around each player, and how often, the tiles are looked at again.
        const float WatchReach = 48f;
        const float WatchEvery = 5f;
        // How many tiles may wait for the painting thread at once, so that asks that come in
        // are not stuck behind a backlog.
        const int MostQueued = 8;

        // What this machine has for each tile, and for each client that wants tiles: what it
        // has asked for, what it has been sent, and what is waiting to go to it.
        static readonly Dictionary<long, ValueTuple<uint, byte[]>> Tiles = new Dictionary<long, ValueTuple<uint, byte[]>>();
        /// <summary>
        /// Per client: Asked is what it wants painted or sent, Sent is every tile it has been given
        /// and so is resent on change, Waiting is what goes out in the next message.
        /// </summary>
        static readonly Dictionary<long, List<long>> Asked = new Dictionary<long, List<long>>();
        static readonly Dictionary<long, HashSet<long>> Sent = new Dictionary<long, HashSet<long>>();
        static readonly Dictionary<long, List<long>> Waiting = new Dictionary<long, List<long>>();

        // The explored tiles still to be looked at, and the tiles around the players to be
        // looked at again.
        static readonly List<long> ToFill = new List<long>();
        static readonly List<long> ToCheck = new List<long>();
        /// <summary>
        /// Checking and Filled make sure each key is in ToCheck or ToFill at most once.
        /// </summary>
        static readonly HashSet<long> Checking = new HashSet<long>();
        static readonly HashSet<long> Filled = new HashSet<long>();

        // Shared with the painting thread: jobs to paint on one hand, painted ones on the other.
        static readonly object Lock = new object();
        static readonly Queue<TilePainter.Job> ToPaint = new Queue<TilePainter.Job>();
        /// <summary>
        /// Jobs come back here from the painting thread; only TakeFinished, on the main thread,
        /// moves them into Tiles.
        /// </summary>
        static readonly Queue<TilePainter.Job> Finished = new Queue<TilePainter.Job>();
        // The tiles a job is out for, so that none is queued twice.
        static readonly HashSet<long> InHand = new HashSet<long>();

        // ========================================================================
        // The file. Loaded with the world, saved a while after a tile changes and on unload.
        // A save is written on its own thread from a copy of the tiles.
        static string _path;
        static bool _dirty;
        /// <summary>
        /// Set on the main thread and cleared by the save thread when it is done, so a second save
        /// never starts over one still writing.
        /// </summary>
        static bool _saving;
        static float _saveAt;

        public static int Count
        {
            get { return Tiles.Count; }
        }
        public static bool Has(long key)
        {
            return Tiles.ContainsKey(key);
        }
        // What has been painted this session, and how many of those replaced one already there.
        public static int Painted { get; private set; }
        public static int Repainted { get; private set; }
        // The explored tiles not looked at yet.
        public static int StillToFill
        {
            get { return ToFill.Count; }
        }

        // Whether this server lets detail leave at all.
        static bool Allowed
        {
            // An absent setting means allowed.
            get { return Plugin.DetailedMapAllowed == null || Plugin.DetailedMapAllowed.Value; }
        }

        public static string PathFor(World world)
        {
            return Path.ChangeExtension(PinFile.PathFor(world), ".tiles");
        }

        public static void Load(World world)
        {
            Reset();
            _path = PathFor(world);
            try
            {
                if (File.Exists(_path))
                {
                    using (BinaryReader r = new BinaryReader(File.OpenRead(_path)))
                    {
                        if (r.ReadString() != Magic)
                        {
                            throw new InvalidDataException("not a Cartographer tiles file");
                        }
                        int layout = r.ReadInt32();
                        // A newer file is never read, and the catch below leaves _path null so
                        // this session will not write over it either.
                        if (layout > Version)
                        {
                            throw new InvalidDataException("made by a newer Cartographer (layout " + layout + ")");
                        }
                        if (layout == Version)
                        {
                            int n = r.ReadInt32();
                            for (int i = 0; i < n; i++)
                            {
                                long key = r.ReadInt64();
                                uint signature = r.ReadUInt32();
                                // A key appearing twice in the file keeps the last one read.
                                byte[] png = r.ReadBytes(r.ReadInt32());
                                Tiles[key] = new ValueTuple<uint, byte[]>(signature, png);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read " + _path + ": " + e.Message +
                    ". Starting with no map detail; the file is left as it is and will not be written over.");
                Tiles.Clear();
                // A null path turns off both saving and deleting, so a file that could not be read
                // is kept as it is.
                _path = null;
            }
            if (!Allowed)
            {
                DeleteFile();
                Tiles.Clear();
            }
            Plugin.Log.LogInfo("Cartographer: " + Tiles.Count + " tiles of map detail" +
                (Allowed ? "" : " (the detailed map is turned off on this server)"));
            StartThread();
            _nextOrder = 0f;
        }

        public static void Unload()
        {
            StopThread();
            // The painting thread is stopped first so nothing painted after the save is lost
            // silently; a background save still writing is waited for, and the save is written on
            // this thread so it is on disk before Reset.
            SpinWait.SpinUntil(() => !_saving);
            SaveNow(true);
            Reset();
            _path = null;
        }

        static void Reset()
        {
            Tiles.Clear();
            Asked.Clear();
            Sent.Clear();
            Waiting.Clear();
            ToFill.Clear();
            ToCheck.Clear();
            Checking.Clear();
            Filled.Clear();
            lock (Lock)
            {
                ToPaint.Clear();
                Finished.Clear();
                InHand.Clear();
            }
            _dirty = false;
            Repainted = Painted = 0;
        }

        // Called when the setting changes. Off means everything is forgotten and the file
        // deleted; on means the explored parts are ordered for painting again.
        public static void AllowedChanged(bool allowed)
        {
            // With no world loaded, turning on simply takes effect at the next Load.
            if (_path == null && !allowed)
            {
                return;   // not loaded, and nothing of it to delete
            }
            if (!allowed)
            {
                Asked.Clear();
                Sent.Clear();    // so that a later switching on asks afresh
                Waiting.Clear();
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
                _nextOrder = 0f;   // order the explored parts for painting at once
                Plugin.Log.LogInfo("Cartographer: the detailed map is turned on; every explored part will be drawn in the background");
            }
        }

        static void DeleteFile()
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
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not delete " + _path + ": " + e.Message);
            }
        }

        /// <summary>
        /// wait writes on the caller's thread; otherwise a snapshot is written on a new thread
        /// while the game goes on.
        /// </summary>
        public static void SaveNow(bool wait = false)
        {
            if (!_dirty || _path == null || _saving)
            {
                return;    // still writing one - what is left dirty is saved on a later tick
            }
            // A copy of the entries, so the save thread never reads Tiles while the main thread
            // changes it. The byte arrays themselves are shared and are never changed in place.
            List<KeyValuePair<long, ValueTuple<uint, byte[]>>> all = new List<KeyValuePair<long, ValueTuple<uint, byte[]>>>(Tiles);
            string path = _path;
            // Cleared before writing: a tile that changes during the save marks the set dirty
            // again and is saved later.
            _dirty = false;
            _saving = true;
            if (wait)
            {
                Write(path, all);
                return;
            }
            Thread t = new Thread(delegate() { Write(path, all); });
            // A foreground thread keeps the process alive until the write ends.
            t.IsBackground = false;    // a save under way is finished even when the game stops
            t.Name = "BrasaVo Cartographer tiles save";
            t.Start();
        }

        static void Write(string path, List<KeyValuePair<long, ValueTuple<uint, byte[]>>> all)
        {
            try
            {
                // Written to a side file and moved into place after, so a failed write leaves the
                // previous file whole.
                string t = path + ".tmp";
                using (BinaryWriter w = new BinaryWriter(File.Create(t)))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(all.Count);
                    foreach (KeyValuePair<long, ValueTuple<uint, byte[]>> pair in all)
                    {
                        w.Write(pair.Key);
                        w.Write(pair.Value.Item1);
                        w.Write(pair.Value.Item2.Length);
                        w.Write(pair.Value.Item2);
                    }
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(t, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not save the Cartographer map detail to " + path + ": " + e.Message);
            }
            finally
            {
                _saving = false;
            }
        }

        // ========================================================================
        // Clients.

        // Whether a client wants tiles.
        public static void Want(long player, bool want)
        {
            // A client is never kept as wanting tiles while detail is off.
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
            }
        }
        public static bool Wants(long player)
        {
            return Sent.ContainsKey(player);
        }

        // Queues the tiles a client asks for, up to a limit.
        public static void Ask(long player, List<long> keys)
        {
            if (!Allowed)
            {
                return;
            }
            // Asking implies wanting, so the lists below exist even for a client that never sent
            // Want.
            Want(player, true);
            List<long> list = Asked[player];
            foreach (long key in keys)
            {
                // Each client's queue is capped at 4096 asks; extras are dropped, and the client
                // asks again after its own wait.
                if (list.Count < 4096 && !list.Contains(key))
                {
                    list.Add(key);
                }
            }
        }

        // Marks the tiles under explored fog pixels as to be looked at, each once.
        public static void Explored(int size, IEnumerable<int> pixels)
        {
            if (!Allowed || size <= 0)
            {
                return;
            }
            float pixel = Minimap.instance != null ? Minimap.instance.m_pixelSize : 12f;
            foreach (int i in pixels)
            {
                // Pixel index to world position: the fog texture is size pixels square and centred
                // on the world origin, with each pixel at its centre. With size 4 and pixel 12,
                // index 5 is column 1, row 1, at x = z = -6.
                Vector3 at = new Vector3((i % size - size / 2f + 0.5f) * pixel, 0f, (i / size - size / 2f + 0.5f) * pixel);
                ValueTuple<int, int> t = Detail.TileOf(at);
                int x = t.Item1;
                int z = t.Item2;
                long key = Detail.Key(x, z);
                if (Filled.Add(key))
                {
                    ToFill.Add(key);   // the same tile twice has nothing fresh to say
                }
            }
        }

        // ========================================================================
        // The tick

        // Takes back what the painter has finished and hands it new work: what clients asked
        // for first, then the tiles around players, then the explored tiles.
        public static void Work()
        {
            if (ZDOMan.instance == null)
            {
                return;   // not a session
            }
            TakeFinished();
            if (!Allowed)
            {
                return;
            }
            // Every two minutes the remaining explored tiles are ranked again by distance to where
            // the players now are.
            if (Time.realtimeSinceStartup >= _nextOrder)
            {
                _nextOrder = Time.realtimeSinceStartup + 120f;
                OrderFill();
            }
            float budget = Time.realtimeSinceStartup + Budget;
            while (Time.realtimeSinceStartup < budget)
            {
                long key;
                long asker;
                // Checked before taking any work, so no ask is taken off its list while the
                // painting queue is full.
                if (Queued() >= MostQueued)
                {
                    break;        // enough for now, and the asks behind it should be answered sooner
                }
                if (NextAsked(out key, out asker))
                {
                    Look(key, asker);
                    continue;
                }
                if (ToCheck.Count > 0)
                {
                    // Both ToCheck and ToFill are taken from the end; OrderFill sorts ToFill so
                    // the nearest tile is last.
                    key = ToCheck[ToCheck.Count - 1];
                    ToCheck.RemoveAt(ToCheck.Count - 1);
                    Checking.Remove(key);
                    Look(key, 0);
                    continue;
                }
                if (ToFill.Count > 0)
                {
                    key = ToFill[ToFill.Count - 1];
                    ToFill.RemoveAt(ToFill.Count - 1);
                    Look(key, 0);
                    continue;
                }
                break;
            }
        }

        // How many jobs wait for the painting thread.
        static int Queued()
        {
            lock (Lock)
            {
                return ToPaint.Count;
            }
        }

        // The first waiting ask of the first client that has one.
        static bool NextAsked(out long key, out long asker)
        {
            // Asks are taken from the first client in dictionary order that has one, so a client
            // with a long list can hold back others until it is done.
            foreach (KeyValuePair<long, List<long>> pair in Asked)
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

        // A tile whose signature still matches what this machine has is only sent; one that
        // has become empty is forgotten, and any other is painted.
        static void Look(long key, long asker)
        {
            int x = Detail.KeyX(key);
            int z = Detail.KeyZ(key);
            bool notHere;
            lock (Lock)
            {
                notHere = InHand.Contains(key);
            }
            if (notHere)
            {
                // The asker is marked in Sent, so Changed sends it the tile once the job finishes.
                if (asker != 0)
                {
                    WaitFor(key, asker);
                }
                return;    // being painted - the asker is sent it when it is done
            }
            // The job's signature describes the ground now; comparing it with the stored one
            // decides whether painting is needed at all.
            TilePainter.Job job = TilePainter.Snapshot(x, z);
            ValueTuple<uint, byte[]> had;
            bool some = Tiles.TryGetValue(key, out had);
            // Nothing to do when the ground has no tile and none is stored, or when the stored
            // signature matches. The asker is still answered, which may mean an empty answer.
            if (job.Sig == 0 ? !some : some && had.Item1 == job.Sig)
            {
                if (asker != 0)
                {
                    Send(asker, key);
                }
                return;
            }
            if (job.Sig == 0)
            {
                Tiles.Remove(key);
                Changed(key, asker);
                return;
            }
            job.Asker = asker;
            lock (Lock)
            {
                InHand.Add(key);
                ToPaint.Enqueue(job);
                // Wakes the painting thread waiting in PaintLoop.
                Monitor.Pulse(Lock);
            }
        }

        static void WaitFor(long key, long asker)
        {
            HashSet<long> waiting;
            if (Sent.TryGetValue(asker, out waiting))
            {
                waiting.Add(key);
            }
        }

        // Stores everything the painter has finished and tells whoever is to hear of it.
        static void TakeFinished()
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
                    // InHand is cleared even when detail has been turned off, so the key can be
                    // queued again later.
                    InHand.Remove(Detail.Key(job.Tx, job.Tz));
                }
                if (!Allowed)
                {
                    continue;    // turned off since
                }
                long key = Detail.Key(job.Tx, job.Tz);
                bool had = Tiles.ContainsKey(key);
                Painted++;
                if (had)
                {
                    Repainted++;
                }
                // A job whose drawing threw comes back with no PNG, and the tile is dropped
                // instead of keeping one that may be out of date.
                if (job.Png == null)
                {
                    Tiles.Remove(key);
                }
                else
                {
                    Tiles[key] = new ValueTuple<uint, byte[]>(job.Sig, job.Png);
                }
                Changed(key, job.Asker);
            }
        }

        // A tile has changed: the file is saved a while later, and every client that has the
        // tile is sent it, as is the asker.
        static void Changed(long key, long asker)
        {
            // The save is timed from the first change after a save, so a steady flow of changes
            // cannot put it off for ever.
            if (!_dirty)
            {
                _saveAt = Time.realtimeSinceStartup + SaveAfter;
            }
            _dirty = true;
            foreach (KeyValuePair<long, HashSet<long>> pair in Sent)
            {
                // The asker is skipped here and sent it once below, even if it had not been sent
                // this tile before.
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

        // Queues a tile to go to a client, if that client wants tiles.
        static void Send(long player, long key)
        {
            List<long> list;
            if (!Waiting.TryGetValue(player, out list))
            {
                return;
            }
            if (!list.Contains(key))
            {
                list.Add(key);
            }
            // Recording the tile as sent makes this client receive every later change to it.
            Sent[player].Add(key);
        }

        // ========================================================================
        // The painting thread.

        static Thread _thread;
        static volatile bool _stop;

        static void StartThread()
        {
            if (_thread != null)
            {
                return;
            }
            _stop = false;
            _thread = new Thread(PaintLoop);
            _thread.IsBackground = true;
            _thread.Name = "BrasaVo Cartographer painter";
            // A background thread does not keep the process alive if StopThread is never reached.
            _thread.Priority = ThreadPriority.BelowNormal;   // painting should not compete with
                                                             // the game
            _thread.Start();
        }

        static void StopThread()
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
            // Waits for the tile being drawn: a thread let go would keep running once StartThread
            // clears _stop for the next world.
            _thread.Join();
            _thread = null;
        }

        static void PaintLoop()
        {
            while (!_stop)
            {
                TilePainter.Job job;
                lock (Lock)
                {
                    while (ToPaint.Count == 0 && !_stop)
                    {
                        // The timeout means a missed pulse costs at most a second.
                        Monitor.Wait(Lock, 1000);
                    }
                    if (_stop)
                    {
                        break;
                    }
                    job = ToPaint.Dequeue();
                }
                try
                {
                    TilePainter.Draw(job);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("Cartographer: a tile of the detailed map could not be drawn: " + e.Message);
                    job.Png = null;
                }
                lock (Lock)
                {
                    Finished.Enqueue(job);
                }
            }
        }

        // ========================================================================
        // What this machine works through without being asked: the explored tiles, nearest to
        // a player first, and the tiles around the players.

        const float SaveAfter = 60f;

        static float _nextOrder;
        static float _nextWatch;

        static void OrderFill()
        {
            // The explored pixels are read from the fog only once per world; later explorations
            // come in through Explored.
            if (Filled.Count == 0)
            {
                Explored(Server.FogSize, Server.ExploredPixels());
            }
            if (ToFill.Count == 0)
            {
                return;
            }
            // Where the players are: every peer, and this machine's own player too.
            List<Vector3> places = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                places.Add(peer.m_refPos);
            }
            if (Player.m_localPlayer != null)
            {
                places.Add(Player.m_localPlayer.transform.position);
            }
            if (places.Count == 0)
            {
                // With nobody around, distances are measured from the world origin.
                places.Add(Vector3.zero);
            }
            // The squared distance from a tile to the nearest player.
            float Nearest(long key)
            {
                Vector3 at = Detail.Centre(Detail.KeyX(key), Detail.KeyZ(key));
                float d = float.MaxValue;
                foreach (Vector3 p in places)
                {
                    d = Mathf.Min(d, (at.x - p.x) * (at.x - p.x) + (at.z - p.z) * (at.z - p.z));
                }
                return d;
            }
            List<ValueTuple<long, float>> ranked = new List<ValueTuple<long, float>>(ToFill.Count);
            foreach (long key in ToFill)
            {
                ranked.Add(new ValueTuple<long, float>(key, Nearest(key)));
            }
            // Descending, because ToFill is taken from the end.
            ranked.Sort(delegate(ValueTuple<long, float> a, ValueTuple<long, float> b) { return b.Item2.CompareTo(a.Item2); });
            ToFill.Clear();
            foreach (ValueTuple<long, float> pair in ranked)
            {
                ToFill.Add(pair.Item1);
            }
        }

        // Queues the tiles around every player that have something or have been explored, to
        // be looked at again.
        static void Watch()
        {
            List<Vector3> places = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                places.Add(peer.m_refPos);
            }
            if (Player.m_localPlayer != null)
            {
                places.Add(Player.m_localPlayer.transform.position);
            }
            int reach = Mathf.CeilToInt(WatchReach / Detail.Tile);
            HashSet<long> around = new HashSet<long>();
            foreach (Vector3 at in places)
            {
                ValueTuple<int, int> centre = Detail.TileOf(at);
                int cx = centre.Item1;
                int cz = centre.Item2;
                for (int tx = cx - reach; tx <= cx + reach; tx++)
                {
                    for (int tz = cz - reach; tz <= cz + reach; tz++)
                    {
                        long key = Detail.Key(tx, tz);
                        // Only tiles that have something or whose ground was explored are looked
                        // at, so unexplored ground is never painted just because a player is near.
                        if (Tiles.ContainsKey(key) || Filled.Contains(key))
                        {
                            around.Add(key);
                        }
                    }
                }
            }
            foreach (long key in around)
            {
                if (Checking.Add(key))
                {
                    ToCheck.Add(key);
                }
            }
        }

        // ========================================================================

        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (Allowed && now >= _nextWatch)
            {
                _nextWatch = now + WatchEvery;
                Watch();
            }
            foreach (long player in new List<long>(Waiting.Keys))
            {
                // Gone.
                if (player != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(player) == null)
                {
                    Want(player, false);
                    continue;
                }
                List<long> keys = Waiting[player];
                if (keys.Count == 0)
                {
                    continue;
                }
                // As many tiles as fit in one message; the rest wait for the next tick.
                List<long> chosen = new List<long>();
                int bytes = 0;
                while (keys.Count > 0)
                {
                    long key = keys[0];
                    int size;
                    ValueTuple<uint, byte[]> tile;
                    // 16 bytes is counted for each tile on top of its PNG, for its key and
                    // signature.
                    size = Tiles.TryGetValue(key, out tile) ? tile.Item2.Length + 16 : 16;
                    // The first tile always goes, even alone and larger than MessageBytes, so a
                    // big tile cannot block the queue for ever.
                    if (chosen.Count > 0 && bytes + size > MessageBytes)
                    {
                        break;
                    }
                    chosen.Add(key);
                    bytes += size;
                    keys.RemoveAt(0);
                }
                Net.SendTiles(player, Message(chosen));
            }
            if (_dirty && now >= _saveAt)
            {
                SaveNow();
            }
        }

        // Each tile's key, signature and PNG. A tile this machine has nothing for goes with a
        // zero signature and no bytes, so that it is forgotten rather than waited for.
        static ZPackage Message(List<long> keys)
        {
            ZPackage pkg = Net.NewPackage();
            pkg.Write(keys.Count);
            foreach (long key in keys)
            {
                pkg.Write(key);
                ValueTuple<uint, byte[]> tile;
                if (Tiles.TryGetValue(key, out tile))
                {
                    // Written as an int and read back by the client as the same 32 bits.
                    pkg.Write((int)tile.Item1);
                    pkg.Write(tile.Item2);
                }
                else
                {
                    // Signature zero with no bytes is what DetailTiles.Put treats as an empty
                    // tile.
                    pkg.Write(0);
                    pkg.Write(new byte[0]);
                }
            }
            return pkg;
        }
    }
    #endregion
}
