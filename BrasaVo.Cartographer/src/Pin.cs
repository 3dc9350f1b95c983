/*
 * Pins are written field by field, with Count and MinedOut in a length-prefixed tail, and kept in
 * a PinSet that indexes the same Pin objects three ways: by id, by linked ZDOID and in 32-unit
 * cells on the x/z plane. Add and Remove keep the three indexes in step. Near, Same and Nearest
 * search only the cells around a point. A pin's Pos must not change while it is in the set,
 * because Remove finds its cell from the current Pos.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // One map pin, written the same way for storage and for the wire.
    internal sealed class Pin
    {
        public int Id;
        public string Kind;

        // What put the pin there, blank when nothing in particular.
        public string Source;

        // The object the pin belongs to, if any.
        public ZDOID Link = ZDOID.None;
        public Vector3 Pos;
        public string Label = "";
        public bool Crossed;

        // Hidden from the map by a player.
        public bool Hidden;

        // How many of a grouped resource remain, and whether it was found
        // mined out.
        public int Count;
        public bool MinedOut;

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Kind);
            // A null Source or Label is written as blank, so Read gives back "" and not null.
            pkg.Write(Source ?? "");
            pkg.Write(Pos);
            pkg.Write(Link);
            pkg.Write(Label ?? "");
            pkg.Write(Crossed);
            // Count and MinedOut go in a tail of their own, so a record
            // without them still reads.
            var tail = new ZPackage();
            tail.Write(Count);
            tail.Write(MinedOut);
            pkg.Write(tail.GetArray());
        }

        public static Pin Read(ZPackage pkg)
        {
            var pin = new Pin
            {
                Id = pkg.ReadInt(),
                Kind = pkg.ReadString(),
                Source = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
                Link = pkg.ReadZDOID(),
                Label = pkg.ReadString(),
                Crossed = pkg.ReadBool()
            };
            var tail = pkg.ReadByteArray();
            // The int takes four bytes and the bool one. A four-byte tail yields only Count, and a
            // shorter or missing tail leaves both at their defaults.
            if (tail != null && tail.Length >= 4)
            {
                var p = new ZPackage(tail);
                // A stored count is clamped into 0..Kinds.MostCounted.
                pin.Count = Mathf.Clamp(p.ReadInt(), 0, Kinds.MostCounted);
                if (tail.Length >= 5) pin.MinedOut = p.ReadBool();
            }
            return pin;
        }
    }

    // All pins of one world: by id, by linked object and in a grid of cells
    // for finding pins near a place.
    internal sealed class PinSet
    {
        /// <summary>
        /// The side of a cell in world units; cells are keyed on x and z, and height is ignored.
        /// </summary>
        private const float Cell = 32f;

        public readonly Dictionary<int, Pin> ById = new Dictionary<int, Pin>();
        private readonly Dictionary<ZDOID, Pin> _byLink = new Dictionary<ZDOID, Pin>();
        private readonly Dictionary<long, List<Pin>> _grid = new Dictionary<long, List<Pin>>();

        public int Count { get { return ById.Count; } }
        public IEnumerable<Pin> All { get { return ById.Values; } }

        public void Clear()
        {
            ById.Clear();
            _byLink.Clear();
            _grid.Clear();
        }

        public void Add(Pin pin)
        {
            // Replaces any pin with the same id.
            Remove(pin.Id);
            ById[pin.Id] = pin;
            if (!pin.Link.IsNone()) _byLink[pin.Link] = pin;
            var key = Key(pin.Pos);
            if (!_grid.TryGetValue(key, out var list))
                _grid[key] = list = new List<Pin>();
            list.Add(pin);
        }

        public bool Remove(int id)
        {
            if (!ById.TryGetValue(id, out var pin)) return false;
            ById.Remove(id);
            // The link entry goes only if it still points to this pin, since a later pin with the
            // same link may have taken it.
            if (!pin.Link.IsNone() && _byLink.TryGetValue(pin.Link, out var held) && held == pin)
                _byLink.Remove(pin.Link);
            // Emptied cell lists stay in the grid.
            if (_grid.TryGetValue(Key(pin.Pos), out var list)) list.Remove(pin);
            return true;
        }

        public Pin ByLink(ZDOID link)
        {
            return !link.IsNone() && _byLink.TryGetValue(link, out var pin) ? pin : null;
        }

        // The pin a record belongs to: the one linked to the same object,
        // else one of the same kind within the kind's fold radius; a mined
        // record is not matched to a pin already mined out.
        public Pin Same(string kind, Vector3 pos, ZDOID link, bool mined)
        {
            var linked = ByLink(link);
            if (linked != null) return linked;
            // Without a linked pin, an unknown kind folds within 10 units, and a fold of zero or
            // less turns proximity matching off.
            var k = Kinds.Get(kind);
            var fold = k != null ? k.Fold : 10f;
            if (fold <= 0f) return null;
            // The first fitting pin in cell order is returned, which is not necessarily the
            // closest.
            foreach (var pin in Near(pos, fold))
            {
                if (pin.Kind == kind && (!mined || !pin.MinedOut)) return pin;
            }
            return null;
        }

        /// <summary>
        /// there counts every pin of the kind within radius. Distance is measured on x and z, and
        /// on a tie the pin found first is kept.
        /// </summary>
        public Pin Nearest(string kind, Vector3 pos, float radius, out int there)
        {
            Pin found = null;
            var best = float.MaxValue;
            there = 0;
            foreach (var pin in Near(pos, radius))
            {
                if (pin.Kind != kind) continue;
                there++;
                var dx = pin.Pos.x - pos.x;
                var dz = pin.Pos.z - pos.z;
                var d = dx * dx + dz * dz;
                if (d >= best) continue;
                found = pin;
                best = d;
            }
            return found;
        }

        public IEnumerable<Pin> Near(Vector3 pos, float radius)
        {
            var cx = Mathf.FloorToInt(pos.x / Cell);
            var cz = Mathf.FloorToInt(pos.z / Cell);
            // Cells within r of the centre cell are scanned, then a circle test trims them: pos.x
            // of 70 and a radius of 40 give cx 2 and r 2, a block of 5 by 5 cells.
            var r = Mathf.CeilToInt(radius / Cell);
            var r2 = radius * radius;
            for (var x = cx - r; x <= cx + r; x++)
            for (var z = cz - r; z <= cz + r; z++)
            {
                if (!_grid.TryGetValue(Pack(x, z), out var list)) continue;
                foreach (var pin in list)
                {
                    var dx = pin.Pos.x - pos.x;
                    var dz = pin.Pos.z - pos.z;
                    if (dx * dx + dz * dz <= r2) yield return pin;
                }
            }
        }

        private static long Key(Vector3 pos)
        {
            return Pack(Mathf.FloorToInt(pos.x / Cell), Mathf.FloorToInt(pos.z / Cell));
        }

        /// <summary>
        /// x fills the high 32 bits and z, taken as unsigned, the low 32, so Pack(-1, 2) is
        /// 0xFFFFFFFF00000002 and negative cells stay distinct.
        /// </summary>
        private static long Pack(int x, int z) { return ((long)x << 32) ^ (uint)z; }
    }
}
