using System.Diagnostics;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// One shared, round-robin walk over the world's objects, sector by
    /// sector, spread over a cycle and handed to every registered
    /// consumer, so that the mods needing it do not each walk the world
    /// on their own.
    /// </summary>
    public class WorldScanner
    {
        // Private fields of ZDOMan, read without reflection on every tick.
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        private readonly List<IWorldScanConsumer> _consumers = new List<IWorldScanConsumer>();
        private readonly Stopwatch _slice = new Stopwatch();
        /// <summary>
        /// -1 means no pass is running, so the next Tick starts one and calls BeginPass on every
        /// consumer.
        /// </summary>
        private int _sector = -1; // -1: between passes
        private float _passStart;
        private double _passWorkMs;
        private double _passMaxSliceMs;
        private int _passFrames;
        private int _passObjects;

        public int CompletedPasses { get; private set; }
        public bool WorldLoaded { get; private set; }

        public void Add(IWorldScanConsumer consumer)
        {
            // Null and duplicate consumers are ignored, so each consumer is visited once per
            // object.
            if (consumer != null && !_consumers.Contains(consumer)) _consumers.Add(consumer);
        }

        public bool HasConsumers => _consumers.Count > 0;

        /// <summary>
        /// Test seam: moves the pass's start far into the past, so every
        /// sector is due on the next Tick, as if the whole cycle had elapsed.
        /// </summary>
        public void FinishPassNow()
        {
            // Halved so that now minus this stays finite; float.MinValue itself would overflow to
            // infinity on subtraction.
            _passStart = float.MinValue / 2f;
        }

        /// <summary>
        /// Do a bounded slice of the walk: only the sectors due by now in
        /// the cycle, and at most maxObjectsPerFrame (no fewer than 100)
        /// objects. Nothing happens while no consumer is registered or no
        /// world is loaded.
        /// </summary>
        public void Tick(float now, float cycleSeconds, int maxObjectsPerFrame)
        {
            if (_consumers.Count == 0 || ZDOMan.instance == null) return;
            var world = ObjectsBySector(ZDOMan.instance);
            if (world == null) return;

            if (!WorldLoaded)
            {
                // An empty id table is taken to mean the world has not loaded; once loaded, this
                // is not checked again.
                if (ObjectsById(ZDOMan.instance).Count == 0) return; // no world yet
                WorldLoaded = true;
            }

            if (_sector < 0)
            {
                // A new pass starts at the first sector.
                _sector = 0;
                _passStart = now;
                _passWorkMs = _passMaxSliceMs = 0;
                _passObjects = _passFrames = 0;
                foreach (var c in _consumers) c.BeginPass();
            }

            float interval = Mathf.Max(1f, cycleSeconds);
            // The pass is paced by elapsed time: with 1000 sectors and a 60 s cycle, 30 s in makes
            // sectors 0 to 499 due.
            double fraction = (now - _passStart) / interval;
            // Past the full cycle every sector is due, so a late pass catches up in as few frames
            // as the cap allows.
            int due = fraction >= 1.0 ? world.Length : (int)(fraction * world.Length);
            // The check on world.Length keeps a pass whose sectors are all done from stalling
            // here.
            if (_sector >= due && _sector < world.Length) return; // not due yet, wait to be asked again
            _slice.Restart();

            // The cap is counted in whole sectors: a sector is always finished once begun, so a
            // frame can go past the cap by up to one sector's size.
            int cap = Mathf.Max(100, maxObjectsPerFrame);
            int done = 0;
            while (_sector < world.Length && _sector < due && done < cap)
            {
                var bucket = world[_sector++];
                if (bucket == null) continue;
                for (int i = 0; i < bucket.Count; i++)
                {
                    var z = bucket[i];
                    if (z == null || !z.IsValid()) continue;
                    int prefab = z.GetPrefab();
                    for (int c = 0; c < _consumers.Count; c++) _consumers[c].Visit(z, prefab);
                }
                // Counts every entry, including skipped null or invalid ones, so the cap follows
                // the work done.
                done += bucket.Count;
            }
            _passObjects += done;

            bool finished = _sector >= world.Length;
            if (finished)
            {
                // The pass is reset before EndPass, so a consumer that throws there still leaves
                // the next Tick starting a new pass.
                _sector = -1;
                foreach (var c in _consumers) c.EndPass(now);
            }

            double ms = _slice.Elapsed.TotalMilliseconds;
            _slice.Reset();
            _passWorkMs += ms;
            _passFrames++;
            if (ms > _passMaxSliceMs) _passMaxSliceMs = ms;
            if (finished)
            {
                // The first pass in a session is always logged; later
                // passes only when one of their frames took over 8 ms.
                if (CompletedPasses == 0 || _passMaxSliceMs > 8.0)
                    CorePlugin.Log.Log(_passMaxSliceMs > 8.0 ? LogLevel.Warning : LogLevel.Info,
                        $"World pass over {_passObjects} objects took {now - _passStart:0}s: {_passFrames} frames, " +
                        $"{_passWorkMs:0.0} ms total work, slowest frame {_passMaxSliceMs:0.00} ms");
                // Only counts after the logging check, so the first pass is the one logged at
                // Info.
                CompletedPasses++;
            }
        }
    }
}
