using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // The client's store of the detailed map: the tiles its server last sent it, and the
    // textures each one has been drawn into. Only ever used on the game thread.
    internal static class DetailTiles
    {
        // How long a sent or changed tile takes to appear, against the unscaled clock.
        public const float FadeTime = 1.2f;

        // How much time drawing tiles' PNGs into textures may take a frame when the look is
        // being switched or recoloured.
        private const float RecolourAFrame = 0.004f;
        /// <summary>
        /// _frame is the frame the recolour budget was last reset in, and _spent is the seconds of
        /// capped decoding spent in it; TextureOf resets both once Time.frameCount moves on.
        /// </summary>
        private static int _frame;
        private static double _spent;

        /// <summary>
        /// Textures of tiles that have left the map, each fading out from the unscaled time in
        /// Since; Tick destroys each one once Fresh reaches 1. Put never leaves a key both here and
        /// in All.
        /// </summary>
        public static readonly Dictionary<long, (Texture2D Current, float Since)> Fading = new Dictionary<long, (Texture2D, float)>();

        /// <summary>
        /// The tiles shown on the map, by key. Each entry owns its Texture and Before, and those
        /// are destroyed when the tile is replaced or cleared.
        /// </summary>
        public static readonly Dictionary<long, Tile> All = new Dictionary<long, Tile>();

        // A tile the server has no detail of: remembered so that it is not asked for again.
        public static readonly HashSet<long> Empty = new HashSet<long>();

        // The game's own PNG decoder, looked up by name since the module it lives in is not
        // referenced directly.
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });

        // How far along its fade a change made at `since` is, from 0 to 1.
        public static float Fresh(float since) => Mathf.Clamp01((Time.unscaledTime - since) / FadeTime);

        /// <summary>
        /// Raised on every change to All, Empty or Fading, so a cached view can be compared against
        /// it to tell that it is stale.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Takes one tile from the server; a null or empty PNG marks it as having no detail. At
        /// most one older texture is kept for fading: the texture it was shown with, or else the
        /// one still fading out.
        /// </summary>
        public static void Put(long key, uint signature, byte[] png)
        {
            var now = Time.unscaledTime;
            Texture2D before = null;

            // The texture the tile was shown with so far stays, to be faded out under the new one.
            if (All.TryGetValue(key, out var had))
            {
                before = had.Texture;
                // A fade still in progress is cut short, so that only one texture ever fades under
                // the new one.
                if (had.Before != null)
                {
                    UnityEngine.Object.Destroy(had.Before);
                }
            }
            if (Fading.TryGetValue(key, out var fading))
            {
                if (before == null)
                {
                    before = fading.Current;
                }
                else
                {
                    // `before` was the now-faded-in texture; the still-fading one goes too.
                    UnityEngine.Object.Destroy(fading.Current);
                }
                Fading.Remove(key);
            }
            var empty = png == null || png.Length == 0;
            if (empty)
            {
                Empty.Add(key);
            }
            else
            {
                Empty.Remove(key);
            }
            if (empty || (signature & Detail.StyleMask) != Detail.Style)
            {
                // Gone back to nothing, or drawn another way than this version draws: the tile is
                // taken off the map, and what it was shown with fades away.
                All.Remove(key);
                if (before != null)
                {
                    Fading[key] = (before, now);
                }
            }
            else
            {
                // Texture starts out null and is decoded from the PNG on first use by TextureOf.
                All[key] = new Tile { Signature = signature, Png = png, Before = before, ChangedAt = now };
            }
            Version++;
        }

        // Finishes the fades that are due.
        public static void Tick()
        {
            // Before can be changed during this loop because Tile is a class, so the dictionary
            // itself is not modified.
            foreach (var tile in All.Values)
            {
                if (tile.Before != null && Fresh(tile.ChangedAt) >= 1f)
                {
                    UnityEngine.Object.Destroy(tile.Before);
                    tile.Before = null;
                }
            }
            if (Fading.Count == 0)
            {
                return;
            }
            // Due keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is enumerated. The list is only created when something is actually
            // due.
            List<long> done = null;
            foreach (var pair in Fading)
            {
                if (Fresh(pair.Value.Since) >= 1f)
                {
                    (done ?? (done = new List<long>())).Add(pair.Key);
                }
            }
            if (done == null)
            {
                return;
            }
            foreach (var key in done)
            {
                UnityEngine.Object.Destroy(Fading[key].Current);
                Fading.Remove(key);
            }
            // Only a finished fade-out changes Version; fade-ins finished in the loop above do
            // not.
            Version++;
        }

        // What each tile has been drawn with, or 0 for a tile that isn't here.
        public static uint SignatureOf(long key) => All.TryGetValue(key, out var tile) ? tile.Signature : 0;

        // The texture this tile is drawn with, decoded now if need be, and decoded again when the
        // map's look has changed since.
        public static Texture2D TextureOf(Tile tile)
        {
            var look = Plugin.Look;
            var redrawn = tile.Texture != null && tile.Look != look;
            // Nothing needs decoding when the texture matches the current look, or when there is
            // no PNG or no decoder. The caller then gets the existing texture, or null.
            if (!redrawn && (tile.Texture != null || tile.Png == null || LoadImage == null))
            {
                return tile.Texture;
            }
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                _spent = 0;
            }
            // Redrawing for a changed look and recolouring for the game's look are capped a frame,
            // so switching the look does not decode the whole map at once.
            var recolouring = redrawn || look == Plugin.MapLook.Game;
            // Over budget, the texture in the old look (or null) is returned, and the tile is
            // tried again on a later call. A first decode in a look other than the game's is not
            // capped.
            if (recolouring && _spent >= RecolourAFrame)
            {
                return tile.Texture;
            }
            double clock = Clock.Now;
            // A 2x2 placeholder that LoadImage resizes to the PNG. Clamp wrapping keeps bilinear
            // filtering from blending in the opposite edge.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var decoded = (bool)LoadImage.Invoke(null, new object[] { texture, tile.Png });
            if (decoded)
            {
                if (look == Plugin.MapLook.Game)
                {
                    var pixels = texture.GetPixels32();
                    GameColours.Recolour(pixels);
                    texture.SetPixels32(pixels);
                    texture.Apply();
                }
                // The old texture is only destroyed after the new one has decoded, so a PNG that
                // fails to decode leaves the tile as it was.
                if (tile.Texture != null)
                {
                    UnityEngine.Object.Destroy(tile.Texture);
                }
                tile.Texture = texture;
                tile.Look = look;
            }
            else
            {
                // Texture and Look stay unchanged on failure, so the decode is tried again on
                // every later call.
                UnityEngine.Object.Destroy(texture);
            }
            if (recolouring)
            {
                // Only capped work is counted against the budget.
                _spent += Clock.Now - clock;
            }
            return tile.Texture;
        }

        /// <summary>
        /// Destroys every texture the store owns before forgetting the tiles, so none of them
        /// outlive the store's entries.
        /// </summary>
        public static void Clear()
        {
            foreach (var tile in All.Values)
            {
                if (tile.Texture != null)
                {
                    UnityEngine.Object.Destroy(tile.Texture);
                }
                if (tile.Before != null)
                {
                    UnityEngine.Object.Destroy(tile.Before);
                }
            }
            All.Clear();
            Empty.Clear();
            foreach (var pair in Fading.Values)
            {
                UnityEngine.Object.Destroy(pair.Current);
            }
            Fading.Clear();
            Version++;
        }

        /// <summary>
        /// A class so that Tick and TextureOf can change an entry in place without writing it back
        /// into All.
        /// </summary>
        internal sealed class Tile
        {
            // The server's drawn signature, the PNG it sent, and the texture made from it in the
            // look it was made for.
            public uint Signature;
            public byte[] Png;
            public Texture2D Texture;
            public Plugin.MapLook Look;

            // The texture a change took away: kept until the new one has fully faded in, then
            // destroyed.
            public Texture2D Before;
            /// <summary>
            /// The unscaled time of the last change. Once Fresh(ChangedAt) reaches 1, Tick destroys
            /// Before.
            /// </summary>
            public float ChangedAt;
        }
    }
}
