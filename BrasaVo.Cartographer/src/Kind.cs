using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// One kind of mark: its id, where its picture comes from, and how near two
    /// of its marks stand to count as one.
    /// </summary>
    internal sealed class Kind
    {
        public readonly string Id;

        /// <summary>The picture's sources, tried in order (see Icons.Resolve).</summary>
        public readonly string Icon;

        /// <summary>How near another mark of this kind counts as the same one; 0 links by object only.</summary>
        public readonly float Fold;

        /// <summary>Found on something picked at a place, so its mark sits beside the place's.</summary>
        public readonly bool Badge;

        /// <summary>The pictures carry their own colours.</summary>
        public readonly Color Tint = Color.white;

        public Kind(string id, string spec, float around = 0f, bool pickable = false)
        {
            Id = id;
            Icon = spec;
            Fold = around;
            Badge = pickable;
        }

        /// <summary>The translation key of the kind's name, without the $.</summary>
        public string TextKey => "brasavo_cartographer_kind_" + Id;
    }
}
