using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Cartographer;

/// <summary>
/// Flies a copy of the dart prefab (<see cref="CartographerItem.DartPrefab"/>) from the
/// cartographer's orb to a pin and back. A stream can be drawn from the player to the
/// dart while it flies out. The orb's own effects are hidden until the dart is gone.
/// </summary>
sealed class CartographerDart : MonoBehaviour
{
    /// <summary>Travel speed in metres per second.</summary>
    const float Speed = 18f;
    /// <summary>Shortest one-way flight time.</summary>
    const float Least = 0.9f;
    /// <summary>Longest one-way flight time.</summary>
    const float Most = 2.5f;
    /// <summary>Time spent resting above the pin.</summary>
    const float Hold = 0.4f;
    /// <summary>Height above the player's feet where the stream starts.</summary>
    const float Chest = 1.2f;
    const float AsOver = 2f;
    /// <summary>Upper limit for a stream emitter's rate.</summary>
    const float Busiest = 1500f;
    /// <summary>Seconds after which a pending mark is dropped.</summary>
    const float Wait = 20f;

    /// <summary>
    /// Only one dart flies at a time: Tick returns while this is set, and OnDestroy clears it only
    /// when it still points at that dart.
    /// </summary>
    static CartographerDart _running;
    GameObject _ball;
    GameObject _stream;
    Vector3 _target;
    float _t;
    float _out;
    readonly List<(ParticleSystem ps, float rate)> _sparks = new List<(ParticleSystem, float)>();
    readonly List<Renderer> _renderers = new List<Renderer>();
    readonly List<AudioSource> _sounds = new List<AudioSource>();
    readonly List<Light> _lights = new List<Light>();
    readonly List<Behaviour> _lods = new List<Behaviour>();

    /// <summary>A dart is in the air.</summary>
    internal static bool Flying => _running != null;

    /// <summary>Where the running dart is flying to, if one is.</summary>
    internal static Vector3? Target => _running != null ? _running._target : (Vector3?)null;

    /// <summary>How long, in seconds, one part of its flight takes.</summary>
    internal static float OutTime => _running != null ? _running._out : 0f;

    /// <summary>The running dart's stream, if any.</summary>
    internal static GameObject Stream => _running != null ? _running._stream : null;

    /// <summary>
    /// Takes the pending marks and, when no dart is flying, sends one to the
    /// closest pin that can be reached.
    /// </summary>
    public static void Tick(Player player)
    {
        var marks = Client.NewMarks;
        // While a dart is in the air, new marks stay queued and are dropped after Wait seconds if
        // no flight takes them.
        if (marks.Count == 0 || _running != null)
        {
            return;
        }

        var now = Clock.Now;
        // Drop marks that are too old or whose pin is gone.
        marks.RemoveAll(e => now - e.When > Wait || e.Pin == null
            || !Client.Pins.ById.ContainsKey(e.Pin.Id));
        if (marks.Count == 0)
        {
            return;
        }

        var se = SE_Cartographer.Of(player);
        if (player == null || se == null || se.Ball == null || DartPrefab == null
            || player.InInterior())
        {
            // Nothing can be flown now: forget every pending mark.
            marks.Clear();
            return;
        }

        // Closest eligible pin first.
        var here = player.transform.position;
        var range = Kinds.SystemMaxRange;
        var hidden = Plugin.Hidden;
        int pick = -1;
        float nearest = float.MaxValue;
        for (int i = 0; i < marks.Count; i++)
        {
            // Indexing is safe here because every mark whose pin left ById was removed above.
            var pin = Client.Pins.ById[marks[i].Pin.Id];
            // Horizontal distance only, so height differences never count toward range.
            var gap = new Vector2(pin.Pos.x - here.x, pin.Pos.z - here.z).magnitude;
            // Using >= keeps the earlier mark when two are equally close.
            if (gap > range || hidden.Contains(pin.Kind) || gap >= nearest
                || Character.InInterior(pin.Pos) || !Kinds.BigEnough(pin))
            {
                continue;
            }
            pick = i;
            nearest = gap;
        }

        if (pick < 0)
        {
            // No pin could be reached: forget the ones big enough to have been flown to.
            marks.RemoveAll(e => Kinds.BigEnough(Client.Pins.ById[e.Pin.Id]));
            return;
        }
        var target = Client.Pins.ById[marks[pick].Pin.Id];
        // Only the chosen mark is used up; the rest wait for a later tick.
        marks.RemoveAt(pick);
        Fly(se.Ball, Above(target.Pos));
    }

    static GameObject DartPrefab => CartographerItem.DartPrefab;

