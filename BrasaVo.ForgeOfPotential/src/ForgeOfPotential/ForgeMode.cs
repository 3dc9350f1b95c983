/*
 * Three ways a failed refinement is handled, chosen by the Mode setting and read by the forge
 * hooks on each craft.
 */
using HarmonyLib;
using UnityEngine;
using BrasaVo.Core;

namespace BrasaVo.ForgeOfPotential
{
    public enum ForgeMode
    {
        Vanilla,
        NeverBreak,
        Gamble,
    }
}
