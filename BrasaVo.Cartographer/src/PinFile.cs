using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer {
    // The file on disk
    //
    // Plain text, tab separated, one record a line, so the data stays readable.
    //
    // Layouts, kept in BepInEx/config/:
    //
    //   1  what it was made with
    //   2  adds the number left, typed in by hand
    //   3  adds where you were, the area you have been through, your marks, the wisps this world
    //      already has, a timestamp, the zone you had turned off, and whether a mark had been marked
    //      ticked off
    //   4  adds how many wisps a source was hidden so far, and how many it may hide in all
    //   5  adds kinds of their own, and what may go with the copper in a place
    internal static class PinFile {
        /// <summary>
        /// Written at the head of every file and used as the folder name under the config path, so
        /// changing it orphans existing files.
        /// </summary>
        private const string Magic = "BrasaVo.Cartographer";

        /// <summary>
        /// Raising this needs an entry in Migrations for the layout it replaces, or Read throws on
        /// every older file.
        /// </summary>
        public const int Version = 5;

        /// <summary>
        /// Keyed by the layout a step upgrades from. Read runs them in order, so every number from
        /// 1 to Version - 1 must be present.
        /// </summary>
        private static readonly Dictionary<int, Func<List<string>, List<string>>> Migrations =
            new Dictionary<int, Func<List<string>, List<string>>>() {
                // 1 -> 2. every mark gets a count column, set to nothing typed in yet
                { 1, lines => lines.Select(l => l.StartsWith("pin\t") ? l + "\t0" : l).ToList() },

                // 2 -> 3. every mark gets one more column, set to 0
                { 2, lines => lines.Select(l => l.StartsWith("pin\t") ? l + "\t0" : l).ToList() },

                // 3 -> 4. nothing to change; a wisp from an older version keeps whatever it had
                { 3, lines => lines },

                // 4 -> 5. nothing written before it has a kind of its own, so it reads back as it was
                { 4, lines => lines },
            };

        // The layout the first line names, or 0 when it is not one of these files.
        public static int VersionOf(string firstLine) {
            // A stray extra space between the two words gives more than two parts and reads as 0.
            // Trim also drops a trailing carriage return.
            var first = (firstLine ?? "").Trim().Split(' ');
            return first.Length == 2 && first[0] == Magic
                && int.TryParse(first[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : 0;
        }

        // One file per world, named after it and its uid so two worlds do not clash.
        public static string PathFor(World world) {
            var dir = Path.Combine(Paths.ConfigPath, Magic);
            // Characters not allowed in file names become '_'. With name "a:b" and uid 42 the file
            // is "a_b-42.txt".
            var name = new string((world.m_name ?? "world").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(dir, $"{name}-{world.m_uid}.txt");
        }

        // The whole file as one string, kept apart from Write so it can be built without
        // touching the disk.

        public static string Text(PinSet pins, int nextId, Explored explored, IEnumerable<ZDOID> wisps, long savedAt) {
            var sb = new StringBuilder();
            // Must stay the first line, as VersionOf reads only that one.
            sb.AppendLine($"{Magic} {Version.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine("saved\t" + savedAt.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("next\t" + nextId.ToString(CultureInfo.InvariantCulture));
            // Left out when nothing has been explored.
            if (explored.Size > 0)
                sb.AppendLine($"explored\t{explored.Size.ToString(CultureInfo.InvariantCulture)}\t{Convert.ToBase64String(explored.Bytes)}");
            foreach (var w in wisps)
                sb.AppendLine($"wisp\t{w.UserID.ToString(CultureInfo.InvariantCulture)}\t{w.ID.ToString(CultureInfo.InvariantCulture)}");
            // Ordered by id so an unchanged set writes the same text each time.
            foreach (var p in pins.All.OrderBy(p => p.Id)) {
                var hash = (p.Source ?? "").GetStableHashCode();
                // Pins whose source counts as one-off or buried are written with ZDOID.None,
                // whatever link they hold.
                var link = Kinds.IsOneOff(hash) || Kinds.IsBuried(hash) ? ZDOID.None : p.Link;
                // Column order must match the indices in Read: f[1] is the id, through f[13] for
                // mined out.
                sb.AppendLine(string.Join("\t", new[] {
                    "pin",
                    p.Id.ToString(CultureInfo.InvariantCulture),
                    p.Kind,
                    Clean(p.Source),
                    F(p.Pos.x), F(p.Pos.y), F(p.Pos.z),
                    link.UserID.ToString(CultureInfo.InvariantCulture),
                    link.ID.ToString(CultureInfo.InvariantCulture),
                    Clean(p.Label),
                    p.Crossed ? "1" : "0",
                    p.Hidden ? "1" : "0",
                    p.Count.ToString(CultureInfo.InvariantCulture),
                    p.MinedOut ? "1" : "0"
                }));
            }
            return sb.ToString();
        }

        // Via a copy and a swap, so a crash in the middle of writing leaves the old one alone.

        public static void Save(string path, PinSet pins, int nextId, Explored explored, IEnumerable<ZDOID> wisps, long savedAt) {
            Write(path, Text(pins, nextId, explored, wisps, savedAt));
        }

        // The old file, if any, is kept as .bak when the new one takes its place.
        public static void Write(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var scratch = path + ".new";
            // A leftover .new from an earlier crash is simply overwritten.
            File.WriteAllText(scratch, text, Encoding.UTF8);
            // File.Replace needs the destination to exist, so the first save moves the scratch
            // file instead.
            if (File.Exists(path))
                File.Replace(scratch, path, path + ".bak");
            else
                File.Move(scratch, path);
        }

        // Raised when a file was written by something newer than this, so it is not worked through
        // as if what it holds meant what it reads as here.
        public sealed class TooNewException : Exception {
            public TooNewException(int version)
                : base($"it was written by a newer Cartographer (layout {version}; this one reads up to {Version})") { }
        }

        // Returns false when there is no file yet.
        public static bool Load(string path, PinSet pins, out int nextId,
            Explored explored, List<ZDOID> wisps) {
            // The outputs are reset even when there is no file, so the caller never keeps earlier
            // data.
            nextId = 1;
            pins.Clear();
            explored.Reset(0);
            wisps.Clear();
            if (!File.Exists(path)) return false;
            var lines = File.ReadAllLines(path, Encoding.UTF8).ToList();

            // a file in an older layout is copied aside as it is before it is brought up to date
            var was = lines.Count > 0 ? VersionOf(lines[0]) : 0;
            // The copy is made before Read, so it survives a step that throws. It is named per
            // layout, as in "x.txt.v3.bak", and never overwritten once there.
            if (was > 0 && was < Version) {
                var keep = $"{path}.v{was}.bak";
                if (!File.Exists(keep)) File.Copy(path, keep);
            }

            Read(lines, Path.GetFileName(path), pins, out nextId, explored, wisps);
            return true;
        }

        // Keeps a copy of lines in an older layout beside the file. False only when that copy
        // could not be written.
        public static bool KeepAside(string path, List<string> lines) {
            var was = lines != null && lines.Count > 0 ? VersionOf(lines[0]) : 0;
            // Nothing to keep for empty, unrecognised or current lines, which counts as success.
            if (was <= 0 || was >= Version) return true;
            var keep = $"{path}.v{was}.bak";
            try {
                if (!File.Exists(keep)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(keep));
                    File.WriteAllText(keep, string.Join("\n", lines) + "\n", Encoding.UTF8);
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogError($"Cartographer: could not keep the marks in layout {was} aside in {keep} before bringing them up to date: {e.Message}");
                return false;
            }
        }

        public static void Read(List<string> lines, string name, PinSet pins, out int nextId,
            Explored explored, List<ZDOID> wisps) {
            nextId = 1;
            pins.Clear();
            explored.Reset(0);
            wisps.Clear();
            var written = lines.Count > 0 ? VersionOf(lines[0]) : 0;
            // Thrown before any output is filled.
            if (written == 0) throw new InvalidDataException("it is not an Cartographer file");
            if (written > Version) throw new TooNewException(written);
            if (written < Version) {
                // Steps 3 and 4 hand back the same list, so without this copy the header rewrite
                // below would change the caller's lines.
                lines = new List<string>(lines);
                // A file in layout 2 goes through steps 2, 3 and 4 to reach 5.
                for (var v = written; v < Version; v++) {
                    if (!Migrations.TryGetValue(v, out var step))
                        throw new InvalidDataException($"there is no way from layout {v} to {v + 1}");
                    lines = step(lines);
                    // Each step sees the header of the layout it started from, and leaves the next
                    // one.
                    lines[0] = $"{Magic} {(v + 1).ToString(CultureInfo.InvariantCulture)}";
                }
                Plugin.Log.LogInfo($"{name} brought from layout {written} to {Version}");
            }
            var skipped = 0;
            // The header is skipped. Unknown first fields, "saved" among them, fall through the
            // switch unread.
            foreach (var line in lines.Skip(1)) {
                var f = line.Split('\t');
                // A line with too few fields throws here and is counted as skipped, not fatal.
                try {
                    switch (f[0]) {
                        case "next":
                            nextId = int.Parse(f[1], CultureInfo.InvariantCulture);
                            break;

                        case "explored":
                            explored.Load(int.Parse(f[1], CultureInfo.InvariantCulture),
                                Convert.FromBase64String(f[2]));
                            break;

                        case "wisp":
                            wisps.Add(new ZDOID(long.Parse(f[1], CultureInfo.InvariantCulture),
                                uint.Parse(f[2], CultureInfo.InvariantCulture)));
                            break;

                        case "pin":
                            // Fields past the ninth may be missing and take their defaults. Count
                            // keeps 1 to 999 and anything else is 0, so "1500" reads as 999 and
                            // "-3" as 0.
                            var pin = new Pin {
                                Id = int.Parse(f[1], CultureInfo.InvariantCulture),
                                Kind = f[2],
                                Source = f[3],
                                Pos = new Vector3(P(f[4]), P(f[5]), P(f[6])),
                                Link = new ZDOID(long.Parse(f[7], CultureInfo.InvariantCulture),
                                    uint.Parse(f[8], CultureInfo.InvariantCulture)),
                                Label = f.Length > 9 ? f[9] : "",
                                Crossed = f.Length > 10 && f[10] == "1",
                                Hidden = f.Length > 11 && f[11] == "1",
                                Count = f.Length > 12 && int.TryParse(f[12], NumberStyles.Integer,
                                            CultureInfo.InvariantCulture, out var count) && count > 0
                                        ? Math.Min(count, Kinds.MostCounted)
                                        : 0,
                                MinedOut = f.Length > 13 && f[13] == "1"
                            };
                            pins.Add(pin);
                            break;
                    }
                } catch (Exception e) {
                    // one line it cannot read does not have to take the rest of the pins with it
                    skipped++;
                    Plugin.Log.LogWarning($"{name}: skipped a line it could not read ({e.Message})");
                }
            }
            if (skipped > 0 && written < Version)
                // the copy kept aside in the older layout still holds the lines that were skipped
                Plugin.Log.LogWarning($"{name}: {skipped} line(s) of layout {written} could not be read after bringing them up to date; the copy kept aside as it was still has them");
            // An id can never be handed out twice. With "next 4" and a pin 7 in the file, nextId
            // becomes 8.
            if (pins.Count > 0)
                nextId = Math.Max(nextId, pins.All.Max(p => p.Id) + 1);
        }

        // Two decimal places.

        private static string F(float v) {
            // Trailing zeros are dropped, so 2.0 writes as "2" and 3.10 as "3.1". Anything finer
            // is lost on reload.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static float P(string s) {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // A tab or a new line inside a field would move the boundaries when this is read back.

        private static string Clean(string s) {
            // Null becomes an empty field.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
