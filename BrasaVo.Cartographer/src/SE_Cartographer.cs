using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace BrasaVo.Cartographer;

/// <summary>
/// Drives the small orb that orbits the carrier while the Cartographer is held.
/// The orb is spawned on its own and moved around the carrier each frame.
/// </summary>
// ReSharper disable once InconsistentNaming
public class SE_Cartographer : StatusEffect
{
    public GameObject m_ballPrefab;
    private GameObject m_ball;
    private float m_angle;

    /// <summary>The orb currently in the world, if any.</summary>
    internal GameObject Ball => m_ball;

    /// <summary>The player's effect, or null when they have none.</summary>
    public static SE_Cartographer Of(Player player)
    {
        if (player == null)
        {
            return null;
        }
        return player.GetSEMan().GetStatusEffect(CartographerItem.EffectName.GetStableHashCode())
            as SE_Cartographer;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);

        // A missing config entry counts as shown and not hidden.
        bool drawn = (Plugin.ShowCartographer == null || Plugin.ShowCartographer.Value)
            && (Plugin.HideMine == null || !Plugin.HideMine.Value);
        if (!drawn || m_ballPrefab == null || m_character == null)
        {
            RemoveBall();
            return;
        }

        Vector3 center = m_character.transform.position;
        // The angle is in radians. At 0.9 per second, one lap takes about 7 s.
        m_angle += m_speed * dt;
        // The orb bobs ±0.25 m, with a period of about 4.8 s.
        float bob = Mathf.Sin(Time.time * 1.3f) * 0.25f;
        Vector3 target = center + new Vector3(
            Mathf.Cos(m_angle) * m_radius,
            m_height + bob,
            Mathf.Sin(m_angle) * m_radius);

        if (m_ball == null)
        {
            // On the first frame the orb is placed directly at its spot, with no easing.
            m_ball = UnityEngine.Object.Instantiate(m_ballPrefab, target, Quaternion.identity);
            return;
        }

        // Follow smoothly, but jump straight there when far behind.
        var cur = m_ball.transform.position;
        // Because the factor depends on dt, it is frame-rate independent. With m_follow 6 at 60
        // fps, about 9.5% of the gap closes each frame.
        m_ball.transform.position = Vector3.Distance(cur, target) > 20f
            ? target
            : Vector3.Lerp(cur, target, 1f - Mathf.Exp(-m_follow * dt));
    }

    /// <summary>
    /// Removes the orb: through its network view when it has a valid one,
    /// otherwise by destroying the object.
    /// </summary>
    private void RemoveBall()
    {
        if (m_ball == null)
        {
            return;
        }
        var nview = m_ball.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            // Ownership is claimed first so this client owns the view it destroys.
            nview.ClaimOwnership();
            nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(m_ball);
        }
        // Clearing the field makes repeated calls harmless and lets the next drawn update spawn a
        // new orb.
        m_ball = null;
    }

    public override void Stop()
    {
        base.Stop();
        RemoveBall();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        RemoveBall();
    }

    protected override void OnApplicationQuit()
    {
        base.OnApplicationQuit();
        // During quit the reference is only dropped and the orb is not destroyed, so any later
        // Stop or OnDestroy finds no orb to remove.
        m_ball = null;
    }

    // Orbit settings.
    public float m_radius = 1.4f;
    public float m_height = 1.7f;
    public float m_speed = 0.9f;
    public float m_follow = 6f;
}
