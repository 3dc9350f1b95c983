// Stand-in for the game's side of what the Accessibility Shield acts on: the local user's platform id, the
// settings menu's reduce-flashing-lights option, hits between characters (health and stagger), and the staff
// shield's pieces the bubble borrows.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameSettings
{
    public partial class Settings
    {
        /// <summary>Settings, Accessibility: reduce flashing lights.</summary>
        public static bool ReduceFlashingLights;
    }
}

public partial class UserInfo
{
    public PlatformUserID UserId;

    /// <summary>The user playing here: the id the host was started with (--id), on Steam unless it names a platform.</summary>
    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID(ZNet.StandInUserId) };
}

public partial struct PlatformUserID
{
    private readonly string m_platform, m_id;

    public PlatformUserID(string text)
    {
        int cut = (text ?? "").IndexOf('_');
        m_platform = cut > 0 ? text.Substring(0, cut) : "Steam";
        m_id = cut > 0 ? text.Substring(cut + 1) : text ?? "";
    }

    public override string ToString() => m_platform + "_" + m_id;
}

public struct DamageTypes
{
    public float m_slash, m_lightning;
    public float GetTotalDamage() => m_slash + m_lightning;
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(m_attacker);
        ZNetView view = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
        return view != null ? view.GetComponent<Character>() : null;
    }
}

// A hit takes its damage off the health (m_health is what is left; the maximum is what it started with), and a
// stagger holds the character for a second.
public partial class Character
{
    private float m_maxHealth = -1f;
    private float m_staggerUntil = -1f;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth < 0f ? m_maxHealth = m_health : m_maxHealth;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        GetMaxHealth();
        m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
    }

    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;
    public bool IsStaggering() => Time.time < m_staggerUntil;
}

public partial class Aoe { public string m_statusEffect = ""; }

public partial class Attack { public GameObject m_attackProjectile; }

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Attack m_attack;
            public StatusEffect m_attackStatusEffect;
        }
    }
}

public partial class StatusEffect { public EffectList m_startEffects = new EffectList(); }

public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
