using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// The per-world pin file: its pins and whatever shares the file — the wisps and the
    /// explored mask. Self-describing and tab-separated; a line that cannot be read is skipped
    /// with a warning instead of taking the rest of the file with it.
    /// </summary>
    internal static class PinFile
    {
        private const string Magic = "BrasaVo.Cartographer";

        /// <summary>The layout this version writes, and the one it reads at all.</summary>
        public const int Version = 3;

        public static int VersionOf(string firstLine)
        {
            // Anything but exactly two space-separated words, the first being the magic, reads as
            // version 0, which Read turns away as not a file of ours.
            string[] w = (firstLine ?? "").Trim().Split(' ');

            return w.Length == 2 && w[0] == Magic
                && int.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                ? v
                : 0;
        }

        public static string PathFor(World world)
        {
            string folder = Path.Combine(Paths.ConfigPath, Magic);

            /* uid in the name: two worlds may share a name, the uid may not. The name is taken
             * unchecked, so it is kept usable as a file name — a coloned or slashed name must
             * not be able to break the save. */
            string name = new string((world.m_name ?? "world")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

            return Path.Combine(folder, $"{name}-{world.m_uid}.txt");
        }

        /// <summary>The file's text: its pins, and the world-wide data that shares the file.</summary>
        public static string Text(PinSet pins, int nextId, Explored explored,
            System.Collections.Generic.IEnumerable<ZDOID> wisps, long savedAt)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Magic + " " + Version.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("saved\t" + savedAt.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("next\t" + nextId.ToString(CultureInfo.InvariantCulture));
            // A mask of size 0 writes no line at all, so loading such a file leaves the explored
            // mask as the caller passed it.
            if (explored.Size > 0)
                sb.AppendLine("explored\t" + explored.Size.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Convert.ToBase64String(explored.Bytes));

            foreach (ZDOID z in wisps)
                sb.AppendLine("wisp\t" + z.UserID.ToString(CultureInfo.InvariantCulture)
                    + "\t" + z.ID.ToString(CultureInfo.InvariantCulture));

            foreach (Pin p in pins.All.OrderBy(p => p.Id))
            {
                /* A one-off or buried pin keeps no link: what was found the last time says
                 * nothing about the next one. */
                int hash = (p.Source ?? "").GetStableHashCode();
                // ZDOID.None is written for the link, so on reading back these pins come in
                // unlinked.
                ZDOID link = Kinds.IsOneOff(hash) || Kinds.IsBuried(hash) ? ZDOID.None : p.Link;

                // Text fields go through Clean, so a tab or line break in a label or source cannot
                // split the line or add fields.
                sb.AppendLine(string.Join("\t", "pin",
                    p.Id.ToString(CultureInfo.InvariantCulture), p.Kind, Clean(p.Source),
                    F(p.Pos.x), F(p.Pos.y), F(p.Pos.z),
                    link.UserID.ToString(CultureInfo.InvariantCulture),
                    link.ID.ToString(CultureInfo.InvariantCulture),
                    Clean(p.Label), p.Crossed ? "1" : "0", p.Hidden ? "1" : "0"));
            }

            return sb.ToString();
        }

        public static void Save(string path, PinSet pins, int nextId, Explored explored,
            System.Collections.Generic.IEnumerable<ZDOID> wisps, long savedAt)
            => Write(path, Text(pins, nextId, explored, wisps, savedAt));

        /// <summary>
        /// Puts text as the file, whole or not at all; the one before it is kept as .bak.
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".new";
            // Written to a side file first, so a crash mid-write leaves the previous file
            // untouched; the swap below only happens once the whole text is on disk.
            File.WriteAllText(tmp, text, Encoding.UTF8);

            if (File.Exists(path))
                /* Replace sets the old one aside and the new one in a single go, so nothing can
                 * be left holding a half-written file. */
                File.Replace(tmp, path, path + ".bak");
            else
                File.Move(tmp, path);
        }

        /// <summary>
        /// A file, in: its pins into <paramref name="pins"/>, shares it carries into
        /// <paramref name="wisps"/> and <paramref name="explored"/>. False when there is no file.
        /// </summary>
        public static bool Load(string path, PinSet pins, out int nextId, Explored explored,
            List<ZDOID> wisps)
        {
            // The outputs are reset before the existence check, so a missing file still hands back
            // empty pins, explored area and wisps and a next id of 1.
            nextId = 1;
            pins.Clear();
            explored.Reset(0);
            wisps.Clear();
            if (!File.Exists(path)) return false;

            // The whole file is read at once, so the copy made below is of the same bytes that get
            // migrated.
            var lines = File.ReadAllLines(path, Encoding.UTF8).ToList();
            int version = lines.Count > 0 ? VersionOf(lines[0]) : 0;

            /* A file from an older layout is migrated when it is read — and set aside first, so
             * an update never buys a file only the new version can read. */
            if (version > 0 && version < Version)
            {
                // The copy is made only once per older layout, so a second load does not overwrite
                // the first untouched file.
                string keep = $"{path}.v{version}.bak";
                if (!File.Exists(keep))
                    File.Copy(path, keep);
            }

            Read(lines, Path.GetFileName(path), pins, out nextId, explored, wisps);
            return true;
        }

        private static readonly Dictionary<int, Func<List<string>, List<string>>> Migrations =
            new Dictionary<int, Func<List<string>, List<string>>>
        {
            /* layout 1 → 2: a pin line gained one field, read as "0". */
            [1] = lines => lines.Select(l => l.StartsWith("pin\t") ? l + "\t0" : l).ToList(),

            /* layout 2 → 3: a pin line gained one more field, read as "0". */
            [2] = lines => lines.Select(l => l.StartsWith("pin\t") ? l + "\t0" : l).ToList(),
        };

        /// <summary>
        /// Brings a file's meaning in from its lines. Lines it does not know are skipped; lines
        /// it cannot read are skipped with a warning.
        /// </summary>
        public static void Read(List<string> lines, string name, PinSet pins, out int nextId,
            Explored explored, List<ZDOID> wisps)
        {
            nextId = 1;
            pins.Clear();
            explored.Reset(0);
            wisps.Clear();

            int version = lines.Count > 0 ? VersionOf(lines[0]) : 0;
            if (version == 0) throw new InvalidDataException("it is not an Cartographer file");
            if (version > Version) throw new TooNewException(version);

            if (version < Version)
            {
                // Steps run one layout at a time, so a layout 1 file passes through the 1 → 2 step
                // and then the 2 → 3 step; a gap in Migrations stops the read instead of guessing.
                for (int v = version; v < Version; v++)
                {
                    if (!Migrations.TryGetValue(v, out Func<List<string>, List<string>> step))
                        throw new InvalidDataException(
                            $"there is no way from layout {v} to {v + 1}");

                    lines = step(lines);
                    // The header is moved along with each step, so the lines always say which
                    // layout they are now in.
                    lines[0] = Magic + " " + (v + 1).ToString(CultureInfo.InvariantCulture);
                }
                Plugin.Log.LogInfo($"{name} brought from layout {version} to {Version}");
            }

            // The header line is skipped; unknown keys fall through the switch untouched, so a
            // later field kind is ignored rather than failing the file.
            foreach (string line in lines.Skip(1))
            {
                string[] f = line.Split('\t');
                // A short line makes an index throw, and a bad number makes Parse throw; either
                // one costs only that line, caught below.
                try
                {
                    switch (f[0])
                    {
                        case "next":
                            nextId = int.Parse(f[1], CultureInfo.InvariantCulture);
                            break;

                        case "explored":
                            explored.Load(int.Parse(f[1], CultureInfo.InvariantCulture),
                                Convert.FromBase64String(f[2]));
                            break;

                        case "wisp":
                            wisps.Add(new ZDOID(
                                long.Parse(f[1], CultureInfo.InvariantCulture),
                                uint.Parse(f[2], CultureInfo.InvariantCulture)));
                            break;

                        case "pin":
                            pins.Add(new Pin
                            {
                                Id = int.Parse(f[1], CultureInfo.InvariantCulture),
                                Kind = f[2],
                                Source = f[3],
                                Pos = new Vector3(P(f[4]), P(f[5]), P(f[6])),
                                Link = new ZDOID(
                                    long.Parse(f[7], CultureInfo.InvariantCulture),
                                    uint.Parse(f[8], CultureInfo.InvariantCulture)),
                                Label = f.Length > 9 ? f[9] : "",
                                Crossed = f.Length > 10 && f[10] == "1",
                                Hidden = f.Length > 11 && f[11] == "1",
                            });
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"{name}: skipped a line it could not read ({e.Message})");
                }
            }

            /* A pin file brought in from elsewhere must not make us number its next pins over
             * ones it carries. */
            if (pins.Count > 0)
                nextId = Math.Max(nextId, pins.All.Max(p => p.Id) + 1);
        }

        /// <summary>
        /// Positions keep at most two decimals, with the invariant culture so a comma-decimal
        /// locale cannot write a value P fails to read.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static string Clean(string s)
            => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>A file written by a newer version of this mod. Said out loud; never taken for ours.</summary>
        public sealed class TooNewException : Exception
        {
            public TooNewException(int version)
                : base($"it was written by a newer Cartographer (layout {version}; this one reads up to {Version})") { }
        }
    }

    /// <summary>
    /// A wisp's lantern: glowing, bobbing about its place, and harmless — it follows its
    /// instance's owner and looks the same from every screen.
    /// </summary>
    internal sealed class RedWisp : MonoBehaviour
    {
        /// <summary>Height of its anchor above the ground.</summary>
        private const float Height = 1.6f;

        /// <summary>How far above the ground its prowl may take it.</summary>
        private const float MinAbove = 1.2f, MaxAbove = 2.4f;

        private static readonly int GroundedKey = "brasavo_grounded".GetStableHashCode();
        private ZNetView _view;
        private Vector3 _anchor;
        private float _phase;
        private GameObject _night;
        private Pickable _pick;
        private bool _wasPicked;
        private Vector3 _from;
        private const float FlyInSeconds = 6f;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            ZDO zdo = _view != null ? _view.GetZDO() : null;
            // Without a network view or ZDO there is nothing to anchor to, so the component turns
            // itself off for good.
            if (zdo == null) { enabled = false; return; }

            _anchor = zdo.GetVec3(ServerWork.AnchorKey, transform.position);
            _night = transform.Find("night")?.gameObject;
            _pick = GetComponent<Pickable>();
            _wasPicked = _pick != null && _pick.GetPicked();
            // The phase comes from the instance id, so every screen computes the same drift for
            // the same wisp.
            _phase = (zdo.m_uid.ID % 997) * 0.731f;
        }

        /// <summary>
        /// Out while its light is shining: never while the always-on item holds, and, when the
        /// setting asks for it, only at night.
        /// </summary>
        public static bool Out
            => !CartographerItem.AlwaysOn
               && (!Plugin.RedWispsNightOnly.Value
                   || EnvMan.instance == null || EnvMan.IsNight());

        private void Update()
        {
            /* Lit by the clock every screen has, without a server round trip. */
            if (_night != null && _night.activeSelf != Out) _night.SetActive(Out);

            // Everything below moves the wisp and writes to its ZDO, which only the owner does.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null)
                return;

            ZDO zdo = _view.GetZDO();

            /* Grounded where the ground is, by the owner only, and done once. */
            if (!zdo.GetBool(GroundedKey, false) && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(_anchor, out float ground))
            {
                _anchor.y = ground + Height;
                zdo.Set(ServerWork.AnchorKey, _anchor);
                zdo.Set(GroundedKey, true);
            }

            // The network time is wrapped to keep the float small enough that the slow sines stay
            // smooth.
            float t = (float)(ZNet.instance.GetTimeSeconds() % 100000.0);
            Vector3 p = _anchor + new Vector3(
                Mathf.Sin(t * 0.13f + _phase) * 2.5f,
                Mathf.Sin(t * 0.5f + _phase) * 0.35f,
                Mathf.Cos(t * 0.11f + _phase * 1.3f) * 2.5f);

            /* Never into a hill it has drifted to, nor too far above the ground. */
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(p, out float got))
                p.y = Mathf.Clamp(p.y, got + MinAbove, got + MaxAbove);

            /* Off its orb and back: it does not blink in — it flies in from somewhere off to
             * the side, slowly. */
            bool picked = _pick != null && _pick.GetPicked();
            // This fires on the frame the pickable turns from picked back to unpicked, starting
            // the return flight.
            if (_wasPicked && !picked)
            {
                float out_ = _phase * 57f;
                // The start point is 25 units out and 8 up from the anchor, at an angle fixed by
                // the phase.
                _from = _anchor + new Vector3(Mathf.Cos(out_) * 25f, 8f, Mathf.Sin(out_) * 25f);
                _flyIn = 0f;
            }
            _wasPicked = picked;

            if (_flyIn < 1f)
            {
                _flyIn = Mathf.Min(1f, _flyIn + Time.deltaTime / FlyInSeconds);
                // Blends from the start point toward the current drifting position, so it lands on
                // its moving path and not a fixed spot.
                p = Vector3.Lerp(_from, p, Mathf.SmoothStep(0, 1, _flyIn));
            }

            transform.position = p;
        }

        /// <summary>
        /// Starting at 1 means a wisp that loads unpicked shows up in place with no flight.
        /// </summary>
        private float _flyIn = 1f;
    }
}
