/*
 * Adds host lines for trying out a shield plug-in by hand: pressing a key, having a creature hit
 * the local player, switching the reduce-flashing option, and reporting what the shield shows.
 * ShieldContent is a [Content] method that the host calls once at start-up. It registers the
 * staff, its status effect and bubble, a lightning hit prefab and three creatures, and it creates
 * the object whose Eye component watches every frame. Eye adds new arcs and bolts to public
 * counters, and ShieldLook reads those counters and then zeroes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.Host
{
    internal static partial class Lines
    {
        [Line("key", "key KEY: presses KEY (a Unity KeyCode name, e.g. Z)")]
        private static void Key(string[] words)
        {
            // Parsing ignores case, so "z" is read as KeyCode.Z. A missing or unparseable name
            // prints the usage and presses nothing.
            if (words.Length < 2 || !Enum.TryParse(words[1], true, out KeyCode key)) { Host.Say("usage: key KEY"); return; }
            StandIn.Press(key);
        }

        [Line("attack", "attack PREFAB: a creature of PREFAB (one near the player, else a new one beside them) hits the local player")]
        private static void Attack(string[] words)
        {
            Player player = Player.m_localPlayer;
            // With no argument, Greyling is used; it is one of the three creatures that
            // ShieldContent registers.
            string name = words.Length > 1 ? words[1] : "Greyling";
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // The prefab must carry a Character, so any registered prefab that is not a creature
            // is refused here.
            if (player == null || prefab == null || prefab.GetComponent<Character>() == null) { Host.Say("no local player, or no creature " + name); return; }
            // FindObjectsOfTypeAll also returns inactive objects. A creature qualifies when it is
            // alive, is not a player, its ZDO's prefab hash equals the name's stable hash and it
            // is within 10 m. A creature with no ZDO compares null with an int and is skipped. If
            // none qualifies, a new one is made 2 m along world +z, not toward where the player
            // faces.
            Character creature = Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => !(c is Player) && !c.IsDead()
                && c.GetComponent<ZNetView>().GetZDO()?.GetPrefab() == name.GetStableHashCode()
                && Vector3.Distance(c.transform.position, player.transform.position) < 10f)
                ?? UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            // The direction runs from the creature to the player and is normalised, so the hit
            // pushes the player away from its attacker.
            var hit = new HitData { m_point = player.GetCenterPoint(), m_dir = (player.transform.position - creature.transform.position).normalized };
            // Only 5 slash damage is set; every other damage type keeps its default.
            hit.m_damage.m_slash = 5f;
            hit.SetAttacker(creature);
            player.Damage(hit);
            // Both health values are printed after the hit, along with whether the creature is
            // staggering, so the effect on each side can be read from one line.
            Host.Say($"{name} hits {player.GetPlayerName()} ({player.GetHealth():0.#} health left): {name} has {creature.GetHealth():0.#} of {creature.GetMaxHealth():0.#} health"
                + (creature.IsStaggering() ? ", staggered" : ""));
        }

        [Line("reduceflashing", "reduceflashing on|off: the game's option Settings, Accessibility, reduce flashing lights")]
        private static void ReduceFlashing(string[] words)
        {
            // Only "on" in any case switches the option on; any other word, or no word at all,
            // switches it off.
            GameSettings.Settings.ReduceFlashingLights = words.Length > 1 && words[1].Equals("on", StringComparison.OrdinalIgnoreCase);
            Host.Say("reduce flashing lights: " + (GameSettings.Settings.ReduceFlashingLights ? "on" : "off"));
        }

        [Line("shield", "shield: the shield bubbles in sight, and the arcs and bolts seen since the last look")]
        private static void ShieldLook(string[] words)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                // The name has no slash, so Transform.Find searches only the player's direct
                // children. The bubble then counts as shown from its own activeSelf, not from its
                // parents' state.
                Transform body = p.transform.Find("BrasaVo_shield_bubble");
                bool shown = body != null && body.gameObject.activeSelf;
                Host.Say(p.GetPlayerName() + ": " + (!shown ? "no bubble"
                    : "bubble shown, " + (body.GetComponentsInChildren<ParticleSystem>(true).Any(s => s.isPlaying) ? "sparks playing" : "sparks still")));
            }
            Eye eye = Eye.Instance;
            // For each flash time t, this counts the flashes in [t, t+1) and keeps the largest
            // count. For example, flashes at 0.0, 0.4, 0.9 and 1.5 give counts 3, 2, 2 and 1, so
            // the result is 3. With no flashes, DefaultIfEmpty makes the result 0.
            int most = eye.Flashes.Select(t => eye.Flashes.Count(u => u >= t && u < t + 1f)).DefaultIfEmpty(0).Max();
            Host.Say($"seen in {Time.time - eye.Since:0.#} s: {eye.Arcs} arcs, {eye.Bolts} bolts ({eye.Lit} with a flash of light), at most {most} flashes in one second");
            // Zeroing the counters and restarting Since makes the next report cover only what
            // happens after this one.
            eye.Arcs = eye.Bolts = eye.Lit = 0;
            eye.Flashes.Clear();
            eye.Since = Time.time;
        }

        // What the screen shows of the shield, frame by frame: arcs as they light up, and bolts as they appear.
        private sealed class Eye : MonoBehaviour
        {
            /// <summary>
            /// Set in Awake; ShieldLook reads it without a null check, so ShieldContent must have
            /// run first.
            /// </summary>
            internal static Eye Instance;
            /// <summary>
            /// The Time.time of every newly lit arc and every newly seen bolt, in the order they
            /// were seen.
            /// </summary>
            internal readonly List<float> Flashes = new List<float>();
            internal int Arcs, Bolts, Lit;
            internal float Since;
            /// <summary>
            /// The instance ids of arcs lit in the previous frame; Update replaces the whole set
            /// each frame.
            /// </summary>
            private HashSet<int> _lit = new HashSet<int>();
            /// <summary>
            /// Every bolt id ever seen; this set is never cleared, so a bolt is counted once in its
            /// lifetime, even across looks.
            /// </summary>
            private readonly HashSet<int> _bolts = new HashSet<int>();

            private void Awake() => Instance = this;

            private void Update()
            {
                // The set is rebuilt from scratch, so an arc that goes dark and lights again
                // counts as a new flash.
                var lit = new HashSet<int>();
                foreach (LineRenderer line in Resources.FindObjectsOfTypeAll<LineRenderer>())
                {
                    int id = line.GetInstanceID();
                    // An arc counts as lit only while its renderer is enabled and its object is
                    // active in the hierarchy.
                    if (line.name == "BrasaVo_shield_arc" && line.enabled && line.gameObject.activeInHierarchy)
                    {
                        lit.Add(id);
                        if (!_lit.Contains(id)) { Arcs++; Flashes.Add(Time.time); }
                    }
                    else if (line.name == "BrasaVo_shield_bolt" && _bolts.Add(id))
                    {
                        Bolts++;
                        Flashes.Add(Time.time);
                        // A light is checked for only on the first frame the bolt is seen; a light
                        // added later does not raise Lit.
                        if (line.GetComponentInChildren<Light>() != null) Lit++;
                    }
                }
                _lit = lit;
            }
        }

        [Content]
        private static void ShieldContent(ObjectDB db, ZNetScene scene)
        {
            // This object is not the inactive main object, so its Eye's Awake sets Instance at
            // once.
            new GameObject("_ShieldEye").AddComponent<Eye>();

            // The staff shield: its cast puts up a status effect whose start effect is the blue bubble.
            GameObject bubble = ZNetScene.NewPrefab("vfx_StaffShield", typeof(MeshFilter), typeof(MeshRenderer));
            bubble.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "sphere", vertices = new[] { -Vector3.one, Vector3.one } };
            bubble.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/StaffShield")) { name = "staffshield" };
            // This child's ParticleSystem is what ShieldLook checks for isPlaying.
            new GameObject("sparks", typeof(ParticleSystem), typeof(ParticleSystemRenderer)).transform.SetParent(bubble.transform, false);
            SE_Shield se = ScriptableObject.CreateInstance<SE_Shield>();
            se.name = "Staff_shield";
            se.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = bubble } };
            db.m_StatusEffects.Add(se);
            GameObject staff = ZNetScene.NewPrefab("StaffShield", typeof(ItemDrop));
            // Casting the staff applies se, and se's start effect spawns the bubble.
            staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect = se;
            db.m_items.Add(staff);

            // This prefab goes only into the scene's prefab list, not into ObjectDB's items.
            scene.m_prefabs.Add(ZNetScene.NewPrefab("fx_chainlightning_hit", typeof(ZNetView), typeof(Light)));
            // Each creature gets its name as m_name and the given health, so Attack can find and
            // report them by that name.
            foreach ((string name, float health) in new[] { ("Greyling", 40f), ("Boar", 10f), ("Troll", 600f) })
            {
                GameObject creature = ZNetScene.NewPrefab(name, typeof(ZNetView), typeof(Character));
                creature.GetComponent<Character>().m_name = name;
                creature.GetComponent<Character>().m_health = health;
                scene.m_prefabs.Add(creature);
            }
        }
    }
}
