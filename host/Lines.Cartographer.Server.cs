/*
 * Sets up the prefabs the Cartographer server marks and gives text commands that build, move,
 * fill, empty or destroy those objects, then print what the server keeps.
 * CartographerServerContent registers each prefab through Thing or Piece, which reuse a prefab
 * already in the scene's list or add a new one and attach only the components it lacks. Each
 * command gets its words with the command name at index 0, reads coordinates through Point, finds
 * existing objects through Nearest and reports through Host.Say. The last commands call Client and
 * Net directly as a player's Cartographer would, while marks and wisps read back what Server
 * holds.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVo.Cartographer;
using UnityEngine;

namespace BrasaVo.Host
{
    // What the Cartographer's server marks on its own: portals, boats, graves, homes, ore, lore runestones; and,
    // for as long as the player side does not run here, what a player's Cartographer reports, through its own classes.
    internal static partial class Lines
    {
        [Content]
        private static void CartographerServerContent(ObjectDB db, ZNetScene scene)
        {
            Piece(scene, "portal_wood", typeof(WearNTear), typeof(TeleportWorld));
            foreach (string boat in new[] { "Raft", "Karve", "VikingShip" }) Thing(scene, boat, typeof(Ship));
            Thing(scene, "Player_tombstone", typeof(Container), typeof(TombStone));
            GameObject fire = Piece(scene, "fire_pit", typeof(WearNTear), typeof(Fireplace));
            // The search includes inactive children, so a heat area already present, even
            // disabled, is kept and a second one is never added when this runs again.
            if (fire.GetComponentInChildren<EffectArea>(true) == null)
            {
                var heat = new GameObject("heat", typeof(EffectArea));
                heat.transform.SetParent(fire.transform, false);
                heat.GetComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.PlayerBase;
            }
            Piece(scene, "wood_wall", typeof(WearNTear));
            GameObject broken = Thing(scene, "rock4_copper_frac", typeof(MineRock5));
            // The copper rock's Destructible points at the fractured prefab, which DestroyNear
            // reads to leave rock4_copper_frac where the rock stood.
            Thing(scene, "rock4_copper", typeof(Destructible)).GetComponent<Destructible>().m_spawnWhenDestroyed = broken;
            Thing(scene, "MineRock_Tin", typeof(MineRock));
        }

        /// <summary>
        /// Looks the prefab up by exact name and appends a new one only when none exists. ZNetView
        /// is put ahead of the requested components, so every prefab registered here has one, and
        /// components already present are skipped, which makes repeated calls harmless.
        /// </summary>
        private static GameObject Thing(ZNetScene scene, string name, params System.Type[] components)
        {
            GameObject prefab = scene.m_prefabs.Find(p => p.name == name);
            if (prefab == null) scene.m_prefabs.Add(prefab = ZNetScene.NewPrefab(name));
            foreach (System.Type t in new[] { typeof(ZNetView) }.Concat(components))
                if (prefab.GetComponent(t) == null) prefab.AddComponent(t);
            return prefab;
        }

        /// <summary>
        /// Falls back to 1 when there is no local player, so pieces built on a server without one
        /// still get a creator ID.
        /// </summary>
        private static long Builder => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 1L;

        private static GameObject Put(string prefab, Vector3 at)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>
        /// Reuses the portal_wood nearest the point when it stands within 2 units horizontally;
        /// otherwise a new portal is built there and credited to Builder.
        /// </summary>
        [Line("portal", "portal X Z [TAG]: builds a portal at X Z with that tag, or gives the portal standing there the tag")]
        private static void Portal(string[] words)
        {
            Vector3 at = Point(words, 1);
            TeleportWorld portal = Nearest<TeleportWorld>("portal_wood", at);
            if (portal == null || Utils.DistanceXZ(portal.transform.position, at) > 2f)
            {
                portal = Put("portal_wood", at).GetComponent<TeleportWorld>();
                portal.GetComponent<Piece>().SetCreator(Builder);
            }
            // Every word after X Z is part of the tag: "portal 10 20 home base" gives "home base",
            // and with no extra words the tag is empty.
            string tag = string.Join(" ", words.Skip(3));
            // Ownership is claimed first so this peer owns the ZDO when the tag is written to it.
            portal.GetComponent<ZNetView>().ClaimOwnership();
            portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
            Host.Say("portal at " + At(portal.transform.position) + " tagged '" + tag + "'");
        }

        [Line("spawn", "spawn PREFAB X Z: a PREFAB is at X Z (a boat: Raft, Karve, VikingShip; ore: rock4_copper, MineRock_Tin)")]
        private static void Spawn(string[] words)
        {
            // Without X Z, Point falls back to the local player's position.
            Put(words[1], Point(words, 2));
            Host.Say(words[1] + " at " + At(Point(words, 2)));
        }

        [Line("sail", "sail PREFAB X Z: the PREFAB boat sails to X Z")]
        private static void Sail(string[] words)
        {
            // The search starts from the world origin, so with several boats of one kind the one
            // nearest (0, 0) is moved; y becomes 0.
            Ship ship = Nearest<Ship>(words[1], Vector3.zero);
            if (ship == null) { Host.Say("no " + words[1] + " here"); return; }
            ship.GetComponent<ZNetView>().ClaimOwnership();
            ship.transform.position = Point(words, 2);
            Host.Say(words[1] + " sailed to " + At(ship.transform.position));
        }

        [Line("grave", "grave NAME X Z ITEM COUNT [ITEM COUNT]...: NAME died at X Z; their grave holds those items")]
        private static void Grave(string[] words)
        {
            // The ZDO gets the owner's name and the death point, and the container is filled
            // before Save writes it out.
            Vector3 at = Point(words, 2);
            GameObject grave = Put("Player_tombstone", at);
            ZDO zdo = grave.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_ownerName, words[1]);
            zdo.Set(ZDOVars.s_spawnPoint, at);
            Container box = grave.GetComponent<Container>();
            // Items come in ITEM COUNT pairs from index 4; a trailing word without a count is
            // ignored. "grave Ann 5 7 Wood 10 Stone 3" holds Wood x10 and Stone x3.
            for (int i = 4; i + 1 < words.Length; i += 2)
                box.GetInventory().AddItem(words[i], int.Parse(words[i + 1]), 1, 0, 0L, "", new Vector2i(-1, -1), false, true, false);
            box.Save();
            Host.Say(words[1] + "'s grave at " + At(at) + ": " + Contents(box.GetInventory()));
        }

        [Line("emptygrave", "emptygrave X Z: everything is taken out of the grave nearest X Z")]
        private static void EmptyGrave(string[] words)
        {
            TombStone grave = Nearest<TombStone>("Player_tombstone", Point(words, 1));
            if (grave == null) { Host.Say("no grave here"); return; }
            Container box = grave.GetComponent<Container>();
            box.GetComponent<ZNetView>().ClaimOwnership();
            // The items are copied to a list first because RemoveItem changes the inventory being
            // walked.
            foreach (ItemDrop.ItemData item in box.GetInventory().GetAllItems().ToList()) box.GetInventory().RemoveItem(item);
            box.Save();
            Host.Say("the grave at " + At(grave.transform.position) + " is empty");
        }

        [Line("hearth", "hearth X Z N [by PLAYERID]: a fire_pit at X Z with N wood_wall built round it")]
        private static void Hearth(string[] words)
        {
            Vector3 at = Point(words, 1);
            // "by" at index 0 would be the command word, so only later positions count; the
            // creator ID is the word after it.
            int n = int.Parse(words[3]), by = System.Array.IndexOf(words, "by");
            long creator = by > 0 ? long.Parse(words[by + 1]) : Builder;
            Put("fire_pit", at).GetComponent<Piece>().SetCreator(creator);
            // Walls stand evenly on a circle of radius 4: for n = 4 the angles are 0, π/2, π and
            // 3π/2, giving offsets (4, 0), (0, 4), (-4, 0) and (0, -4). With n = 0 the loop never
            // runs.
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                Put("wood_wall", at + new Vector3(Mathf.Cos(a) * 4f, 0f, Mathf.Sin(a) * 4f)).GetComponent<Piece>().SetCreator(creator);
            }
            Host.Say("a fire at " + At(at) + " with " + n + " walls round it, built by " + creator);
        }

        [Line("location", "location NAME X Z: the world has the location NAME at X Z (a lore runestone: Runestone_Meadows)")]
        private static void PlaceLocation(string[] words)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // The location kind is matched by prefab name and added once; the instance map is
            // keyed by zone, so a second location in the same zone replaces the first.
            ZoneLocation kind = zones.m_locations.Find(l => l.m_prefabName == words[1]);
            if (kind == null) zones.m_locations.Add(kind = new ZoneLocation { m_prefabName = words[1] });
            Vector3 at = Point(words, 2);
            zones.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance { m_location = kind, m_position = at };
            Host.Say(words[1] + " at " + At(at));
        }

        [Line("destroy", "destroy PREFAB X Z: the PREFAB nearest X Z is destroyed (mined, broken, caught); what it breaks into is left in its place")]
        private static void DestroyNear(string[] words)
        {
            Vector3 at = Point(words, 2);
            // Searches every ZDO, loaded or not, by the stable hash of the prefab name and takes
            // the one horizontally nearest the point.
            ZDO zdo = ZDOMan.instance.All.Where(z => z.GetPrefab() == words[1].GetStableHashCode())
                .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).FirstOrDefault();
            if (zdo == null) { Host.Say("no " + words[1] + " here"); return; }
            // What the object breaks into is read from the prefab's Destructible, which for
            // rock4_copper is rock4_copper_frac as linked in the content setup.
            Destructible breaks = ZNetScene.instance.GetPrefab(words[1])?.GetComponent<Destructible>();
            GameObject rest = breaks != null ? breaks.m_spawnWhenDestroyed : null;
            // The point is moved to the object's own position so the remains appear exactly where
            // it was.
            at = zdo.GetPosition();
            // A loaded object is destroyed through the scene; one without an instance has only its
            // ZDO removed.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
            if (rest != null) Object.Instantiate(rest, at, Quaternion.identity);
            Host.Say(words[1] + " at " + At(at) + " destroyed" + (rest != null ? "; " + rest.name + " left in its place" : ""));
        }

        [Line("goto", "goto X Z: the local player goes to X Z")]
        private static void Goto(string[] words)
        {
            if (Player.m_localPlayer == null) { Host.Say("no local player"); return; }
            Player.m_localPlayer.transform.position = Point(words, 1);
            Host.Say(Player.m_localPlayer.GetPlayerName() + " is at " + At(Point(words, 1)));
        }

        [Line("marks", "marks [player]: the server's shared marks and explored pixels (with 'player': the player's copy)")]
        private static void Marks(string[] words)
        {
            // Any second word switches to the player's copy, not only "player".
            bool player = words.Length > 1;
            IEnumerable<Pin> pins = player ? Client.Pins.All : Server.All;
            // The player's explored count tests every pixel of the Size × Size fog grid with Has;
            // the server's count is the number of pixels ExploredPixels yields.
            int explored = player ? Enumerable.Range(0, Client.Fog.Size * Client.Fog.Size).Count(Client.Fog.Has) : Server.ExploredPixels().Count();
            Host.Say((player ? "the player sees " : "the server keeps ") + pins.Count() + " marks, " + explored + " pixels explored");
            foreach (Pin p in pins.OrderBy(p => p.Id))
                Host.Say($"  mark {p.Id} {p.Kind} {p.Source} at {At(p.Pos)}" + (p.Label != "" ? $" '{p.Label}'" : "") + (p.Count > 0 ? " count " + p.Count : "")
                    + (p.Crossed ? " crossed" : "") + (p.MinedOut ? " mined-out" : "") + ((player ? Client.Hidden.Contains(p.Id) : p.Hidden) ? " hidden" : ""));
        }

        [Line("wisps", "wisps: the red wisps the server keeps, by the lore runestone they gather at")]
        private static void Wisps(string[] words)
        {
            // IDs whose ZDO no longer exists are dropped; a wisp with no stored stone position
            // groups under (0, 0).
            var wisps = Server.RedWisps.Select(id => ZDOMan.instance.GetZDO(id)).Where(z => z != null).ToList();
            Host.Say(wisps.Count + " red wisps");
            foreach (var stone in wisps.GroupBy(z => z.GetVec3(ServerWork.StoneKey, Vector3.zero)))
                Host.Say($"  {stone.Count()} by the stone at {At(stone.Key)}, {stone.Count(z => z.GetBool(ZDOVars.s_picked))} caught");
        }

        [Line("find", "find KIND SOURCE X Z [COUNT]: the player's Cartographer reports a find (a patch of COUNT pieces)")]
        private static void Find(string[] words)
        {
            // COUNT is optional and defaults to 0; no ZDO is attached, and a false result is
            // reported as the find being already marked.
            bool sent = Client.Propose(words[1], words[2], Point(words, 3), ZDOID.None, words.Length > 5 ? int.Parse(words[5]) : 0);
            Host.Say(sent ? "reported " + words[1] : "already marked: " + words[1]);
        }

        [Line("explore", "explore X Z R: the player's Cartographer reports the map explored within R of X Z")]
        private static void Explore(string[] words)
        {
            Client.Explore(Point(words, 1), Number(words[3]));
            Host.Say("explored round " + At(Point(words, 1)));
        }

        /// <summary>
        /// Only the ID crosses the mark off; any third word passes false and puts it back.
        /// </summary>
        [Line("crossoff", "crossoff ID [off]: the player crosses mark ID off (or back on) for everyone")]
        private static void CrossOff(string[] words) => Net.Cross(int.Parse(words[1]), words.Length < 3);

        [Line("rename", "rename ID TEXT: the player names mark ID for everyone")]
        private static void Rename(string[] words) => Net.Label(int.Parse(words[1]), string.Join(" ", words.Skip(2)));

        /// <summary>
        /// As with crossoff, any third word passes false and shows the mark again.
        /// </summary>
        [Line("hidemark", "hidemark ID [off]: the player hides mark ID from everyone's map (or shows it again)")]
        private static void HideMark(string[] words) => Net.Hide(int.Parse(words[1]), words.Length < 3);
    }
}
