using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrasaVo.Cartographer
{
    // One detail tile on this machine, as the client sees it.
    //   Png:    the tile as a PNG, from which its texture is made;
    //   Before: the texture this one replaced, which a fade is still showing beneath it.
    internal static class DetailTiles
    {
        internal sealed class Tile
        {
            /// <summary>
            /// Zero is what SignatureOf returns for a tile this machine lacks, and what the server
            /// sends for a tile it has nothing for.
            /// </summary>
            public uint Signature;
            public byte[] Png;
            public Texture2D Texture;
            public Plugin.MapLook Look;
            public Texture2D Before;
            public float ChangedAt;
        }

        /// <summary>
        /// Seconds a fade lasts; Fresh reaches 1 this long after the change, and Tick only then
        /// destroys what was beneath.
        /// </summary>
        public const float FadeTime = 1.2f;
        /// <summary>
        /// Seconds of paid texture making allowed in one frame. Once spent, TextureOf hands back
        /// the old texture (or null) and tries again a later frame.
        /// </summary>
        private const float RecolourAFrame = 0.004f;

        private static int _frame;
        private static float _spent;

        // How new a thing is, from 0 to 1.
        public static float Fresh(float since)
        {
            // Unscaled time, so a paused or slowed game still finishes its fades. A since in the
            // future clamps to 0.
            return Mathf.Clamp01((Time.unscaledTime - since) / FadeTime);
        }

        // Bumped whenever what the map should show changes: a tile is put, a fade finishes, or
        // the whole set is emptied.
        public static int Version { get; private set; }

        // Tiles that went away, still fading out, keyed by tile so that one being put up again
        // can take its texture back.
        public static readonly Dictionary<long, ValueTuple<Texture2D, float>> Fading = new Dictionary<long, ValueTuple<Texture2D, float>>();

        /// <summary>
        /// Only tiles that can be drawn are kept here; a key is in at most one of All and Empty.
        /// </summary>
        public static readonly Dictionary<long, Tile> All = new Dictionary<long, Tile>();
        /// <summary>
        /// Tiles answered as empty, remembered so that DetailAsker does not ask for them again.
        /// </summary>
        public static readonly HashSet<long> Empty = new HashSet<long>();

        // LoadImage, found at run time rather than referenced, so that a missing
        // UnityEngine.ImageConversionModule does not take the whole class down with it.
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });

        // Sets one tile from a PNG; an empty PNG marks the tile empty. What was shown before
        // fades out underneath.
        public static void Put(long key, uint signature, byte[] png)
        {
            float now = Time.unscaledTime;
            Texture2D before = null;

            Tile old;
            if (All.TryGetValue(key, out old))
            {
                // If the tile was replaced twice within one fade, the older Before is destroyed at
                // once and only the latest one fades.
                before = old.Texture;   // still showing, underneath the fade that replaces it
                if (old.Before != null)
                {
                    Object.Destroy(old.Before);
                }
            }
            ValueTuple<Texture2D, float> fading;
            if (Fading.TryGetValue(key, out fading))
            {
                // A tile coming back while its last texture is fading out takes that texture up
                // again as its Before; if it already has one, the faded one is let go.
                if (before == null)
                {
                    before = fading.Item1;
                }
                else
                {
                    Object.Destroy(fading.Item1);
                }
                Fading.Remove(key);
            }

            // Null and zero-length bytes both count as empty, matching the server's empty answer
            // for a tile it has nothing for.
            bool vanished = png == null || png.Length == 0;
            if (vanished)
            {
                Empty.Add(key);
            }
            else
            {
                Empty.Remove(key);
            }

            // Only a signature whose low byte is 20 is kept as a drawable tile; any other goes the
            // same way as an empty one, fading out what was there.
            if (vanished || (signature & 0xFF) != 20)
            {
                All.Remove(key);
                if (before != null)
                {
                    Fading[key] = new ValueTuple<Texture2D, float>(before, now);
                }
            }
            else
            {
                // Texture is left null here and made lazily by TextureOf, so a burst of arrivals
                // does not decode every PNG in one frame.
                All[key] = new Tile { Signature = signature, Png = png, Before = before, ChangedAt = now };
            }
            Version++;
        }

        // Called once a frame: finishes what has faded and lets go of what a fade was showing.
        public static void Tick()
        {
            bool changed = false;

            foreach (Tile tile in All.Values)
            {
                // Only the texture underneath is let go; the tile itself stays, and Version is not
                // bumped for it.
                if (tile.Before != null && Fresh(tile.ChangedAt) >= 1f)
                {
                    Object.Destroy(tile.Before);
                    tile.Before = null;
                }
            }
            if (Fading.Count > 0)
            {
                List<long> finished = null;
                foreach (KeyValuePair<long, ValueTuple<Texture2D, float>> pair in Fading)
                {
                    if (Fresh(pair.Value.Item2) >= 1f)
                    {
                        (finished ?? (finished = new List<long>())).Add(pair.Key);
                    }
                }
                if (finished != null)
                {
                    foreach (long key in finished)
                    {
                        Object.Destroy(Fading[key].Item1);
                        Fading.Remove(key);
                    }
                    changed = true;
                }
            }
            if (changed)
            {
                Version++;
            }
        }

        // The signature of a tile this machine has - 0 if it has none.
        public static uint SignatureOf(long key)
        {
            Tile tile;
            return All.TryGetValue(key, out tile) ? tile.Signature : 0;
        }

        // The texture a tile is drawn with, made the first time it is needed and remade when
        // the look changes; recolouring is held to a few milliseconds a frame.
        public static Texture2D TextureOf(Tile tile)
        {
            Plugin.MapLook look = Plugin.Look;
            // A texture made for another look has to be remade, even though the old one can still
            // be returned meanwhile.
            bool wrong = tile.Texture != null && tile.Look != look;
            if (!wrong)
            {
                // Without ImageConversionModule no texture is ever made and the tile draws as
                // whatever Texture holds, which stays null.
                if (tile.Texture != null || tile.Png == null || LoadImage == null)
                {
                    return tile.Texture;
                }
            }

            // The per-frame budget is reset on the first call of each frame.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                _spent = 0f;
            }
            // Only a remake or a recolour for the Game look counts against the budget; a plain
            // first decode is always done at once.
            bool paid = wrong || look == Plugin.MapLook.Game;
            if (paid && _spent >= RecolourAFrame)
            {
                return tile.Texture;
            }

            float before = Time.realtimeSinceStartup;
            Texture2D made = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            made.filterMode = FilterMode.Bilinear;
            made.wrapMode = TextureWrapMode.Clamp;
            // If the decode fails, the tile keeps its old texture and look, so the same PNG is
            // tried again next time it is needed.
            if ((bool)LoadImage.Invoke(null, new object[] { made, tile.Png }))
            {
                if (look == Plugin.MapLook.Game)
                {
                    Color32[] pixels = made.GetPixels32();
                    GameColours.Recolour(pixels);
                    made.SetPixels32(pixels);
                    made.Apply();
                }
                if (tile.Texture != null)
                {
                    // The old texture is only destroyed once the new one decoded, so a tile never
                    // goes blank during a remake.
                    Object.Destroy(tile.Texture);
                }
                tile.Texture = made;
                tile.Look = look;
            }
            else
            {
                Object.Destroy(made);
            }
            if (paid)
            {
                _spent += Time.realtimeSinceStartup - before;
            }
            return tile.Texture;
        }

        // Forgets everything, destroying what was made.
        public static void Clear()
        {
            foreach (Tile tile in All.Values)
            {
                if (tile.Texture != null)
                {
                    Object.Destroy(tile.Texture);
                }
                if (tile.Before != null)
                {
                    Object.Destroy(tile.Before);
                }
            }
            All.Clear();
            Empty.Clear();
            foreach (ValueTuple<Texture2D, float> fading in Fading.Values)
            {
                Object.Destroy(fading.Item1);
            }
            Fading.Clear();
            Version++;
        }
    }
}
