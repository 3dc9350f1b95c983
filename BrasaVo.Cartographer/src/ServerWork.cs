/*
 * Finds things worth a map mark on the server and offers them to Server as pins: portals, boats,
 * graves with items, homes, boss locations, and red wisps set by lore stones. After Server
 * relinks, StartupSlice walks every ZDO once, a few thousand per frame, through BeginPass, Visit
 * and EndPass; from then on Tick runs timed checks only around the players. A home is a
 * heat-giving built piece with at least HomePieces other player-built pieces near it, counted per
 * 4 m cell in a long-keyed dictionary. The Harmony patches save the pins with the world, report
 * destroyed objects to Server and BaseCover, and mark locations a vegvisir reveals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    internal sealed class ServerWork
    {
        public static readonly ServerWork Instance = new ServerWork();

        /// <summary>
        /// ZDO key holding the spot a red wisp was set at; KeepWisps writes it when a wisp is made.
        /// </summary>
        public static readonly int AnchorKey = "brasavo_anchor".GetStableHashCode();
        /// <summary>
        /// reads ZDOMan's private m_objectsByID dictionary, the only place the startup pass can get
        /// every object in the world.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// one scratch list shared by every sector search; each scan clears it before each
        /// FindSectorObjects call, so two scans must never run interleaved.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();
        private static readonly List<ZDO> RuinNear = new List<ZDO>();
        private static readonly int RedWispHash = RedWispPrefab.GetStableHashCode();

        /// <summary>
        /// heat pieces found by the world pass; EndPass checks them against the counts in
        /// _pieceCells.
        /// </summary>
        private readonly List<(ZDO fire, Vector3 pos)> _fires = new List<(ZDO, Vector3)>();
        /// <summary>
        /// player-built piece count per 4 m cell, keyed by Pack(cellX, cellZ), for the world pass.
        /// </summary>
        private readonly Dictionary<long, int> _pieceCells = new Dictionary<long, int>();
        /// <summary>
        /// ids of red wisps already in the world, handed to Server.AdoptWisps at the end of the
        /// pass.
        /// </summary>
        private readonly List<ZDOID> _wispsSeen = new List<ZDOID>();
        /// <summary>
        /// same per-cell counts as _pieceCells, but only for the near-player pass, so the two
        /// passes never mix their numbers.
        /// </summary>
        private readonly Dictionary<long, int> _nearCells = new Dictionary<long, int>();
        /// <summary>
        /// keeps an object seen by two nearby players' searches from being counted twice.
        /// </summary>
        private readonly HashSet<ZDOID> _nearSeen = new HashSet<ZDOID>();

        public const int HomePieces = 12;
        public const float HomeRadius = 8f;

        // the lore stones red wisps gather around
        public static readonly HashSet<string> LoreStones = new HashSet<string>
        {
            "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Swamps", "Runestone_Mountains",
            "Runestone_Plains", "Runestone_Mistlands", "Runestone_Ashlands", "Runestone_DeepNorth",
            "DrakeLorestone", "Runestone_Boars", "Runestone_Greydwarfs", "Runestone_Draugr"
        };
        public static readonly int StoneKey = "brasavo_stone".GetStableHashCode();
        /// <summary>
        /// each _next field holds the realtime second at which its check runs again; zero means the
        /// next Tick runs it.
        /// </summary>
        private float _nextPortals;
        private float _nextGone;
        private float _nextWisps;
        private float _nextBoats;
        private float _nextRuins;
        private float _nextHomes;
        private float _nextGraves;
        /// <summary>
        /// a copy of the object list taken when the pass starts, walked from _startupAt onward over
        /// several frames.
        /// </summary>
        private List<ZDO> _startup;
        private int _startupAt;
        /// <summary>
        /// at 2000 objects a frame, a world of 50,000 objects takes 25 frames.
        /// </summary>
        private const int StartupPerFrame = 2000;
        public const string RedWispPrefab = "BrasaVo_RedWisp";
        /// <summary>
        /// prefab hash to name for every prefab with a Ship; null until ZNetScene exists, then kept
        /// for the process.
        /// </summary>
        private static Dictionary<int, string> _boats;
        public const float BoatMoves = 8f;
        /// <summary>
        /// grows by one for each building looked at; taken modulo the count of places, it walks
        /// them in turn across checks.
        /// </summary>
        private int _ruinCursor;
        private const int RuinsPerCheck = 25;
        private const float Cell = 4f;

        public bool StartupDone { get; private set; }

        /// <summary>
        /// clears the pass and sets every timer to zero, so the startup pass runs again and the
        /// first Tick after it runs every check.
        /// </summary>
        public void Reset()
        {
            _startup = null;
            _startupAt = 0;
            StartupDone = false;
            _nextPortals = _nextGone = _nextWisps = _nextBoats = _nextRuins = _nextHomes = _nextGraves = 0f;
            _ruinCursor = 0;
        }

        // the whole world is looked over once, a slice per frame; after that only what is around the players is read
        public void StartupSlice()
        {
            if (StartupDone || !Server.WorldReady || !Server.Relinked || ZDOMan.instance == null)
            {
                return;
            }

            if (_startup == null)
            {
                // the values are copied into a list, so objects added or removed on later frames
                // do not change the walk; Dictionary enumeration is not allowed while the
                // dictionary changes.
                _startup = new List<ZDO>(ObjectsById(ZDOMan.instance).Values);
                _startupAt = 0;
                BeginPass();
            }

            var end = Mathf.Min(_startup.Count, _startupAt + StartupPerFrame);
            while (_startupAt < end)
            {
                var zdo = _startup[_startupAt];
                if (zdo != null && zdo.IsValid())
                {
                    Visit(zdo, zdo.GetPrefab());
                }

                _startupAt++;
            }

            // the pass is not done until the cursor reaches the end; EndPass must only run once
            // every object has been visited.
            if (_startupAt < _startup.Count)
            {
                return;
            }

            EndPass(Time.realtimeSinceStartup);
            Plugin.Log.LogInfo($"Cartographer: looked over the whole world once ({_startup.Count} objects); from now on only round players");
            _startup = null;
            StartupDone = true;
        }

        public void Tick(float now)
        {
            if (!Server.WorldReady)
            {
                return;
            }

            if (!Server.Relinked)
            {
                // a new world's ZDOMan is not up for many frames; retry until it is, instead of waiting out the
                // long cadence
                Server.Relink();
                return;
            }

            // each check runs on its own cadence: portals, boats and graves every 5 s, homes and
            // wisps every 10 s, fallen buildings every 15 s and gone marks every 20 s.
            if (now >= _nextPortals)
            {
                _nextPortals = now + 5f;
                if (Plugin.MarkPortals.Value)
                {
                    MarkPortals();
                }
            }

            if (now >= _nextBoats)
            {
                _nextBoats = now + 5f;
                if (Plugin.MarkBoats.Value)
                {
                    MarkBoats();
                }
            }

            if (now >= _nextGraves)
            {
                _nextGraves = now + 5f;
                // a null MarkGraves setting counts as on, here and in Visit.
                if (Plugin.MarkGraves == null || Plugin.MarkGraves.Value)
                {
                    MarkGraves();
                }
            }

            if (now >= _nextHomes)
            {
                _nextHomes = now + 10f;
                MarkHomesNearPlayers();
            }

            if (now >= _nextRuins)
            {
                _nextRuins = now + 15f;
                DropFallenBuildings();
            }

            if (now >= _nextGone || now >= Server.GoneLookAt)
            {
                // after a de-pin the next look comes quick, so a hit that was still flying when it was shut off is
                // the last
                _nextGone = now + 20f;
                Server.DropGone();
            }

            // wisps wait for the startup pass so the wisps already in the world reach
            // Server.AdoptWisps before KeepWisps counts Server.RedWisps and makes more.
            if (now >= _nextWisps && StartupDone)
            {
                _nextWisps = now + 10f;
                KeepWisps();
            }
        }

        private static void MarkPortals()
        {
            // GetPortalList is filled by the simulation range and cleared when a zone is left, so it is the
            // portals near the players, never the whole world
            foreach (var zdo in ZDOMan.instance.GetPortalList())
            {
                // an entry that is no longer the ZDO registered under its own id is skipped, so a
                // stale portal is not marked.
                if (zdo == null || !zdo.IsValid() || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo)
                {
                    continue;
                }

                var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
                // the portal's tag goes with the offer; if the prefab can't be found the name
                // falls back to portal_wood.
                Server.Offer("portal", prefab != null ? prefab.name : "portal_wood", zdo.GetPosition(), zdo.m_uid,
                    zdo.GetString(ZDOVars.s_tag, ""));
            }
        }

        public static Dictionary<int, string> Boats
        {
            get
            {
                if (_boats == null && ZNetScene.instance != null)
                {
                    // keys are the stable hash of the prefab name, the same number zdo.GetPrefab()
                    // returns, so a ZDO's prefab can be looked up directly.
                    _boats = ZNetScene.instance.m_prefabs
                        .Where(p => p != null && p.GetComponent<Ship>() != null)
                        .ToDictionary(p => p.name.GetStableHashCode(), p => p.name);
                }

                return _boats;
            }
        }

        private static void MarkBoats()
        {
            // the boats around anyone playing are marked
            var fleet = Boats;
            if (fleet == null)
            {
                return;
            }

            // players close together search overlapping sectors, so a boat can be offered once for
            // each of them in one check.
            foreach (var pos in PlayerPositions())
            {
                Near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), ZNet.instance.GetSyncedSimulationDistance(), Near,
                    null);
                foreach (var zdo in Near)
                {
                    if (zdo != null && zdo.IsValid() && fleet.TryGetValue(zdo.GetPrefab(), out var type))
                    {
                        OfferBoat(zdo, type);
                    }
                }
            }

            // a marked boat that has moved far enough from its mark has the mark moved along with it
            foreach (var pin in Server.All.Where(p => Kinds.IsBoat(p.Kind)).ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(pin.Link);
                // a boat whose ZDO is not loaded keeps its mark as it is; one 5 m from its mark
                // keeps it, one 9 m away has the mark moved to it.
                if (zdo != null && Vector3.Distance(zdo.GetPosition(), pin.Pos) > BoatMoves)
                {
                    Server.Move(pin, zdo.GetPosition());
                }
            }
        }

        private static void OfferBoat(ZDO zdo, string name)
        {
            Server.Offer(Kinds.BoatKind(name), name, zdo.GetPosition(), zdo.m_uid, "");
        }

        private static void MarkGraves()
        {
            // the graves around anyone playing are marked
            foreach (var pos in PlayerPositions())
            {
                Near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), ZNet.instance.GetSyncedSimulationDistance(), Near,
                    null);
                foreach (var zdo in Near)
                {
                    if (zdo != null && zdo.IsValid() && Kinds.IsGrave(zdo.GetPrefab()))
                    {
                        OfferGrave(zdo);
                    }
                }
            }

            // a grave that has been emptied loses its mark
            foreach (var pin in Server.All.Where(p => p.Kind == "grave").ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(pin.Link);
                if (zdo != null && !GraveHasItems(zdo))
                {
                    Server.Remove(pin.Id);
                }
            }
        }

        // the marking, shared by the world pass and the near-player pass
        private static void OfferGrave(ZDO zdo)
        {
            // an empty grave is never offered, so the near-player pass and the emptied-grave check
            // agree.
            if (!GraveHasItems(zdo))
            {
                return;
            }

            var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            // the mark goes at the stored spawn point when there is one, otherwise at the object's
            // own position.
            Server.Offer("grave", prefab != null ? prefab.name : "Player_tombstone",
                zdo.GetVec3(ZDOVars.s_spawnPoint, zdo.GetPosition()), zdo.m_uid, "");
        }

        // whether the grave still holds anything, from the inventory package
        // (a version int, then - version >= 108 - a ushort count, otherwise an int count)
        internal static bool GraveHasItems(ZDO zdo)
        {
            var data = zdo.GetByteArray(ZDOVars.s_items, null);
            // fewer than 4 bytes can't hold even the version int, so the grave counts as empty.
            if (data == null || data.Length < 4)
            {
                return false;
            }

            try
            {
                var pkg = new ZPackage(data);
                var version = pkg.ReadInt();
                // for example a version 106 package reads its count as an int, a version 110
                // package as a ushort; any count above zero means items.
                return (version >= 108 ? pkg.ReadUShort() : pkg.ReadInt()) > 0;
            }
            catch (Exception)
            {
                // a package that can't be read counts as holding items, so its mark is kept rather
                // than dropped.
                return true;
            }
        }

        // a marked building with nothing left standing at its place loses its mark; a few are looked at each
        // time, in turn
        private void DropFallenBuildings()
        {
            // ordering by Id keeps the list in the same order between checks, so the cursor keeps
            // moving through it in turn.
            var places = Server.All.Where(p => Standing.Applies(p.Kind, p.Source)).OrderBy(p => p.Id).ToList();
            if (places.Count == 0)
            {
                return;
            }

            // with 60 places and 25 per check every place is seen within three checks; with fewer
            // than 25 each is seen once.
            for (var n = 0; n < Mathf.Min(RuinsPerCheck, places.Count); n++)
            {
                var pin = places[_ruinCursor++ % places.Count];
                if (!Standing.Applies(pin.Kind, pin.Source) || Standing.StandsAt(pin.Source, pin.Pos))
                {
                    continue;
                }

                Plugin.Log.LogInfo($"Cartographer: {pin.Source} at {pin.Pos} has nothing left standing; its mark is taken away");
                Server.Remove(pin.Id);
            }
        }

        // which prefabs are built pieces and which of them give off heat, read from the prefabs themselves
        // without placing any
        private HashSet<int> _heat;
        private HashSet<int> _pieces;
        /// <summary>
        /// builds both sets once from the prefab list and returns true from then on; until
        /// ZNetScene exists it returns false and callers skip the piece counting.
        /// </summary>
        private bool Prepare()
        {
            if (_heat != null)
            {
                return true;
            }

            if (ZNetScene.instance == null)
            {
                return false;
            }

            _heat = new HashSet<int>();
            _pieces = new HashSet<int>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    continue;
                }

                // only pieces that have WearNTear are counted; a heat piece without it lands in
                // _heat but never becomes a fire, because the _pieces check comes first.
                if (prefab.GetComponent<WearNTear>() != null)
                {
                    _pieces.Add(prefab.name.GetStableHashCode());
                }

                // the true argument takes in inactive children too, so heat areas switched off on
                // the prefab still count.
                if (prefab.GetComponentsInChildren<EffectArea>(true).Any(a => (a.m_type & EffectArea.Type.Heat) != 0))
                {
                    _heat.Add(prefab.name.GetStableHashCode());
                }
            }

            Plugin.Log.LogInfo($"Cartographer: {_heat.Count} kinds of fire or heat a player can build");
            return true;
        }

        // one pass over the world: built pieces are counted per cell and fires gathered, and the homes are marked
        // at the end
        public void BeginPass()
        {
            _fires.Clear();
            _pieceCells.Clear();
            _wispsSeen.Clear();
        }

        // one object seen by the pass
        public void Visit(ZDO zdo, int prefabHash)
        {
            // the order of checks matters: wisps, then boats, then graves return early and are
            // never counted as pieces.
            if (prefabHash == RedWispHash)
            {
                _wispsSeen.Add(zdo.m_uid);
                return;
            }

            // boats and graves are marked as they are seen
            if (Plugin.MarkBoats.Value && Server.WorldReady && Boats != null && Boats.TryGetValue(prefabHash, out var boat))
            {
                OfferBoat(zdo, boat);
                return;
            }

            if (Kinds.IsGrave(prefabHash))
            {
                if ((Plugin.MarkGraves == null || Plugin.MarkGraves.Value) && Server.WorldReady)
                {
                    OfferGrave(zdo);
                }

                return;
            }

            // a piece with no creator, one not built by a player, is not counted toward a home.
            if (!Prepare() || !_pieces.Contains(prefabHash) || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
            {
                return;
            }

            var pos = zdo.GetPosition();
            // a piece at x 10, z -3 falls in cell (2, -1), since floor(-0.75) is -1.
            var cell = Pack(Mathf.FloorToInt(pos.x / Cell), Mathf.FloorToInt(pos.z / Cell));
            _pieceCells.TryGetValue(cell, out var n);
            _pieceCells[cell] = n + 1;
            // the fire has passed the piece check, so it is already counted in its own cell;
            // PiecesNear takes that one off again.
            if (_heat.Contains(prefabHash))
            {
                _fires.Add((zdo, pos));
            }
        }

        // once every object has been seen, a fire with enough built pieces around it marks a home
        public void EndPass(float realtimeNow)
        {
            if (Server.WorldReady)
            {
                // wisps are adopted even when home marking is off, before the early return below.
                Server.AdoptWisps(_wispsSeen);
            }

            if (!Plugin.MarkHomes.Value || !Server.WorldReady)
            {
                return;
            }

            foreach (var (fire, pos) in _fires)
            {
                // a fire whose ZDO has gone invalid since it was seen during the pass is skipped.
                if (!fire.IsValid() || PiecesNear(pos, _pieceCells) < HomePieces)
                {
                    continue;
                }

                var prefab = ZNetScene.instance.GetPrefab(fire.GetPrefab());
                Server.Offer("home", prefab != null ? prefab.name : "", pos, fire.m_uid, "");
            }

            // only cleared when homes are marked; otherwise BeginPass clears them at the start of
            // the next pass.
            _fires.Clear();
            _pieceCells.Clear();
        }

        // the same count over what is around the players, so a new home is marked without a whole-world pass
        private void MarkHomesNearPlayers()
        {
            if (!Plugin.MarkHomes.Value || !Prepare())
            {
                return;
            }

            _nearCells.Clear();
            _nearSeen.Clear();
            // fires are gathered first and checked only after every player's sectors are counted,
            // so pieces found through a later player still count.
            var candidates = new List<(ZDO fire, Vector3 pos)>();
            foreach (var pos in PlayerPositions())
            {
                Near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), ZNet.instance.GetSyncedSimulationDistance(), Near,
                    null);
                foreach (var zdo in Near)
                {
                    if (zdo == null || !zdo.IsValid() || !_nearSeen.Add(zdo.m_uid))
                    {
                        continue;
                    }

                    var prefab = zdo.GetPrefab();
                    if (!_pieces.Contains(prefab) || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                    {
                        continue;
                    }

                    var p = zdo.GetPosition();
                    var cell = Pack(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
                    _nearCells.TryGetValue(cell, out var n);
                    _nearCells[cell] = n + 1;
                    if (_heat.Contains(prefab))
                    {
                        candidates.Add((zdo, p));
                    }
                }
            }

            foreach (var (fire, pos) in candidates)
            {
                // only objects inside the searched sectors are counted, so a fire near the edge of
                // them can come out short of the world pass.
                if (PiecesNear(pos, _nearCells) >= HomePieces)
                {
                    var prefab = ZNetScene.instance.GetPrefab(fire.GetPrefab());
                    Server.Offer("home", prefab != null ? prefab.name : "", pos, fire.m_uid, "");
                }
            }
        }

        // the built pieces in the cells around one point, not counting the fire itself
        private int PiecesNear(Vector3 pos, Dictionary<long, int> cells)
        {
            // around is ceil(8 / 4) = 2, so a 5 by 5 block of cells centred on the fire's cell is
            // looked at.
            var around = Mathf.CeilToInt(HomeRadius / Cell);
            var cx = Mathf.FloorToInt(pos.x / Cell);
            var cz = Mathf.FloorToInt(pos.z / Cell);
            var n = 0;
            for (var dx = cx - around; dx <= cx + around; dx++)
            {
                for (var dz = cz - around; dz <= cz + around; dz++)
                {
                    var offX = (dx + 0.5f) * Cell - pos.x;
                    var offZ = (dz + 0.5f) * Cell - pos.z;
                    // cells whose centre lies more than 12 m from the point (144 is 12 squared)
                    // are left out; with the point at x 8, the cell at dx 4 has its centre 10 m
                    // off on x, and with 10 m on z too (200) it is dropped.
                    if (offX * offX + offZ * offZ > 144f)
                    {
                        continue;
                    }

                    if (cells.TryGetValue(Pack(dx, dz), out var count))
                    {
                        n += count;
                    }
                }
            }

            // one is taken off for the fire, which was counted in its own cell.
            return n - 1;
        }

        /// <summary>
        /// x goes into the high 32 bits and z, as uint, into the low 32, so a negative z can't
        /// reach x's bits; for x -1 and z 2 the key is 0xFFFFFFFF00000002.
        /// </summary>
        private static long Pack(int x, int z) => ((long)x << 32) ^ (uint)z;

        public const float WispRange = 150f;

        // keeps the set number of red wisps around each lore stone near players, counting the ones already
        // there by the stone they were set at
        private static void KeepWisps()
        {
            // per is the number of wisps each stone should have: zero while
            // CartographerItem.AlwaysOn is true, otherwise the setting held to 0 to 5.
            var per = CartographerItem.AlwaysOn ? 0 : Mathf.Clamp(Plugin.RedWisps.Value, 0, 5);
            // missing wisps are forgotten even when no new ones will be made.
            Server.ForgetMissingWisps();
            if (per == 0 || ZoneSystem.instance == null)
            {
                return;
            }

            // how many each stone has now
            var there = new Dictionary<Vector3, int>();
            foreach (var uid in Server.RedWisps)
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo != null)
                {
                    // wisps are counted under the stone position stored in StoneKey; one without
                    // it counts under Vector3.zero.
                    var at = zdo.GetVec3(StoneKey, Vector3.zero);
                    there.TryGetValue(at, out var n);
                    there[at] = n + 1;
                }
            }

            var made = 0;
            foreach (var pos in PlayerPositions())
            {
                foreach (var stone in StonesNear(pos))
                {
                    there.TryGetValue(stone.m_position, out var already);
                    // for example with per 3 and one wisp already there, m runs 1 and 2 and two
                    // wisps are made.
                    for (var m = already; m < per; m++)
                    {
                        // inside the 3-5 m band, each at its own bearing so they are not one on top of the next
                        var a = (m * 137.5f + UnityEngine.Random.Range(0f, 360f)) * Mathf.PI / 180f;
                        var r = UnityEngine.Random.Range(3f, 5f);
                        var at = stone.m_position + new Vector3(Mathf.Cos(a) * r, 1.8f, Mathf.Sin(a) * r);
                        var zdo = ZDOMan.instance.CreateNewZDO(at, RedWispHash);
                        // the wisp ZDO is made persistent and not distant, with the anchor and
                        // stone positions stored on it so later checks can count it by stone.
                        zdo.Persistent = true;
                        zdo.Type = ZDO.ObjectType.Default;
                        zdo.Distant = false;
                        zdo.SetPrefab(RedWispHash);
                        zdo.SetRotation(Quaternion.identity);
                        zdo.Set(AnchorKey, at);
                        zdo.Set(StoneKey, stone.m_position);
                        Server.AddWisp(zdo.m_uid);
                        made++;
                    }

                    // the stone is set as full for the rest of this call, so a stone in range of
                    // two players is not filled twice.
                    there[stone.m_position] = Mathf.Max(already, per);
                }
            }

            if (made > 0)
            {
                Plugin.Log.LogInfo($"Cartographer: {made} red wisp(s) set by lore runestones near players");
            }
        }

        /// <summary>
        /// the ref positions of ready peers, then the local player on a host that also plays;
        /// players may come up more than once if they are close together.
        /// </summary>
        private static IEnumerable<Vector3> PlayerPositions()
        {
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    yield return peer.GetRefPos();
                }
            }

            if (Player.m_localPlayer != null)
            {
                yield return Player.m_localPlayer.transform.position;
            }
        }

        public static IEnumerable<ZoneSystem.LocationInstance> StonesNear(Vector3 pos)
        {
            var zone = ZoneSystem.GetZone(pos);
            // enough zones around the player's zone to cover WispRange; the distance check below
            // then trims the square down to a circle.
            var around = Mathf.CeilToInt(WispRange / ZoneSystem.ZONE_SIZE);
            for (var x = zone.x - around; x <= zone.x + around; x++)
            {
                for (var z = zone.y - around; z <= zone.y + around; z++)
                {
                    // locations are looked up one per zone, and only lore stone prefabs within
                    // WispRange of the point are returned.
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s(x, z), out var loc) &&
                        loc.m_location != null && LoreStones.Contains(loc.m_location.m_prefabName) &&
                        Vector3.Distance(loc.m_position, pos) <= WispRange)
                    {
                        yield return loc;
                    }
                }
            }
        }
    }

    // the pins are saved along with the world
    [HarmonyPatch(typeof(ZNet), "Save")]
    internal static class SaveWithWorld
    {
        private static void Postfix() => Server.SaveNow();
    }

    // and the pins are written once more as the world goes down
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class SaveOnShutdown
    {
        private static void Prefix() => Server.Unload();
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    internal static class MarkedThingDestroyed
    {
        /// <summary>
        /// the prefix runs before the ZDO is removed, so GetZDO still finds it and its prefab can
        /// be read; clients do nothing.
        /// </summary>
        private static void Prefix(ZDOMan __instance, ZDOID uid)
        {
            if (!CorePlugin.IsServerSide)
            {
                return;
            }

            var zdo = __instance.GetZDO(uid);
            if (zdo != null)
            {
                Server.Destroying(uid, zdo.GetPrefab());
                BaseCover.Destroying(uid);
            }
        }
    }

    // a boss location found by a vegvisir is marked on the map
    [HarmonyPatch(typeof(Game), "RPC_DiscoverClosestLocation")]
    internal static class VegvisirMarks
    {
        private static void Postfix(string name, Vector3 point, int pinType, bool discoverAll)
        {
            if (!CorePlugin.IsServerSide || pinType != (int)Minimap.PinType.Boss || ZoneSystem.instance == null)
            {
                return;
            }

            // the kind comes from Kinds.LocationFinds when the name is listed, otherwise boss; the
            // ?? keeps a null name from being used as a dictionary key.
            var kind = Kinds.LocationFinds.TryGetValue(name ?? "", out var find) ? find.Kind : "boss";
            var locations = new List<ZoneSystem.LocationInstance>();
            // discoverAll marks every location of that name; otherwise only the one closest to the
            // point is marked.
            if (discoverAll)
            {
                ZoneSystem.instance.FindLocations(name, ref locations);
            }
            else if (ZoneSystem.instance.FindClosestLocation(name, point, out var spot))
            {
                locations.Add(spot);
            }

            foreach (var placed in locations)
            {
                // ZDOID.None is passed because a location is not linked to any object.
                Server.Offer(kind, name, placed.m_position, ZDOID.None, "");
            }
        }
    }
}
