using System;
using UnityEngine;

namespace BrasaVo.AccessibilityShield
{
    // Who gets the shield: a list of names or user ids separated by commas,
    // semicolons or lines. An empty entry, '-' or 'none' matches nobody.
    // Matched on name or on the UserId, with or without its Steam_ prefix.
    internal static class Access
    {
        /// <summary>
        /// NotInWorld covers both "no local player or config yet" and the Off and Rumble roles, so
        /// callers cannot tell those apart.
        /// </summary>
        public enum Verdict { NotInWorld, NotHere, NotAllowed, Allowed }

        public static Verdict Now(Player player)
        {
            if (player == null || player != Player.m_localPlayer || ShieldPlugin.AllowedPlayers == null)
                return Verdict.NotInWorld;
            if (BrasaVo.Core.CorePlugin.Role == BrasaVo.Core.Role.Off
                || BrasaVo.Core.CorePlugin.Role == BrasaVo.Core.Role.Rumble)
                return Verdict.NotInWorld;
            // A remote client only honours the list when the setting is the one synced from the
            // server; a local copy gives NotHere.
            if (BrasaVo.Core.CorePlugin.IsRemoteClient && !ShieldPlugin.AllowedPlayers.IsRemote)
                return Verdict.NotHere;
            if (!Matches(ShieldPlugin.AllowedPlayers.Value, player.GetPlayerName(), LocalId()))
                return Verdict.NotAllowed;
            return Verdict.Allowed;
        }

        public static bool Matches(string list, string name, string id)
        {
            name = (name ?? "").Trim();
            id = (id ?? "").Trim();
            foreach (string raw in (list ?? "").Split(new[] { ',', ';', '\n', '\r' }))
            {
                // Quotes are stripped after trimming, so an entry written as "Name" or 'Name'
                // matches too.
                string want = raw.Trim().Trim('"', '\'').Trim();
                if (want.Length == 0 || want == "-" || want.Equals("none", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Names and full ids compare ignoring case, but the bare id after Steam_ compares
                // exactly.
                if (name.Length > 0 && want.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
                if (id.Length > 0 && want.Equals(id, StringComparison.OrdinalIgnoreCase)) return true;
                // With id "Steam_123", the entry "123" matches; an id of just "Steam_" is skipped
                // by the length check.
                if (id.StartsWith(SteamPrefix, StringComparison.OrdinalIgnoreCase)
                    && id.Length > SteamPrefix.Length
                    && want.Equals(id.Substring(SteamPrefix.Length), StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private const string SteamPrefix = "Steam_";

        private static string LocalId()
        {
            // the local user may not be known yet, so the id can throw.
            try { return Game.instance != null ? UserInfo.GetLocalUser().UserId.ToString() : ""; }
            catch (Exception) { return ""; }
        }
    }
}
