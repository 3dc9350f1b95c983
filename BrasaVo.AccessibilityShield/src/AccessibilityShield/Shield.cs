using BrasaVo.Core;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.AccessibilityShield
{
    // The local player's shield: raised and lowered on the key, kept in the player's ZDO for
    // the others' bubbles, and striking back at a creature that attacks it.
    internal static class Shield
    {
        public static readonly int UpKey = "BrasaVo_shield_up".GetStableHashCode();

        public static bool Up { get; private set; }

        public static void Poll(Player player)
        {
            if (!Input.GetKeyDown(ShieldPlugin.Key.Value)) return;
            if (Up) { Up = false; Tell(player, "brasavo_shield_down"); }
            else
            {
                Access.Verdict verdict = Access.Now(player);
                if (verdict == Access.Verdict.NotHere) { Tell(player, "brasavo_shield_nothere"); return; }
                if (verdict == Access.Verdict.NotAllowed) { Tell(player, "brasavo_shield_notallowed"); return; }
                if (verdict != Access.Verdict.Allowed) return;
                Up = true;
                Tell(player, "brasavo_shield_up");
            }
            Apply(player, resend: true);
        }

        // Lowers a shield the list no longer allows, and, with resend, writes the state into
        // the player's ZDO even when it looks the same there.
        public static void Apply(Player player, bool resend)
        {
            if (Up && Access.Now(player) != Access.Verdict.Allowed)
            {
                Up = false;
                Tell(player, "brasavo_shield_lowered");
            }
            if (player == null) return;
            Dress(player);
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (resend || zdo.GetBool(UpKey, false) != Up) zdo.Set(UpKey, Up);
        }

        // Once a second: a dead player's shield goes, and every player whose shield is up
        // (the others' read from their ZDO) gets a bubble.
        public static void Keep(Player player)
        {
            if (Up && player.IsDead()) Up = false;
            Apply(player, resend: false);
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == player) continue;
                ZNetView nview = other.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(UpKey, false)) Dress(other);
            }
        }

        public static void Forget() => Up = false;

        private static void Dress(Player player)
        {
            if ((player != Player.m_localPlayer || Up) && player.GetComponent<Bubble>() == null)
                player.gameObject.AddComponent<Bubble>();
        }

        private static void Tell(Player player, string key)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, Texts.Get(key));
        }

        // The bolt: a share of the creature's maximum health as lightning, a stagger, and the
        // bolt drawn for everybody.
        internal static void Strike(Player player, Character attacker)
        {
            Vector3 from = player.GetCenterPoint(), to = attacker.GetCenterPoint();
            Vector3 dir = (to - from).normalized;
            int percent = Mathf.Clamp(ShieldPlugin.LightningPercent.Value, 0, 100);
            if (percent > 0)
            {
                HitData hit = new HitData { m_point = to, m_dir = dir };
                hit.m_damage.m_lightning = attacker.GetMaxHealth() * percent / 100f;
                hit.SetAttacker(player);
                attacker.Damage(hit);
            }
            attacker.Stagger(dir);
            Bolts.Broadcast(from, to);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Attacked
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                if (!Up || __instance != Player.m_localPlayer || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker is Player || attacker.IsDead()) return;
                try { Strike(Player.m_localPlayer, attacker); }
                catch (System.Exception ex) { ShieldPlugin.LogOnce("strike: " + ex); }
            }
        }
    }
}
