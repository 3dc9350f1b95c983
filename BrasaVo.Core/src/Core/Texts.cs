/*
 * Holds two pieces that hook features into the running game. Texts parses [Language] sections from
 * an embedded resource into per-language word tables. It adds them to the game's translation
 * table, English first, through a Harmony postfix on Localization.SetupLanguage and also directly
 * when a language is already set up. WorldPlayerSettings keeps Player-scoped settings per player
 * in one string stored on a world object the host owns: a joining client sends a hello with its
 * local values, the host merges them with what it kept and answers, and later local changes are
 * sent one at a time. Tick must run repeatedly so the RPCs are registered before the hello goes
 * out, and Load and Save bracket the host's copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// Adds a feature's own words to the game's translation table.
    ///
    /// The English words go in first and those of the language picked after,
    /// so a word the picked language lacks still reads in English. They are
    /// added again whenever the game sets up a language.
    /// </summary>
    public static class Texts
    {
        private const string Fallback = "English";

        // Per language: word -> translation.
        private static readonly Dictionary<string, Dictionary<string, string>> Words
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The game's non-public AddWord, found by reflection. When it is not found, Apply adds
        /// nothing.
        /// </summary>
        private static readonly MethodInfo AddWord = typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Created on the first Load only, so SetupLanguage is patched once however many features
        /// load.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>The game's translation table, or null before there is one.</summary>
        private static Localization Current => (Localization)AccessTools.Field(typeof(Localization), "m_instance").GetValue(null);

        /// <summary>
        /// Reads the feature assembly's [Language] table - an embedded resource
        /// ending with resourceSuffix, e.g. "Lang.de.txt" - and adds its words
        /// to the game's translations, now and whenever a language is set up.
        /// </summary>
        public static void Load(Assembly assembly, string resourceSuffix)
        {
            string found = null;
            // When several resource names end with the suffix, the last one listed is used.
            foreach (string name in assembly.GetManifestResourceNames())
                if (name.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase)) found = name;
            if (found == null) { CorePlugin.Log?.LogWarning($"Texts: {assembly.GetName().Name} has no {resourceSuffix}"); return; }
            // Read as UTF-8 and parsed into Words. Later resources add to the same language tables
            // and overwrite equal keys.
            using (Stream s = assembly.GetManifestResourceStream(found))
            using (var r = new StreamReader(s, Encoding.UTF8)) Parse(r.ReadToEnd(), found);

            if (_harmony == null)
            {
                _harmony = new Harmony("com.brasavo.core.texts");
                _harmony.Patch(
                    AccessTools.Method(typeof(Localization), "SetupLanguage"),
                    postfix: new HarmonyMethod(typeof(Texts), nameof(AfterSetupLanguage)));
            }
            // A feature may load after the language is already set up.
            Localization localization = Current;
            // The words go into the current table at once, on top of every later SetupLanguage.
            if (localization != null) Apply(localization, localization.GetSelectedLanguage());
        }

        /// <summary>Runs after the game has set up a language, and adds the words for it.</summary>
        private static void AfterSetupLanguage(Localization __instance, string __0) => Apply(__instance, __0);

        /// <summary>
        /// Blank lines and lines starting with # are skipped, "[Name]" picks the table for the
        /// lines below it, and "key = text" sets one word. Only the first = splits, so "a = b = c"
        /// gives key "a" and text "b = c".
        /// </summary>
        private static void Parse(string text, string source)
        {
            Dictionary<string, string> current = null;
            int line = 0;
            // Split on newline only; Trim then removes the carriage return a Windows line end
            // leaves behind.
            foreach (string raw in text.Split('\n'))
            {
                line++;
                string l = raw.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                if (l[0] == '[' && l[l.Length - 1] == ']')
                {
                    string name = l.Substring(1, l.Length - 2).Trim();
                    // Language names ignore case, but keys within a language are case-sensitive.
                    if (!Words.TryGetValue(name, out current)) Words[name] = current = new Dictionary<string, string>(StringComparer.Ordinal);
                    continue;
                }
                int equals = l.IndexOf('=');
                // A line before any [Language] header, or with nothing before its "=", is logged
                // with its line number and skipped.
                if (current == null || equals <= 0)
                {
                    CorePlugin.Log?.LogWarning($"Texts: {source} line {line} is not 'key = text' under a [Language]");
                    continue;
                }
                current[l.Substring(0, equals).Trim()] = l.Substring(equals + 1).Trim();
            }
        }

        private static void Apply(Localization localization, string language)
        {
            // Nothing is added while there is no table or AddWord was not found.
            if (localization == null || AddWord == null) return;
            Put(localization, Fallback);
            // After the fallback: this is what the picked language says.
            if (!string.Equals(language, Fallback, StringComparison.OrdinalIgnoreCase)) Put(localization, language);
        }

        private static void Put(Localization localization, string language)
        {
            // A language with no loaded table adds nothing, so players using it see only the
            // English words.
            if (!Words.TryGetValue(language, out Dictionary<string, string> table)) return;
            foreach (KeyValuePair<string, string> word in table)
                AddWord.Invoke(localization, new object[] { word.Key, word.Value });
        }

        /// <summary>The text for this key in the language being played.</summary>
        public static string Get(string key, params string[] words) => Localization.instance.Localize("$" + key, words);

        /// <summary>Words known for a language, for the console.</summary>
        public static IEnumerable<string> Keys(string language)
            => !Words.TryGetValue(language, out Dictionary<string, string> table) ? Array.Empty<string>() : table.Keys;
    }

    /// <summary>
    /// Settings a player owns for themselves, kept with the world.
    ///
    /// The host keeps one record in the world's save: per player, their
    /// values, and per player and computer, what that computer last had. A
    /// player who joins sends theirs; the host answers with the kept ones.
    /// </summary>
    internal static class WorldPlayerSettings
    {
        /// <summary>
        /// Three routed RPCs: a hello from a joining player, the kept values back from the host,
        /// and a single change from a player.
        /// </summary>
        private const string RpcHello = "BrasaVo_PlayerSettingsHello";
        private const string RpcValues = "BrasaVo_PlayerSettingsValues";
        private const string RpcSet = "BrasaVo_PlayerSettingsSet";

        private static bool _registered;
        /// <summary>
        /// Set by Load only when this computer is the server and has a ZDO manager. Every host-side
        /// handler returns while it is false.
        /// </summary>
        private static bool _hosting;
        /// <summary>
        /// Makes Tick send the hello once per join. Rejoin, Reset and Unload clear it.
        /// </summary>
        private static bool _helloSent;
        /// <summary>
        /// True while values are being applied, so LocalChanged does not send them back to the
        /// host.
        /// </summary>
        private static bool _applying;

        /// <summary>How many times the host has answered with kept values.</summary>
        internal static int Answered;

        /// <summary>
        /// Stable hashes of the record's prefab and of the key its text is stored under.
        /// </summary>
        private static readonly int Prefab = "BrasaVo_PlayerSettingsRecord".GetStableHashCode();
        private static readonly int Data = "brasavo_player_settings".GetStableHashCode();
        /// <summary>
        /// The record always sits at this fixed place, so Find searches only the one zone that
        /// contains it.
        /// </summary>
        private static readonly Vector3 Place = new Vector3(10240f, 0f, -10240f);

        /// <summary>
        /// Matches the signature of ZDOMan's non-public FindObjects so it can be called through a
        /// delegate.
        /// </summary>
        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited);

        private static readonly FindObjectsFn FindObjects = AccessTools
            .MethodDelegate<FindObjectsFn>(AccessTools.Method(typeof(ZDOMan), "FindObjects"));

        /// <summary>
        /// Per player id: setting full name to kept value.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, string>> Kept = new Dictionary<long, Dictionary<string, string>>();
        // Player id and computer, then what that computer last had.
        private static readonly Dictionary<string, Dictionary<string, string>> Seen = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Collects the ZDOs in the record's zone and takes the first valid one with the record's
        /// prefab. Returns null when there is none or no ZDO manager exists.
        /// </summary>
        private static ZDO Find()
        {
            if (ZDOMan.instance == null) return null;
            var found = new List<ZDO>();
            FindObjects(ZDOMan.instance, ZoneSystem.GetZone(Place), found, new HashSet<ZoneSystem.SectorIndex>());
            return found.FirstOrDefault(z => z != null && z.IsValid() && z.GetPrefab() == Prefab);
        }

        /// <summary>Reads the record, when this computer hosts the world.</summary>
        public static void Load()
        {
            Kept.Clear();
            Seen.Clear();
            // Only the server reads or writes the record; on a client both maps stay empty.
            _hosting = ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;
            if (!_hosting) return;

            // Fields are tab-separated. Three fields are player id, key and value for Kept; five
            // fields starting with "seen" are player, computer, key and value for Seen. Any other
            // line is ignored, including the empty one after the last newline.
            foreach (string line in (Find()?.GetString(Data, "") ?? "").Split('\n'))
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 3 && long.TryParse(parts[0], out long playerId))
                    Choices(playerId)[parts[1]] = parts[2];
                else if (parts.Length == 5 && parts[0] == "seen")
                    SeenOn(parts[1], parts[2])[parts[3]] = parts[4];
            }
            if (Kept.Count > 0)
                CorePlugin.Log.LogInfo($"BrasaVo: this world keeps its players' own settings ({Kept.Count} players)");
        }

        /// <summary>Writes the record into the world, when this computer hosts it.</summary>
        public static void Save()
        {
            if (!_hosting || ZDOMan.instance == null) return;

            // Written in the same two line forms that Load reads.
            var text = new StringBuilder();
            foreach (KeyValuePair<long, Dictionary<string, string>> player in Kept)
                foreach (KeyValuePair<string, string> value in player.Value)
                    text.Append(player.Key).Append('\t').Append(value.Key).Append('\t').Append(Clean(value.Value)).Append('\n');
            foreach (KeyValuePair<string, Dictionary<string, string>> computer in Seen)
                foreach (KeyValuePair<string, string> value in computer.Value)
                    text.Append("seen\t").Append(computer.Key).Append('\t').Append(value.Key).Append('\t').Append(Clean(value.Value)).Append('\n');
            // With nothing to keep, no record is created and an existing record keeps its old
            // text.
            if (text.Length == 0) return;

            ZDO record = Find();
            if (record == null)
            {
                // The first save creates the record as a persistent ZDO owned by this session.
                record = ZDOMan.instance.CreateNewZDO(Place, Prefab);
                record.SetPrefab(Prefab);
                record.Persistent = true;
                record.SetOwner(ZDOMan.GetSessionID());
            }
            record.Set(Data, text.ToString());
        }

        public static void Unload()
        {
            Kept.Clear();
            Seen.Clear();
            _hosting = false;
            _helloSent = false;
        }

        /// <summary>
        /// Creates a player's table on first use; its keys ignore case, like setting names.
        /// </summary>
        private static Dictionary<string, string> Choices(long playerId)
        {
            if (!Kept.TryGetValue(playerId, out Dictionary<string, string> values)) Kept[playerId] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return values;
        }

        private static Dictionary<string, string> SeenOn(string player, string computer)
        {
            // Seen is keyed by player id and computer joined with a tab, matching the "seen"
            // lines.
            string key = player + "\t" + computer;
            if (!Seen.TryGetValue(key, out Dictionary<string, string> v)) Seen[key] = v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return v;
        }

        /// <summary>
        /// Tabs and line breaks in a value become spaces so a value cannot split a record line;
        /// such a value reads back with spaces in their place.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        // On the host: a player joined and sent their computer's values.
        private static void OnHello(long sender, ZPackage pkg)
        {
            if (!_hosting) return;

            // Read in the order Tick writes them: player id, computer id, then the values.
            long playerId = pkg.ReadLong();
            string computer = pkg.ReadString();
            Dictionary<string, string> offered = ReadValues(pkg);
            Dictionary<string, string> seen = SeenOn(playerId.ToString(), computer);

            // A player with kept values gets a merged set back. An offered value replaces the kept
            // one only when the key is not kept yet, or when this computer last had something
            // else. With 5 kept, an offer of 3 from a computer last seen with 3 leaves 5, but an
            // offer of 7 replaces it. A computer with nothing seen keeps the world's values.
            if (Kept.TryGetValue(playerId, out Dictionary<string, string> kept) && kept.Count > 0)
            {
                // A value this computer changed since it was last here wins.
                foreach (KeyValuePair<string, string> offer in offered)
                    if (!kept.ContainsKey(offer.Key) || seen.TryGetValue(offer.Key, out string last) && last != offer.Value)
                        kept[offer.Key] = offer.Value;
                // This computer is then recorded as having the kept values it is about to apply,
                // so its next hello compares against them.
                foreach (KeyValuePair<string, string> value in kept)
                    seen[value.Key] = value.Value;

                var answer = new ZPackage();
                WriteValues(answer, kept);
                Send(sender, RpcValues, answer);
                return;
            }

            // A first hello makes the offered values both the player's kept values and this
            // computer's last-seen ones.
            Dictionary<string, string> choices = Choices(playerId);
            foreach (KeyValuePair<string, string> offer in offered)
                choices[offer.Key] = seen[offer.Key] = offer.Value;
        }

        // On the host: a player changed one of their own settings.
        private static void OnSet(long sender, ZPackage pkg)
        {
            if (!_hosting) return;

            long playerId = pkg.ReadLong();
            string computer = pkg.ReadString();
            string key = pkg.ReadString();
            string value = pkg.ReadString();
            // A change becomes both the player's kept value and that computer's last-seen value,
            // so the next hello from that computer does not undo it.
            Choices(playerId)[key] = value;
            SeenOn(playerId.ToString(), computer)[key] = value;
        }

        /// <summary>Once in a world, sends this computer's own settings to the host.</summary>
        public static void Tick()
        {
            // RPCs are registered as soon as a routed RPC instance exists. The hello then waits
            // for a local player and either hosting or a server peer.
            Register();
            if (_helloSent || !_registered || Player.m_localPlayer == null || ZNet.instance == null) return;
            if (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null) return;

            _helloSent = true;
            var pkg = new ZPackage();
            pkg.Write(Player.m_localPlayer.GetPlayerID());
            pkg.Write(Computer.Id);
            // Only Player-scoped settings are offered, using this computer's file values rather
            // than any remote value in play.
            WriteValues(pkg, Settings.Known
                .Where(s => s.Scope == Scope.Player)
                .ToDictionary(s => s.FullName, s => s.LocalText));
            // On the host, Host() is its own session id, so the hello is addressed to itself.
            Send(Host(), RpcHello, pkg);
        }

        // On the player's computer: the values the world kept for them.
        private static void OnValues(long sender, ZPackage pkg)
        {
            Dictionary<string, string> values = ReadValues(pkg);
            Answered++;
            _applying = true;
            try
            {
                int differed = 0;
                foreach (KeyValuePair<string, string> value in values)
                {
                    SettingBase setting = Settings.Find(value.Key);
                    // Only known Player-scoped settings whose local value differs are set, and
                    // each success counts toward the logged number. Unknown names and bad text are
                    // skipped.
                    if (setting != null && setting.Scope == Scope.Player && setting.LocalText != value.Value
                        && setting.TrySetFromText(value.Value, out _))
                        differed++;
                }
                CorePlugin.Log.LogInfo($"BrasaVo: your own settings kept in this world are in use ({differed} differed from this computer's)");
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>Tells the host when a player changes one of their own settings.</summary>
        public static void LocalChanged(SettingBase s)
        {
            // Changes made while values are being applied, before the hello, or to settings that
            // are not Player-scoped are not sent.
            if (_applying || !_helloSent || s.Scope != Scope.Player || Player.m_localPlayer == null) return;

            var pkg = new ZPackage();
            pkg.Write(Player.m_localPlayer.GetPlayerID());
            pkg.Write(Computer.Id);
            // Sent by full name with the file value, the form OnSet stores.
            pkg.Write(s.FullName);
            pkg.Write(s.LocalText);
            Send(Host(), RpcSet, pkg);
        }

        private static void Register()
        {
            if (_registered || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
            ZRoutedRpc.instance.Register<ZPackage>(RpcValues, OnValues);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSet, OnSet);
            _registered = true;
        }

        /// <summary>
        /// Clears registration as well as the hello, so the next Tick registers the RPCs on
        /// whatever routed RPC instance exists then.
        /// </summary>
        public static void Reset()
        {
            _registered = false;
            _helloSent = false;
        }

        /// <summary>
        /// The host's own session id when this computer is the server; otherwise the server peer's
        /// id.
        /// </summary>
        private static long Host() => ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer().m_uid;

        /// <summary>
        /// Skipped without error when there is no routed RPC instance.
        /// </summary>
        private static void Send(long to, string rpc, ZPackage pkg)
            => ZRoutedRpc.instance?.InvokeRoutedRPC(to, rpc, new object[] { pkg });

        /// <summary>
        /// A count followed by key and value pairs; a null value is written as empty.
        /// </summary>
        private static void WriteValues(ZPackage pkg, Dictionary<string, string> values)
        {
            pkg.Write(values.Count);
            foreach (KeyValuePair<string, string> value in values)
            {
                pkg.Write(value.Key);
                pkg.Write(value.Value ?? "");
            }
        }

        /// <summary>
        /// Reads the WriteValues format; a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ReadValues(ZPackage pkg)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
                values[pkg.ReadString()] = pkg.ReadString();
            return values;
        }

        /// <summary>The values the world keeps for a player, for the console.</summary>
        internal static IReadOnlyDictionary<string, string> KeptFor(long playerId)
            => Kept.TryGetValue(playerId, out Dictionary<string, string> values) ? values : new Dictionary<string, string>();

        /// <summary>The object in the world that holds the record.</summary>
        internal static ZDO Holder => Find();

        /// <summary>
        /// Lets the next Tick send the hello again.
        /// </summary>
        internal static void Rejoin() => _helloSent = false;

        /// <summary>Runs a change without telling the host about it.</summary>
        internal static void Quietly(Action change)
        {
            // Uses the same flag as OnValues, so Player-scoped settings changed inside the action
            // are not sent to the host.
            _applying = true;
            try
            {
                change();
            }
            finally
            {
                _applying = false;
            }
        }
    }
}