    /// <summary>
    /// 1.5 m above the pin, or above the ground there if that is higher.
    /// </summary>
    static Vector3 Above(Vector3 at)
    {
        float ground = at.y;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g))
        {
            // The dart never rests below the pin itself. For example, a pin at y 30 on ground at
            // 32 gives a resting height of 33.5.
            ground = Mathf.Max(ground, g);
        }
        return new Vector3(at.x, ground + 1.5f, at.z);
    }

    static void Fly(GameObject ball, Vector3 target)
    {
        var dart = UnityEngine.Object.Instantiate(
            DartPrefab, ball.transform.position, ball.transform.rotation);
        dart.name = CartographerItem.DartName;

        // Pre-warm the dart's effects so they show at once.
        foreach (var ps in dart.GetComponentsInChildren<ParticleSystem>())
        {
            // The effects are advanced by Hold seconds, children included and restarted, so they
            // are already built up on the first frame.
            ps.Simulate(Hold, true, true);
            ps.Play(true);
        }

        var me = dart.AddComponent<CartographerDart>();
        me._ball = ball;
        me._target = target;
        // For example, 9 m gives 0.5 s, which is raised to 0.9; 60 m gives 3.33 s, which is cut to
        // 2.5. A whole flight lasts 2·_out + Hold, from 2.2 to 5.4 s.
        me._out = Mathf.Clamp(Vector3.Distance(ball.transform.position, target) / Speed, Least, Most);

        // The stream starts at the orb and is aimed by AimStream.
        if (CartographerItem.StreamPrefab != null)
        {
            me._stream = UnityEngine.Object.Instantiate(
                CartographerItem.StreamPrefab, ball.transform.position,
                Quaternion.identity);
            me._stream.name = CartographerItem.StreamName;
            foreach (var ps in me._stream.GetComponentsInChildren<ParticleSystem>())
            {
                // Half the prefab's own rate; scaled by the stream's length in AimStream.
                me._sparks.Add((ps, ps.emission.rateOverTime.constantMax / 2f));
            }
            me.AimStream();
        }

        me.Hide();
        _running = me;
    }

    /// <summary>
    /// Hides the orb's renderers, sounds and lights while the dart is out,
    /// remembering what was changed so that <see cref="Show"/> can restore it.
    /// </summary>
    void Hide()
    {
        // Inactive children are included. Only parts that were on get switched off and recorded,
        // so parts already off stay off after Show.
        foreach (var r in _ball.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled)
            {
                continue;
            }
            r.enabled = false;
            _renderers.Add(r);
        }

        foreach (var a in _ball.GetComponentsInChildren<AudioSource>(true))
        {
            if (a.mute)
            {
                continue;
            }
            a.mute = true;
            _sounds.Add(a);
        }

        foreach (var lod in _ball.GetComponentsInChildren<LightLod>(true))
        {
            if (!lod.enabled)
            {
                continue;
            }
            lod.enabled = false;
            _lods.Add(lod);
        }

        foreach (var light in _ball.GetComponentsInChildren<Light>(true))
        {
            if (!light.enabled)
            {
                continue;
            }
            light.enabled = false;
            _lights.Add(light);
        }
    }

    void Show()
    {
        foreach (var r in _renderers)
        {
            // Entries may have been destroyed during the flight.
            if (r != null)
            {
                r.enabled = true;
            }
        }
        foreach (var a in _sounds)
        {
            if (a != null)
            {
                a.mute = false;
            }
        }
        // Lights first, then the LightLod components.
        foreach (var l in _lights)
        {
            if (l != null)
            {
                l.enabled = true;
            }
        }
        foreach (var lod in _lods)
        {
            if (lod != null)
            {
                lod.enabled = true;
            }
        }
    }

    void Update()
    {
        // Destroying the dart runs OnDestroy, which clears _running and restores whatever remains.
        if (_ball == null)
        {
            // The orb is gone: end the flight.
            Destroy(gameObject);
            return;
        }

        _t += Time.deltaTime;
        // This is read every frame, so both legs follow the orb as it moves. For example, with
        // _out 1.2 the dart flies out until 1.2 s, rests until 1.6 s and is back at 2.8 s.
        var from = _ball.transform.position;

        if (_t < _out)
        {
            transform.position = Vector3.Lerp(from, _target,
                Mathf.SmoothStep(0f, 1f, _t / _out));
        }
        else if (_t < _out + Hold)
        {
            transform.position = _target;
        }
        else if (_t < _out + Hold + _out)
        {
            transform.position = Vector3.Lerp(_target, from,
                Mathf.SmoothStep(0f, 1f, (_t - _out - Hold) / _out));
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // The stream follows the dart only while it flies out; after that it is stopped.
        if (_stream != null)
        {
            if (_t < _out)
            {
                AimStream();
            }
            else
            {
                // EndStream clears _stream, so it runs only once.
                EndStream();
            }
        }
    }

    /// <summary>
    /// Stretches the stream from the player's chest (or the orb) to the dart and
    /// scales its emission with its length.
    /// </summary>
    void AimStream()
    {
        var player = Player.m_localPlayer;
        var at = player != null ? player.transform.position + Vector3.up * Chest : _ball.transform.position;
        var gap = transform.position - at;
        // Below 0.1 m there is no usable direction, so the stream keeps its last pose.
        if (gap.sqrMagnitude < 0.01f)
        {
            // No direction to draw one through yet.
            return;
        }

        _stream.transform.position = at;
        _stream.transform.rotation = Quaternion.LookRotation(gap.normalized);
        // The stream is stretched along its forward axis to the gap length.
        _stream.transform.localScale = new Vector3(1f, 1f, gap.magnitude);

        foreach (var (ps, rate) in _sparks)
        {
            if (ps != null && rate > 0f)
            {
                var emission = ps.emission;
                emission.rateOverTime = Mathf.Min(rate * gap.magnitude, Busiest);
            }
        }
    }

    /// <summary>
    /// Stops the stream's emitters and destroys it once its live particles have had
    /// time to fade, at most two seconds later.
    /// </summary>
    void EndStream()
    {
        var last = 0f;
        foreach (var ps in _stream.GetComponentsInChildren<ParticleSystem>())
        {
            // Stop emitting, but let what is alive finish.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The wait is the longest start lifetime among the emitters, kept between 0.1 and 2 s.
            last = Mathf.Max(last, ps.main.startLifetime.constantMax);
        }
        Destroy(_stream, Mathf.Clamp(last, 0.1f, 2f));
        _stream = null;
    }

    /// <summary>
    /// Every way a flight ends passes through here, so the orb is always shown again.
    /// </summary>
    void OnDestroy()
    {
        if (_stream != null)
        {
            Destroy(_stream);
        }
        Show();
        if (_running == this)
        {
            _running = null;
        }
    }
}
