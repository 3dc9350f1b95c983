namespace BrasaVo.Core
{
    /// <summary>
    /// A user of the shared world walk: told when a pass begins, shown
    /// each valid object with its prefab hash, and told when the pass ends.
    /// </summary>
    public interface IWorldScanConsumer
    {
        /// <summary>
        /// A new pass is starting: what is in the world is whatever Visit
        /// is called for from now until EndPass.
        /// </summary>
        void BeginPass();
        /// <summary>
        /// Called only for non-null, valid objects; the prefab hash is read once per object and
        /// shared by all consumers.
        /// </summary>
        void Visit(ZDO zdo, int prefabHash);
        /// <summary>
        /// Called once all sectors are walked, with the same time value that Tick was given.
        /// </summary>
        void EndPass(float realtimeNow);
    }
}
