// Stand-in for the game: what the Cartographer's player side acts on besides Cartographer.cs: items copied
// whole with their prefab, picking a pickable, the demister's ball that clears the mist, and the locations the
// zones round the local player bring into the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    // A prefab's copy carries its own item data, as Unity serialises it.
    [Serializable] public partial class ItemData { [Serializable] public partial class SharedData { } }
}

public static partial class ZDOVars
{
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
}

// Picking: the picker takes the item and the pickable stays picked (m_hideWhenPicked hidden) until it grows back.
public partial class Pickable
{
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view.IsValid() || GetPicked()) return false;
        view.ClaimOwnership();
        view.GetZDO().Set(ZDOVars.s_picked, true);
        view.GetZDO().Set(ZDOVars.s_pickedTime, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        character.GetInventory().AddItem(m_itemPrefab.name, m_amount, 1, 0, 0L, "", new Vector2i(-1, -1), true, true, false);
        return true;
    }

    private void Update()
    {
        ZNetView view = GetComponent<ZNetView>();
        bool picked = GetPicked();
        if (m_hideWhenPicked != null && m_hideWhenPicked.activeSelf == picked) m_hideWhenPicked.SetActive(!picked);
        if (picked && m_respawnTimeMinutes > 0f && view.IsOwner()
            && ZNet.instance.GetTimeSeconds() * 1000.0 - view.GetZDO().GetLong(ZDOVars.s_pickedTime) > m_respawnTimeMinutes * 60000.0)
            view.GetZDO().Set(ZDOVars.s_picked, false);
    }
}

// The demister's ball hovers over its wearer's shoulder while the effect is on.
public partial class SE_Demister
{
    private GameObject m_ball;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        Vector3 at = m_character.transform.position + new Vector3(0.5f, 2f, 0f);
        if (m_ball == null) m_ball = Instantiate(m_ballPrefab, at, Quaternion.identity);
        m_ball.transform.position = at;
    }

    public override void Stop()
    {
        base.Stop();
        if (m_ball != null) Destroy(m_ball);
    }
}

// The zones round the local player bring the locations placed there into the world.
public partial class ZoneSystem
{
    private readonly Dictionary<Vector2s, GameObject> m_placedLocations = new Dictionary<Vector2s, GameObject>();

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector2s here = GetZone(Player.m_localPlayer.transform.position);
        foreach (KeyValuePair<Vector2s, LocationInstance> placed in m_locationInstances)
        {
            if (m_placedLocations.ContainsKey(placed.Key) || Mathf.Abs(placed.Key.x - here.x) > 2 || Mathf.Abs(placed.Key.y - here.y) > 2) continue;
            var location = new GameObject(placed.Value.m_location.m_prefabName, typeof(Location));
            location.transform.position = placed.Value.m_position;
            location.GetComponent<Location>().m_exteriorRadius = placed.Value.m_location.m_exteriorRadius;
            m_placedLocations[placed.Key] = location;
        }
    }
}
