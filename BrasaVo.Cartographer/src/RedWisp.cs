using UnityEngine;

namespace BrasaVo.Cartographer {
    /// <summary>
    /// A wisp the player is using: kept hovering under its pin. Moved by its owner's clock only,
    /// so that a second player standing somewhere else sees it in the same place.
    /// </summary>
    internal sealed class RedWisp : MonoBehaviour {
        // How far above the ground the anchor is put, and how far above the ground it may bob.
        private const float Height = 1.6f;
        /// <summary>
        /// Height must stay inside this band, or the clamp in Update moves the wisp off its anchor
        /// height.
        /// </summary>
        private const float MinAbove = 1.2f;
        private const float MaxAbove = 2.4f;
        private static readonly int GroundedKey = "brasavo_grounded".GetStableHashCode();

        private ZNetView _view;
        private Vector3 _anchor;     // a steady point in the world it hovers around
        private float _phase;        // so more than one of them is not doing the same thing in step
        private GameObject _night;
        private Pickable _pick;
        private bool _wasPicked;
        private Vector3 _from;
        private const float FlyInSeconds = 6f;
        /// <summary>
        /// At 1 no fly-in is running.
        /// </summary>
        private float _flyIn = 1f; // past the end, until Update sets there is somewhere to come from

        private void Awake() {
            _view = GetComponent<ZNetView>();
            var zdo = _view != null ? _view.GetZDO() : null;
            if (zdo == null) {
                // nothing for a wisp that points at nothing to do
                enabled = false;
                return;
            }
            _anchor = zdo.GetVec3(ServerWork.AnchorKey, transform.position);
            _night = transform.Find("night")?.gameObject;
            _pick = GetComponent<Pickable>();
            // Taken from the current state, so a wisp loaded already picked still flies in when it
            // comes back.
            _wasPicked = _pick != null && _pick.GetPicked();
            // Every client derives the same phase from the uid. An ID of 1000 gives 3 * 0.731 =
            // 2.193.
            _phase = (zdo.m_uid.ID % 997) * 0.731f;
        }

        // Never while the item is always on; otherwise at night, or by day too unless the setting
        // says night only.
        public static bool Out =>
            !CartographerItem.AlwaysOn && (!Plugin.RedWispsNightOnly.Value ||
            EnvMan.instance == null || EnvMan.IsNight());

        private void Update() {
            // every copy of it, not only the owner's
            if (_night != null && _night.activeSelf != Out) _night.SetActive(Out);

            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null) return;

            var zdo = _view.GetZDO();

            // the ground under it might not be there yet when this was made; once its height has
            // been found, the anchor is set on it and that is remembered
            if (!zdo.GetBool(GroundedKey) && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(_anchor, out var ground)) {
                _anchor.y = ground + Height;
                zdo.Set(ServerWork.AnchorKey, _anchor);
                zdo.Set(GroundedKey, true);
            }

            // Wrapped before the cast to float, so a long-running clock does not lose the
            // precision the sine needs.
            var t = (float)(ZNet.instance.GetTimeSeconds() % 100000.0);
            // Wanders up to 2.5 across and 0.35 up or down from the anchor.
            var offset = new Vector3(
                Mathf.Sin(t * 0.13f + _phase) * 2.5f,
                Mathf.Sin(t * 0.5f + _phase) * 0.35f,
                Mathf.Cos(t * 0.11f + _phase * 1.3f) * 2.5f);
            var at = _anchor + offset;

            // kept within a band above the ground right under where it bobs to
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(at, out var groundBelow)) {
                // With ground at 10 the wisp stays between 11.2 and 12.4.
                at.y = Mathf.Clamp(at.y, groundBelow + MinAbove, groundBelow + MaxAbove);
            }

            // once it has been picked and comes back, it flies in from a point off to one side
            // rather than appearing in place
            var picked = _pick != null && _pick.GetPicked();
            if (_wasPicked && !picked) {
                var r = _phase * 57f;
                // Starts 25 out in a direction taken from the phase and 8 above the anchor, so
                // wisps come from different sides.
                _from = _anchor + new Vector3(Mathf.Cos(r) * 25f, 8f, Mathf.Sin(r) * 25f);
                _flyIn = 0f;
            }
            _wasPicked = picked;
            if (_flyIn < 1f) {
                _flyIn = Mathf.Min(1f, _flyIn + Time.deltaTime / FlyInSeconds);
                // Blends toward the point it bobs to this frame, easing in and out over six
                // seconds.
                at = Vector3.Lerp(_from, at, Mathf.SmoothStep(0f, 1f, _flyIn));
            }
            transform.position = at;
        }
    }
}
