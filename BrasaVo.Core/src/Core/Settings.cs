/*
 * Keeps one registry of settings that features build from their BepInEx config entries, each
 * wrapped in a Setting<T> that decides which value is in play. A setting holds its local config
 * entry and, once a server value has been applied or chosen for the world, a remote value that
 * overrides the local one until cleared. All text input, whether from the chat, the server or kept
 * player values, goes through the same parser. Changed tells listeners when the value in play is
 * replaced. Every local edit is passed on to WorldSettings and WorldPlayerSettings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>A setting, seen without being sure of its type.</summary>
    public abstract class SettingBase
    {
        public string Feature { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        /// <summary>
        /// SetForWorld accepts only Server scope, while only Player-scoped settings are sent to the
        /// host and kept for each player.
        /// </summary>
        public Scope Scope { get; protected set; }

        /// <summary>Feature.Key. What to write in a file or type into the chat.</summary>
        public string FullName => Feature + "." + Key;

        /// <summary>The same without its feature's name. Enough to type into the chat when the key alone is unambiguous.</summary>
        public string ShortName => Feature.Replace("BrasaVo", "").Replace(" ", "") + "." + Key;

        /// <summary>True when the value in play comes from the server now, not from this computer's file.</summary>
        public bool IsRemote { get; internal set; }

        /// <summary>Current value, as the configuration prints it.</summary>
        public abstract string ValueText { get; }

        /// <summary>The value in this computer's file: what the local preference is.</summary>
        public abstract string LocalText { get; }

        /// <summary>What it would be if nothing were written.</summary>
        public abstract string DefaultText { get; }

        /// <summary>"true/false", a number, or the words to choose from - to show when someone asks.</summary>
        public abstract string TypeHint { get; }

        /// <summary>
        /// Parses text as the setting's type and, on success, makes it this computer's value; on
        /// failure the reason comes back in error.
        /// </summary>
        public abstract bool TrySetFromText(string text, out string error);

        /// <summary>
        /// Puts a server's value in play over the local one. Text that does not parse is logged and
        /// ignored.
        /// </summary>
        internal abstract void ApplyRemoteText(string text);
        internal abstract void ClearRemote();
    }

    /// <summary>
    /// A setting one feature owns.
    ///
    /// It says what it is, where it may be changed and, if it is agreed with a
    /// server, reads the agreed value from then on: the file between sessions,
    /// the server's value while it is joined.
    /// </summary>
    public sealed partial class Setting<T> : SettingBase
    {
        private readonly ConfigEntry<T> _entry;
        /// <summary>
        /// The server's value; it is read only while IsRemote is true.
        /// </summary>
        private T _remote;

        /// <summary>The value in play. Always read this, at the moment of use - never keep a copy.</summary>
        public T Value => IsRemote ? _remote : _entry.Value;

        /// <summary>Raised whenever Value becomes something different.</summary>
        public event Action<Setting<T>> Changed;

        internal Setting(string feature, string key, ConfigEntry<T> entry, Scope scope, string description)
        {
            Feature = feature;
            Key = key;
            // An explicit description wins, then the config entry's own, then an empty string.
            Description = description ?? entry.Description?.Description ?? "";
            Scope = scope;
            _entry = entry;

            // Runs whenever the config entry's value changes, by whatever path.
            entry.SettingChanged += (s, e) =>
            {
                // While the server's value is in play, the value in play does not change.
                if (!IsRemote) Raise();
                // Both modules hear every change to the local value, even while a remote value
                // hides it. WorldPlayerSettings sends Player-scoped changes on to the host.
                WorldSettings.LocalChanged(this);
                WorldPlayerSettings.LocalChanged(this);
            };
        }

        public override string ValueText => Format(Value);
        public override string LocalText => Format(_entry.Value);
        /// <summary>
        /// The entry's DefaultValue is untyped, so it is cast back to T.
        /// </summary>
        public override string DefaultText => Format((T)_entry.DefaultValue);

        public override string TypeHint => Describe(typeof(T));

        /// <summary>Changes this computer's own preference and puts it in play instead of any agreed value.</summary>
        public override bool TrySetFromText(string text, out string error)
        {
            if (!TryParse(text, out T value, out error)) return false;
            // A local edit drops any remote value, so the local value is in play from here on.
            IsRemote = false;
            // A new value raises Changed through the entry's own handler; an unchanged one, here.
            T before = _entry.Value;
            _entry.Value = value;
            // Either way Changed is raised exactly once. This also covers a remote value that was
            // just dropped for an equal local one.
            if (EqualityComparer<T>.Default.Equals(before, _entry.Value)) Raise();
            error = null;
            return true;
        }

        /// <summary>
        /// Chooses the value for the current world, from this computer, and
        /// sends it to everyone. Returns false for a setting that may not be
        /// chosen this way, or for text that is not a value.
        /// </summary>
        public bool SetForWorld(string text)
        {
            // Only Server-scoped settings qualify, and only while WorldSettings reports an active
            // world.
            if (Scope != Scope.Server || !WorldSettings.Active) return false;
            if (!TryParse(text, out T value, out _)) return false;
            // Moving off the local value always counts as a change, even to an equal value. A
            // remote value set to the same value again raises nothing, but
            // ConfigSync.BroadcastValues is still called.
            bool changed = !IsRemote || !EqualityComparer<T>.Default.Equals(_remote, value);
            _remote = value;
            IsRemote = true;
            if (changed) Raise();
            ConfigSync.BroadcastValues();
            return true;
        }

        internal override void ApplyRemoteText(string text)
        {
            if (!TryParse(text, out T value, out string error))
            {
                CorePlugin.Log.LogWarning("Ignoring bad value for " + FullName + " from server: " + error);
                return;
            }
            // Same rule as SetForWorld: moving off the local value always counts as a change.
            bool changed = !IsRemote || !EqualityComparer<T>.Default.Equals(_remote, value);
            _remote = value;
            IsRemote = true;
            if (changed) Raise();
        }

        internal override void ClearRemote()
        {
            // Nothing happens when the local value is already in play, so Changed is not raised.
            if (!IsRemote) return;
            IsRemote = false;
            // Raised even when the local value equals the remote one just dropped.
            Raise();
        }

        private void Raise()
        {
            // A throwing listener is logged, so the setter that caused the change still finishes.
            // Handlers after the one that threw in the invocation list do not run.
            try
            {
                Changed?.Invoke(this);
            }
            catch (Exception e)
            {
                CorePlugin.Log.LogError($"{FullName} change handler failed: {e}");
            }
        }

        private static bool TryParse(string text, out T value, out string error)
        {
            value = default;
            error = null;
            // Null reads as empty and surrounding spaces are dropped, so " true " parses.
            text = (text ?? "").Trim();
            Type t = typeof(T);
            // T is tested in a fixed order. The (T)(object) casts move each parsed value into the
            // generic type.
            try
            {
                if (t == typeof(bool))
                {
                    // Booleans also accept 1 and 0; case is ignored for the words.
                    if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1") { value = (T)(object)true; return true; }
                    if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0") { value = (T)(object)false; return true; }
                    error = "expected true or false"; return false;
                }
                if (t == typeof(int))
                {
                    // The invariant culture is used, so the decimal separator is always a dot:
                    // "1.5" parses as a float, "1,5" does not.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                    { error = "expected a whole number"; return false; }
                    value = (T)(object)i; return true;
                }
                if (t == typeof(float))
                {
                    if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    { error = "expected a number"; return false; }
                    value = (T)(object)f; return true;
                }
                if (t.IsEnum)
                {
                    // Names match without regard to case. Numeric text such as "2" is refused,
                    // because only names are compared.
                    foreach (string name in Enum.GetNames(t))
                        if (name.Equals(text, StringComparison.OrdinalIgnoreCase)) { value = (T)Enum.Parse(t, name); return true; }
                    error = "expected one of: " + string.Join(", ", Enum.GetNames(t));
                    return false;
                }
                // Strings take the trimmed text as it is, including an empty one.
                if (t == typeof(string)) { value = (T)(object)text; return true; }
                // A setting of any other type can be registered but never set from text.
                error = "unsupported setting type " + t.Name;
                return false;
            }
            catch (Exception e)
            {
                // Unexpected exceptions become the error message instead of propagating.
                error = e.Message;
                return false;
            }
        }

        private static string Describe(Type t)
        {
            if (t == typeof(bool)) return "true/false";
            if (t == typeof(int)) return "whole number";
            if (t == typeof(float)) return "number";
            // Enum hints are the value names joined by "|".
            if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
            return "text";
        }
    }

    /// <summary>Every setting any plugin registered, by its full name.</summary>
    public static class Settings
    {
        /// <summary>
        /// Keys ignore case, so "a.b" and "A.B" name one setting.
        /// </summary>
        private static readonly Dictionary<string, SettingBase> All =
            new Dictionary<string, SettingBase>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a setting a feature owns, under the feature's name and the entry's key.</summary>
        public static Setting<T> Register<T>(string feature, ConfigEntry<T> entry, Scope scope = Scope.Server, string description = null)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            var setting = new Setting<T>(feature, entry.Definition.Key, entry, scope, description);
            // A second registration of the same full name is logged and replaces the first, which
            // is then no longer found by name.
            if (All.ContainsKey(setting.FullName))
                CorePlugin.Log.LogWarning("Setting registered twice: " + setting.FullName);
            All[setting.FullName] = setting;
            return setting;
        }

        /// <summary>
        /// Sorted by full name, ignoring case, each time it is enumerated.
        /// </summary>
        public static IEnumerable<SettingBase> Known => All.Values.OrderBy(s => s.FullName, StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<SettingBase> ServerOwned
            => Known.Where(s => s.Scope == Scope.Server);

        public static SettingBase Find(string fullName)
        {
            // Tries the exact full name, then the short name, then the bare key. The last two
            // succeed only when exactly one setting matches, so an ambiguous key yields null, as
            // does a null name.
            if (All.TryGetValue(fullName ?? "", out SettingBase s)) return s;
            // The feature's own name may be left out, like a command's plugin prefix.
            var byShort = All.Values.Where(x => string.Equals(x.ShortName, fullName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byShort.Count == 1) return byShort[0];
            var byKey = All.Values.Where(x => string.Equals(x.Key, fullName, StringComparison.OrdinalIgnoreCase)).ToList();
            return byKey.Count == 1 ? byKey[0] : null;
        }

        public static IEnumerable<string> Names => Known.Select(s => s.FullName);

        /// <summary>
        /// Puts every local value back in play; only settings that were remote raise Changed.
        /// </summary>
        internal static void ClearRemoteValues()
        {
            foreach (SettingBase s in All.Values) s.ClearRemote();
        }
    }
}
