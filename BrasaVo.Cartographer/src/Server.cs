using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer {
  /// <summary>What the host keeps about every world: the marks that players drew, the parts of
  /// the map they have been shown, and where the Cartographer wisps stand.
  ///
  /// It is read when the world opens and kept inside the world's own save; a file beside the
  /// world is read when the world holds none yet.</summary>
  internal static class Server {
    public static bool Loaded { get; private set; }
    public static int Count => Pins.Count;
    public static IEnumerable<Pin> All => Pins.All;
    public static IEnumerable<ZDOID> RedWisps => Wisps;
    private static readonly PinSet Pins = new PinSet();
    private static readonly Explored Fog = new Explored();
    private static readonly List<ZDOID> Wisps = new List<ZDOID>();
    private static int _nextId = 1;

    /// <summary>The file this world's marks were read from, if any. A world whose marks cannot
    /// be read gets <see cref="_readFailed"/> set, so nothing is written over them.</summary>
    private static string _path;
    private static bool _dirty;
    private static bool _readFailed;
    private static float _saveAt;
    private static float _loadedAt;

    /// <summary>How far a mark may stand from the thing it marks.</summary>
    private const float MarkReach = 3f;

    /// <summary>Objects grouped by zone while a relink runs; null otherwise.</summary>
    private static Dictionary<Vector2s, List<ZDO>> _zoneObjects;

    /// <summary>Whether a copy of the marks has been kept aside before the first mark is taken off.</summary>
    private static bool _keptAside;
    private static int _takenOffCount;
    private static bool _hiddenChanged;
    public const int LabelLength = 40;
    public const int PinsPerMessage = 250;
    public const int PixelsPerMessage = 12000;
    private static readonly System.Text.StringBuilder _takenOff = new System.Text.StringBuilder();
    private static readonly Dictionary<ZDOID, bool> Destroyed = new Dictionary<ZDOID, bool>();

    /// <summary>When the marks whose things were destroyed are next looked at.</summary>
    public static float GoneLookAt = float.PositiveInfinity;

    /// <summary>
    /// Objects must exist and 20 seconds must have passed since Load.
    /// </summary>
    public static bool WorldReady =>
      Loaded && ZDOMan.instance != null && ObjectsById(ZDOMan.instance).Count > 0
      && Time.realtimeSinceStartup - _loadedAt > 20f;

    public static bool Relinked { get; private set; }

    /// <summary>The size of the map, in pixels across.</summary>
    public static int FogSize => Fog.Size;

    /// <summary>Every pixel that has been seen.</summary>
    public static IEnumerable<int> ExploredPixels() {
      for (var i = 0; i < Fog.Size * Fog.Size; i++) if (Fog.Has(i)) yield return i;
    }

    /// <summary>A player just told us the pixels they have seen.</summary>
    public static void Explore(int size, IEnumerable<int> pixels) {
      // Sizes outside 1 to 4096 are ignored. The first accepted size fixes the map for this world
      // until Unload resets it to 0.
      if (!Loaded || size <= 0 || size > 4096) return;
      if (Fog.Size != size) {
        if (Fog.Size != 0) {
          // Another player's map has a different size; keep the one this world started with.
          Plugin.Log.LogWarning($"A player's map is {size} pixels across, not {Fog.Size}; their exploring is not kept");
          return;
        }
        Fog.Reset(size);
      }
      // Only the pixels appended by this call, from index before onward, are passed on. Pixels
      // already set make Fog.Set return false and are not added again.
      var before = NewlyExplored.Count;
      foreach (var pixel in pixels) if (Fog.Set(pixel)) NewlyExplored.Add(pixel);
      if (NewlyExplored.Count > before) {
        DetailServer.Explored(size, NewlyExplored.GetRange(before, NewlyExplored.Count - before));
        Changed();
      }
    }

    /// <summary>All the marks and the explored pixels, split so that each message stays small
    /// enough to send.</summary>
    public static List<ZPackage> WriteAll() {
      // The first package is always made, even with no marks, so a joining player always gets at
      // least one message. The marks beyond the first 250 and all explored pixels follow in the
      // packages from Changes.
      var packages = new List<ZPackage>();
      var added = new List<Pin>(All);
      var first = Net.NewPackage();
      var head = added.Take(PinsPerMessage).ToList();
      first.Write(head.Count); foreach (var p in head) p.Write(first);
      first.Write(0); first.Write(new byte[0]);
      packages.Add(first);
      var pixels = new List<int>();
      for (var i = 0; i < Fog.Size * Fog.Size; i++) if (Fog.Has(i)) pixels.Add(i);
      packages.AddRange(Changes(added.Skip(PinsPerMessage).ToList(), new List<int>(), pixels));
      return packages;
    }

    /// <summary>Added marks, removed ids and explored pixels, as many packages as it takes.</summary>
    private static List<ZPackage> Changes(List<Pin> added, List<int> removed, List<int> pixels) {
      // Each package carries at most 250 added marks, 1000 removed ids and 12000 pixels, and every
      // package repeats Fog.Size. For example, 600 added marks and 30000 pixels make three
      // packages: 250, 250 and 100 marks, with 12000, 12000 and 6000 pixels. With nothing to send
      // the loop never runs and the list is empty.
      var packages = new List<ZPackage>();
      int a = 0, r = 0, x = 0;
      while (a < added.Count || r < removed.Count || x < pixels.Count) {
        var pkg = Net.NewPackage();
        var chunk = Mathf.Min(PinsPerMessage, added.Count - a);
        pkg.Write(chunk);
        for (var i = 0; i < chunk; i++) added[a++].Write(pkg);
        var gone = Mathf.Min(1000, removed.Count - r);
        pkg.Write(gone);
        for (var i = 0; i < gone; i++) pkg.Write(removed[r++]);
        pkg.Write(Fog.Size);
        var piece = Mathf.Min(PixelsPerMessage, pixels.Count - x);
        pkg.Write(piece); for (var i = 0; i < piece; i++) pkg.Write(pixels[x++]);
        packages.Add(pkg);
      }
      return packages;
    }

    /// <summary>Sends the marks added or removed since the last send, if there are any.</summary>
    public static void SendNew() {
      if (!Loaded || (Added.Count == 0 && Removed.Count == 0)) return;
      SendChanges();
    }

    /// <summary>Sends what is new, the hidden marks when they changed, and saves when due.</summary>
    public static void Tick() {
      if (!Loaded) return;
      SendChanges();
      if (_hiddenChanged) {
        _hiddenChanged = false;
        Net.BroadcastHidden(HiddenIds());
      }
      if (_dirty && Time.realtimeSinceStartup >= _saveAt) SaveNow();
      DetailServer.Tick();
    }

    /// <summary>
    /// Added, Removed and NewlyExplored are cleared together right after packing, so a change made
    /// during a broadcast waits for the next call instead of being lost or sent twice.
    /// </summary>
    private static void SendChanges() {
      if (Added.Count > 0 || Removed.Count > 0 || NewlyExplored.Count > 0) {
        var packages = Changes(Added.ToList(), Removed.ToList(), NewlyExplored.ToList());
        Added.Clear(); Removed.Clear(); NewlyExplored.Clear();
        foreach (var pkg in packages) Net.Broadcast(pkg);
      }
    }

    public static void Load() {
      var world = ZNet.GetWorldIfIsHost();
      if (Loaded || world == null) return;
      _path = PinFile.PathFor(world);
      try {
        var inWorld = WorldRecord.ReadLines();
        // Marks read from the world's save are marked dirty, so the file beside the world is
        // rewritten with them at the next save.
        if (inWorld != null) {
          PinFile.Read(inWorld, "the world's marks", Pins, out _nextId, Fog, Wisps);
          _dirty = true;
        } else {
          // Nothing kept in the world yet: read the file beside it.
          PinFile.Load(_path, Pins, out _nextId, Fog, Wisps);
          if (Pins.Count > 0) Plugin.Log.LogInfo($"Cartographer: this world's marks are not kept in it yet; they are read from the file beside it, and go into the world at its next save");
        }
      } catch (System.Exception ex) {
        // Never rewrite a file that could not be read: start with no marks and leave it alone.
        Plugin.Log.LogError($"Could not read {_path}: {ex.Message}. Starting with no marks; the file is left as it is and will not be written over.");
        // A null _path makes SaveNow do nothing. _readFailed also blocks SaveIntoWorld and Offer,
        // so the unreadable marks are never overwritten by an empty set.
        Pins.Clear(); _path = null; _readFailed = true;
      }
      DetailServer.Load(world);
      WorldRecord.ReadSightDefaults();
      WorldRecord.ReadMinedOutCopies();
      GiveNewSightDefaults();
      Loaded = true;
      _loadedAt = Time.realtimeSinceStartup;
      Plugin.Log.LogInfo($"Cartographer: {Pins.Count} marks for world '{world.m_name}'" + (_path != null ? " (" + _path + ")" : ""));
    }

    public static void Unload() {
      if (!Loaded) return;
      // Saving has to happen before the sets are cleared below; otherwise the last changes would
      // be lost.
      SaveNow();
      DetailServer.Unload();
      BaseCover.Unload();
      Loaded = false; Relinked = false; _readFailed = false; Missed.Clear();
      Ground.Clear();
      ServerWork.Instance.Reset();
      Pins.Clear(); Fog.Reset(0); Wisps.Clear();
      Added.Clear(); Removed.Clear(); NewlyExplored.Clear();
      _path = null;
    }

    public static void SaveNow() {
      if (!Loaded || !_dirty || _path == null) return;
      try {
        PinFile.Save(_path, Pins, _nextId, Fog, Wisps, System.DateTime.UtcNow.Ticks);
        _dirty = false;
      } catch (System.Exception ex) {
        Plugin.Log.LogError($"Could not save the Cartographer marks to {_path}: {ex.Message}");
      }
    }

    /// <summary>Writes the host's marks into the world's save, and into the file beside it.
    /// Does nothing while the marks are not loaded or could not be read.</summary>
    public static void SaveIntoWorld() {
      if (!Loaded || _readFailed) return;
      try {
        var text = PinFile.Text(Pins, _nextId, Fog, Wisps, System.DateTime.UtcNow.Ticks);
        WorldRecord.Write(text);
        if (_path != null) { PinFile.Write(_path, text); _dirty = false; }
      } catch (System.Exception ex) {
        Plugin.Log.LogError($"Cartographer: the marks could not be written into the world's save: {ex.Message}");
      }
    }

    /// <summary>Saves no later than thirty seconds after the first unsaved change.</summary>
    private static void Changed() {
      // The deadline is set only on the first unsaved change. Later changes do not push it back,
      // so a steady stream of edits still saves within thirty seconds.
      if (!_dirty) _saveAt = Time.realtimeSinceStartup + 30;
      _dirty = true;
    }

    /// <summary>A pin shared by a player. Returns the pin kept for it, new or already there.</summary>
    public static Pin Offer(string kind, string source, Vector3 pos, ZDOID link, string label = "", int count = 0, bool minedOut = false) {
      if (!Loaded || _readFailed || Kinds.Get(kind) == null) return null;
      // A linked mark is refused until Relink has run, because objects cannot be matched before
      // then.
      if (!link.IsNone() && !Relinked) return null;
      if (kind == "grave") {
        var grave = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
        if (grave == null || !Kinds.IsGrave(grave.GetPrefab())) return null;
        // The name and place come from the grave itself, not from the client.
        label = grave.GetString(ZDOVars.s_ownerName);
        pos = grave.GetVec3(ZDOVars.s_spawnPoint, grave.GetPosition());
      }
      var prefab = StringExtensionMethods.GetStableHashCode(source ?? "");
      var tracked = Kinds.Tracked(prefab);
      if (tracked && !minedOut) {
        if (!Relinked) return null;
        if (Kinds.Planted.Contains(prefab)) {
          // A one-off planted thing counts only off cultivated ground. Other planted kinds count
          // only where enough wild ones grow together.
          if (Kinds.IsOneOff(prefab) ? Ground.Cultivated(pos) : !WildCluster(prefab, pos)) {
            return null;
          }
        }
        if (Kinds.IsOneOff(prefab) || Kinds.IsBuried(prefab)) {
          var found = link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
          // The object a client names is checked for family, distance, farm and burial. If any
          // check fails, the nearest fitting object within MarkReach is used instead.
          if (found == null || !Kinds.SameFamily(found.GetPrefab(), prefab) || Flat(found.GetPosition(), pos) > MarkReach || OnFarm(found)) {
            found = Nearest(prefab, pos, MarkReach, null);
          }
          if (found == null || !Burial.Exposed(found)) return null;
          if (Kinds.IsOneOff(prefab)) { link = found.m_uid; pos = found.GetPosition(); }
        }
      }
      var existing = Pins.Same(kind, pos, link, Kinds.IsMined(prefab));
      // A pin with no thing behind it gets the thing that is now found for it.
      if (existing != null && tracked && existing.Link.IsNone() && !link.IsNone()
          && Kinds.SameFamily(StringExtensionMethods.GetStableHashCode(existing.Source ?? ""), prefab)) {
        // The pin leaves the set before its Link or Pos changes and is added back afterwards, so
        // the set is keyed by the new values. Move, HandOver and the relink passes use the same
        // order.
        Pins.Remove(existing.Id);
        existing.Link = link;
        existing.Pos = pos;
        Pins.Add(existing);
        // The pin may already be waiting in Added; the check keeps it from being sent twice.
        if (!Added.Contains(existing)) Added.Add(existing);
        Changed();
        return existing;
      }
      if (existing != null) {
        if (existing.Kind == kind) {
          // Portals and graves can be renamed after they were marked.
          if ((kind == "portal" || kind == "grave") && (label ?? "") != (existing.Label ?? "")) {
            existing.Label = label ?? ""; Added.Add(existing); Changed();
          }
          // A patch keeps the largest count a player reported for it.
          if (Kinds.PatchOf(kind, source) != null && count > Kinds.Held(existing)) {
            existing.Count = Mathf.Min(count, Kinds.MostCounted); if (!Added.Contains(existing)) Added.Add(existing); Changed();
          }
        }
        return existing;
      }
      var pin = new Pin { Id = _nextId++, Kind = kind, Source = source ?? "", Pos = pos, Link = link, Label = label ?? "",
        Count = Mathf.Clamp(count, 0, Kinds.MostCounted), MinedOut = minedOut, Crossed = minedOut };
      Pins.Add(pin);
      Added.Add(pin);
      Changed();
      return pin;
    }

    /// <summary>The distance on the ground, height left out.</summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>Objects in the zones a circle covers; callers check the distance themselves.</summary>
    private static readonly List<ZDO> Near = new List<ZDO>();
    private static List<ZDO> ObjectsNear(Vector3 at, float reach) {
      // Near is one shared list, cleared on every call. A result must be used before ObjectsNear
      // is called again.
      Near.Clear();
      var lo = ZoneSystem.GetZone(new Vector3(at.x - reach, 0, at.z - reach));
      var hi = ZoneSystem.GetZone(new Vector3(at.x + reach, 0, at.z + reach));
      // Every zone touched by the square around the circle is read. Objects in the corners lie
      // outside reach, so callers filter by distance.
      for (var x = lo.x; x <= hi.x; x++) for (var z = lo.y; z <= hi.y; z++) {
          var zone = new Vector2s(x, z);
          if (_zoneObjects == null) Ground.ObjectsIn(zone, Near);
          else {
            List<ZDO> here;
            if (!_zoneObjects.TryGetValue(zone, out here)) {
              here = new List<ZDO>();
              Ground.ObjectsIn(zone, here);
              _zoneObjects[zone] = here;
            }
            Near.AddRange(here);
          }
        }
      return Near;
    }

    /// <summary>Something planted on worked farmland: a crop, not a wild one.</summary>
    private static bool OnFarm(ZDO z) =>
      Kinds.Planted.Contains(z.GetPrefab()) && Ground.Cultivated(z.GetPosition());

    /// <summary>The nearest object of the family within reach that is still valid, not taken,
    /// not on a farm, not skipped and not buried.</summary>
    private static ZDO Nearest(int prefab, Vector3 at, float reach,
                               HashSet<ZDOID> taken, System.Func<ZDO, bool> skip = null) {
      ZDO best = null;
      // Starting at reach means nothing farther than reach is ever chosen. When two objects are
      // equally near, the one found first is kept.
      var bestDist = reach;
      foreach (var z in ObjectsNear(at, reach)) {
        if (z == null || !Kinds.SameFamily(z.GetPrefab(), prefab)) continue;
        var d = Flat(z.GetPosition(), at); if (d > bestDist) continue;
        if (!z.IsValid() || (taken != null && taken.Contains(z.m_uid)) || OnFarm(z)
            || skip != null && skip(z) || !Burial.Exposed(z)) continue;
        best = z; bestDist = d;
      }
      return best;
    }

    private static bool Family(Pin p) { var id = StringExtensionMethods.GetStableHashCode(p.Source ?? ""); return Kinds.IsOneOff(id) || Kinds.IsBuried(id); }

    /// <summary>Whether another pin of the same kind already stands at the object.</summary>
    private static bool UnderAnother(ZDO z, Pin pin) =>
      Pins.Near(z.GetPosition(), MarkReach).Any(q => q != pin && q.Kind == pin.Kind);

    /// <summary>Whether enough wild, uncultivated objects of the kind grow around a place.</summary>
    private static bool WildCluster(int prefab, Vector3 at) {
      // At least one object is needed; a kind with a find count needs that many within 10 units.
      var need = Kinds.ObjectFinds.TryGetValue(prefab, out var find) ? Mathf.Max(1, find.Count) : 1;
      var count = 0;
      foreach (var z in ObjectsNear(at, 10f)) {
        if (z != null && z.GetPrefab() == prefab && z.IsValid() && Flat(z.GetPosition(), at) <= 10f && !Ground.Cultivated(z.GetPosition())) {
          count++;
        }
      }
      return count >= need;
    }

    private static void TakeOff(Pin pin, string why) {
      // Once, before the first mark is taken off: keep the marks as they were.
      if (!_keptAside && _path != null) {
        _keptAside = true;
        try { PinFile.Write(_path + ".before-tidy.bak", PinFile.Text(Pins, _nextId, Fog, Wisps, System.DateTime.UtcNow.Ticks)); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Cartographer: could not keep the marks aside before tidying them: {ex.Message}"); }
      }
      _takenOff.AppendLine($"  {pin.Kind} ({pin.Source}) at ({pin.Pos.x:0}, {pin.Pos.z:0})" + (string.IsNullOrEmpty(pin.Label) ? "" : $" named '{pin.Label}'") + ": " + why);
      _takenOffCount++;
      Remove(pin.Id);
    }

    public static void Move(Pin pin, Vector3 to) {
      if (!Pins.Remove(pin.Id)) return;
      pin.Pos = to;
      Pins.Add(pin);
      if (!Added.Contains(pin)) Added.Add(pin);
      Changed();
    }

    public static void SetCrossed(int id, bool crossed) {
      if (!Loaded || !Pins.ById.TryGetValue(id, out var pin) || pin.Crossed == crossed) return;
      pin.Crossed = crossed;
      if (!Added.Contains(pin)) Added.Add(pin);
      Changed();
    }

    public static List<int> HiddenIds() => Pins.All.Where(p => p.Hidden).Select(p => p.Id).ToList();

    public static void SetHidden(int id, bool hidden) {
      if (!Loaded || !Pins.ById.TryGetValue(id, out var pin) || pin.Hidden == hidden) return;
      pin.Hidden = hidden;
      _hiddenChanged = true;
      Changed();
    }

    /// <summary>Names a mark. Portals and graves keep the name they carry themselves.</summary>
    public static void SetLabel(int id, string label) {
      if (!Loaded || !Pins.ById.TryGetValue(id, out var pin) || pin.Kind == "portal" || pin.Kind == "grave") return;
      // Tabs, line breaks and angle brackets become spaces. The name is then trimmed and cut to
      // LabelLength, 40 characters.
      label = (label ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('<', ' ').Replace('>', ' ').Trim();
      if (label.Length > LabelLength) label = label.Substring(0, LabelLength);
      if (label == (pin.Label ?? "")) return;
      pin.Label = label;
      if (!Added.Contains(pin)) Added.Add(pin);
      Changed();
    }

    /// <summary>Sight settings still at an earlier default get the new default for this world.</summary>
    internal static void GiveNewSightDefaults() {
      if (!ZNet.instance || !ZNet.instance.IsServer()) return;
      var given = WorldRecord.SightDefaultsGiven;
      foreach (var (version, olds) in Plugin.OldSightDefaults) {
        if (given >= version) continue;
        foreach (var (setting, old) in olds) {
          // A setting is changed only while it still holds the old default and the new default
          // differs from it. A value a player set themselves is left alone.
          if (setting != null && setting.Value == old && setting.DefaultText != old.ToString(CultureInfo.InvariantCulture) && setting.SetForWorld(setting.DefaultText)) {
            Plugin.Log.LogInfo($"Cartographer: Sight.{setting.Key} was {old}, an earlier default; this world now has the new default, {setting.Value}");
          }
        }
        // given advances through each version in turn, so a world already past a version skips it.
        given = version;
      }
      if (given != WorldRecord.SightDefaultsGiven) WorldRecord.KeepSightDefaultsGiven(given);
    }

    internal static void AddAsKept(Pin pin) {
      pin.Id = _nextId++;
      Pins.Add(pin);
      Changed();
    }

    public static void Remove(int id) {
      if (!Pins.Remove(id)) return;
      Removed.Add(id);
      // A mark added and then removed before a send is dropped from Added, so only its removal
      // goes out.
      Added.RemoveAll(p => p.Id == id);
      Changed();
    }

    public static void Relink() {
      // WorldReady requires objects to be present and 20 seconds since Load, so relinking does not
      // run against a half-loaded world.
      if (Relinked || !WorldReady || ZNetScene.instance == null) return;
      _keptAside = false; _takenOff.Length = 0; _takenOffCount = 0;
      _zoneObjects = new Dictionary<Vector2s, List<ZDO>>();
      try { BringBackMinedOut(); RelinkAll(); }
      finally { _zoneObjects = null; if (_takenOffCount > 0) {
          Plugin.Log.LogInfo($"Cartographer: took off {_takenOffCount} marks as the world loaded (kept aside first in {System.IO.Path.GetFileName(_path ?? "")}.before-tidy.bak):\n" + _takenOff.ToString().TrimEnd());
        } _takenOff.Length = 0; } }

    /// <summary>Once a world: ore mined out, that an older version took off, comes back crossed off
    /// from the marks file's side copies, where nothing of it is left and no mark of its kind is.</summary>
    private static void BringBackMinedOut() {
      if (WorldRecord.MinedOutCopiesRead >= WorldRecord.CopiesReadNow || _path == null) return;
      var back = 0;
      foreach (var copy in new[] { _path + ".bak", _path + ".before-tidy.bak" }) {
        var old = new PinSet();
        try {
          if (!System.IO.File.Exists(copy)) continue;
          PinFile.Read(System.IO.File.ReadAllLines(copy).ToList(), System.IO.Path.GetFileName(copy), old, out _, new Explored(), new List<ZDOID>());
        } catch (System.Exception ex) { Plugin.Log.LogWarning($"Cartographer: {copy} was not read for mined-out ore: {ex.Message}"); continue; }
        foreach (var p in old.All.OrderBy(p => p.Id)) {
          var prefab = StringExtensionMethods.GetStableHashCode(p.Source ?? "");
          if (!Kinds.IsMined(prefab) || Pins.ById.ContainsKey(p.Id) || Pins.Near(p.Pos, MarkReach).Any(q => q.Kind == p.Kind) || Nearest(prefab, p.Pos, MarkReach, null) != null) continue;
          if (Offer(p.Kind, p.Source, p.Pos, ZDOID.None, p.Label, p.Count, true)?.MinedOut == true) back++;
        }
      }
      WorldRecord.KeepMinedOutCopiesRead();
      if (back > 0) Plugin.Log.LogInfo($"Cartographer: {back} marks of ore mined out before brought back, crossed off, from the copies beside the marks file");
    }

    private static void RelinkAll() {
      // taken is shared by every pass below, so one object is never tied to two marks.
      var taken = new HashSet<ZDOID>();
      int kept = 0, goneByNow = 0, retyped = 0;
      // Marks whose place now has another kind get that kind.
      foreach (var p in Pins.All.Where(p => Kinds.LocationFinds.TryGetValue(p.Source ?? "", out var f) && f.Kind != p.Kind && !Kinds.IsBoat(p.Kind)).ToList()) {
        Pins.Remove(p.Id); p.Kind = Kinds.LocationFinds[p.Source].Kind; Pins.Add(p);
        retyped++;
      }
      if (retyped > 0) Plugin.Log.LogInfo($"Cartographer: {retyped} marks given their place's new kind");
      var prefabIds = new HashSet<int>(ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<SpawnArea>() != null).Select(p => p.name.GetStableHashCode()));

      // Linked marks that are not plots or buried things: the nearest untaken thing of their kind.
      foreach (var pin in Pins.All.Where(p => !p.Link.IsNone() && !Family(p)).OrderBy(p => p.Id).ToList()) {
        var spawner = Kinds.LocationFinds.TryGetValue(pin.Source ?? "", out var find) && find.Gone == "spawner";
        var prefab = StringExtensionMethods.GetStableHashCode(pin.Source ?? "");
        // The search reach depends on the kind: a spawner's radius plus 5, 10 for boats, 5 for
        // graves and 3 otherwise.
        var reach = spawner ? Standing.RadiusOf(pin.Source) + 5f : Kinds.IsBoat(pin.Kind) ? 10f : pin.Kind == "grave" ? 5f : 3f;
        ZDO best = null;
        var bestDist = reach;
        foreach (var z in ObjectsNear(pin.Pos, reach)) {
          if (z == null) continue;
          if (spawner ? !prefabIds.Contains(z.GetPrefab()) : z.GetPrefab() != prefab) continue;
          // A grave is measured from its spawn point, the same place Offer gives a grave mark.
          var d = Flat(pin.Kind == "grave" ? z.GetVec3(ZDOVars.s_spawnPoint, z.GetPosition()) : z.GetPosition(), pin.Pos);
          if (d > bestDist || !z.IsValid() || taken.Contains(z.m_uid)) continue;
          best = z; bestDist = d;
        }
        if (best == null) {
          TakeOff(pin, "its thing is not where it was");
          goneByNow++;
        } else {
          taken.Add(best.m_uid);
          Pins.Remove(pin.Id);
          pin.Link = best.m_uid;
          if (pin.Kind == "grave") pin.Label = best.GetString(ZDOVars.s_ownerName, "");
          Pins.Add(pin);
          Added.Add(pin);
          kept++;
        }
      }

      // Unlinked marks of crops on a farm.
      var offFarms = 0;
      foreach (var pin in Pins.All.Where(p => p.Link.IsNone()).OrderBy(p => p.Id).ToList()) {
        var prefab = StringExtensionMethods.GetStableHashCode(pin.Source ?? "");
        if (Kinds.Planted.Contains(prefab) && (Kinds.IsOneOff(prefab) ? Ground.Cultivated(pin.Pos) : !WildCluster(prefab, pin.Pos))) {
          TakeOff(pin, "a crop on a farm");
          offFarms++;
        }
      }

      // Plots and buried things: one object per pin, the closest pairs first.
      var all = Pins.All.Where(p => Family(p) && !p.MinedOut).OrderBy(p => p.Id).ToList();
      var candidates = new List<(Pin, ZDO, float)>();
      foreach (var p in all) {
        var prefab = StringExtensionMethods.GetStableHashCode(p.Source ?? "");
        foreach (var z in ObjectsNear(p.Pos, MarkReach).Where(z => z != null && Kinds.SameFamily(z.GetPrefab(), prefab) && Flat(z.GetPosition(), p.Pos) <= MarkReach
            && z.IsValid() && !OnFarm(z) && Burial.Exposed(z))) {
          candidates.Add((p, z, Flat(z.GetPosition(), p.Pos)));
        }
      }
      var matched = new Dictionary<int, ZDO>();  // pin id -> its object
      // Pairs are taken closest first. For example, if object X is 1 unit from mark B and 2 units
      // from mark A, B gets X and A must find another object or be taken off.
      foreach (var (pin, z, _) in candidates.OrderBy(t => t.Item3).ThenBy(t => t.Item1.Id)) {
        if (!matched.ContainsKey(pin.Id) && !taken.Contains(z.m_uid)) { matched[pin.Id] = z; taken.Add(z.m_uid); }
      }
      foreach (var pin in all.Where(p => !matched.ContainsKey(p.Id))) {
        var def = Kinds.Get(pin.Kind);
        var reach = Mathf.Max(MarkReach, def?.Fold ?? 0f);
        // Only kinds whose Fold exceeds MarkReach get this wider second search; the rest stay
        // unmatched.
        if (reach <= MarkReach) continue;
        var other = Nearest(StringExtensionMethods.GetStableHashCode(pin.Source ?? ""), pin.Pos, reach, taken,
          z => UnderAnother(z, pin));
        if (other != null) { matched[pin.Id] = other; taken.Add(other.m_uid); }
      }

      int tied = 0, goneBuried = 0;
      foreach (var pin in all) {
        bool wasFound = !pin.Link.IsNone();
        ZDO z;
        if (!matched.TryGetValue(pin.Id, out z)) {
          takeOffFamily(pin);
          if (wasFound) goneByNow++; else goneBuried++;
        } else if (Kinds.IsOneOff(StringExtensionMethods.GetStableHashCode(pin.Source ?? ""))) {
          Pins.Remove(pin.Id); pin.Link = z.m_uid; pin.Pos = z.GetPosition();
          Pins.Add(pin); Added.Add(pin);
          if (wasFound) kept++; else tied++;
        }
      }
      if (tied + goneBuried + offFarms > 0) Plugin.Log.LogInfo($"Cartographer: {tied} older marks tied to what they mark, {goneBuried} taken off (mined, picked or still buried), {offFarms} taken off farms");
      Relinked = true; Changed();
      Plugin.Log.LogInfo($"Cartographer: {kept} marks matched again to what they mark, {goneByNow} gone or doubled and taken off");

      void takeOffFamily(Pin pin) => TakeOff(pin, "mined, picked, on a farm or still buried");
    }

    /// <summary>A linked object is being destroyed: notes whether something takes its place,
    /// and looks at its mark soon.</summary>
    public static void Destroying(ZDOID uid, int prefab) {
      if (!Loaded || Pins.ByLink(uid) == null) return;
      var successor = Kinds.Successor.ContainsKey(prefab);
      Destroyed[uid] = successor;
      // When a successor kind is known, the look waits 3 seconds for it to appear; otherwise the
      // mark is looked at straight away.
      GoneLookAt = Mathf.Min(GoneLookAt, Time.realtimeSinceStartup + (successor ? 3f : 0f));
    }

    /// <summary>Takes off the marks whose things are gone, or hands them over to another thing
    /// of the same kind nearby.</summary>
    public static void DropGone() {
      if (!WorldReady || !Relinked) return;
      var now = Time.realtimeSinceStartup;
      GoneLookAt = float.PositiveInfinity;
      var found = All.Where(p => !p.Link.IsNone()).OrderBy(p => p.Id).ToList();
      var carrying = new HashSet<ZDOID>(found.Select(p => p.Link));
      var orphans = new List<Pin>();
      foreach (var pin in found) {
        var z = ZDOMan.instance.GetZDO(pin.Link);
        var prefab = StringExtensionMethods.GetStableHashCode(pin.Source ?? "");
        var plot = Kinds.IsOneOff(prefab) || Kinds.IsBuried(prefab);
        if (z != null) {
          Missed.Remove(pin.Id);
          // A plot buried or planted on since: not what the pin is for any more.
          if (plot && (!Burial.Exposed(z) || OnFarm(z))) Remove(pin.Id);
          continue;
        }
        // A non-plot mark whose object is gone is removed at once. Plot marks first try to move to
        // a replacement.
        if (!plot) Remove(pin.Id);
        else orphans.Add(pin);
      }
      var spare = new List<Pin>();
      foreach (var pin in orphans) {
        // First a replacement is sought within 1 unit, skipping objects that already carry a mark.
        var z = Nearest(StringExtensionMethods.GetStableHashCode(pin.Source ?? ""), pin.Pos, 1.0f, carrying);
        if (z != null) { HandOver(pin, z, carrying); continue; }
        spare.Add(pin);
      }
      foreach (var pin in spare) {
        var noted = Destroyed.TryGetValue(pin.Link, out var destroyed);
        var lost = noted && destroyed;
        var give_up = Missed.TryGetValue(pin.Id, out var first) && now - first >= 15f;
        // A mark whose object was noted as destroyed with a successor waits for it. It searches
        // wider only after 15 seconds of missing, or straight away if no destruction was noted.
        if (!lost || give_up) {
          var def = Kinds.Get(pin.Kind);
          var taken = Nearest(StringExtensionMethods.GetStableHashCode(pin.Source ?? ""), pin.Pos, Mathf.Max(MarkReach, def?.Fold ?? 0f),
                  carrying, other => UnderAnother(other, pin));
          if (taken != null) { HandOver(pin, taken, carrying); continue; }
        }
        // An object destroyed with no successor takes its mark with it once no replacement is
        // near.
        if (noted && !destroyed) {
          Missed.Remove(pin.Id);
          GoneForGood(pin); continue;
        }
        // The first miss is timed; a mark still missing 15 seconds later is removed.
        if (!Missed.ContainsKey(pin.Id)) Missed[pin.Id] = now;
        else if (give_up) { Missed.Remove(pin.Id); GoneForGood(pin); continue; }
        if (noted) GoneLookAt = Mathf.Min(GoneLookAt, now + 3);
      }
      // Destroyed objects that no pin links to any more are forgotten.
      if (Destroyed.Count > 0) foreach (var id in Destroyed.Keys.Where(id => Pins.ByLink(id) == null).ToList()) Destroyed.Remove(id);
    }

    /// <summary>A thing gone for good: mined-out ore keeps its mark, crossed off, unless another
    /// mark of its kind stands within MarkReach and marks the spot; anything else is taken off.</summary>
    private static void GoneForGood(Pin pin) {
      if (!Kinds.IsMined(StringExtensionMethods.GetStableHashCode(pin.Source ?? ""))
          || Pins.Near(pin.Pos, MarkReach).Any(q => q != pin && q.Kind == pin.Kind)) { Remove(pin.Id); return; }
      Pins.Remove(pin.Id); pin.Link = ZDOID.None; pin.MinedOut = pin.Crossed = true; Pins.Add(pin);
      if (!Added.Contains(pin)) Added.Add(pin);
      Changed();
    }

    private static void HandOver(Pin p, ZDO next, HashSet<ZDOID> carrying) {
      Pins.Remove(p.Id); carrying.Add(next.m_uid);
      p.Link = next.m_uid; p.Pos = next.GetPosition(); Pins.Add(p); Added.Add(p); Missed.Remove(p.Id); Changed();
    }

    public static void AdoptWisps(IEnumerable<ZDOID> found) {
      foreach (var id in found) {
        if (Wisps.Contains(id)) continue;
        Wisps.Add(id);
        Changed();
      }
    }

    public static int CountWisps() => Wisps.Count(id => ZDOMan.instance.GetZDO(id) != null);
    public static void AddWisp(ZDOID id) { Wisps.Add(id); Changed(); }
    public static void ForgetMissingWisps() { if (Wisps.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null) > 0) Changed(); }

    /// <summary>Changes not yet sent: the marks added, the marks removed and the pixels explored.</summary>
    private static readonly List<Pin> Added = new List<Pin>();
    private static readonly List<int> Removed = new List<int>();
    private static readonly List<int> NewlyExplored = new List<int>();
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    private static readonly Dictionary<int, float> Missed = new Dictionary<int, float>();
  }
}
