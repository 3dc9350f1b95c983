// Stand-in for the game: what the Cartographer's detailed map and no-spawn areas read of a fire. A fire
// is built burning: its object starts with m_startFuel (the fuel it burns is ZDOVars.s_fuel).
using UnityEngine;

public partial class Fireplace
{
    public float m_startFuel = 3f;

    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsOwner() && view.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) view.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }
}
