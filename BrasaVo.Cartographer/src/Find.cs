namespace BrasaVo.Cartographer
{
    /// <summary>
    /// What to look for: a place by its location name, a single thing by its
    /// prefab, or a cluster of several of a prefab.
    /// </summary>
    internal sealed class Find
    {
        public string Kind;
        public Rule Rule;
        public string[] Names;

        /// <summary>How near counts as around, and for a cluster how near its pieces stand.</summary>
        public float Near;

        /// <summary>How many pieces make a cluster.</summary>
        public int Count;

        /// <summary>A picture of its own, ahead of the kind's.</summary>
        public string Icon;

        /// <summary>Over 1 for places seen from farther off.</summary>
        public float Far = 1f;

        /// <summary>"self" when the mark goes with the thing, "spawner" when with the place's spawner.</summary>
        public string Gone;
    }
}
