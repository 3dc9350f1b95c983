using UnityEngine;

namespace BrasaVo.AccessibilityShield
{
    // The scene's light as the rim reads it: Level 0 at night to 1 by day, Strength the rim's
    // share of that, FloorNow the least the rim's edge keeps up close.
    internal static class SceneLight
    {
        internal static float Level
        {
            get
            {
                if (EnvMan.instance == null) return 1f;
                // Noon 1, midnight 0, dawn and dusk half way.
                float day = EnvMan.instance.GetDayFraction();
                return Mathf.Clamp01(1.5f - Mathf.Abs(day - 0.5f) * 4f);
            }
        }

        internal static float Strength => Mathf.Lerp(0.8f, 1f, Level);

        internal static float FloorNow => Mathf.Lerp(0.5f, 0.3f, Level);
    }
}
