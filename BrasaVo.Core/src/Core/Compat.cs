using UnityEngine;

namespace BrasaVo.Core
{
    public static class Compat
    {
        /// <summary>
        /// Hands ownership of a ZDO to the running session. Returns false if the ZDO is null
        /// or this session did not end up owning it.
        /// </summary>
        public static bool TakeOwnership(ZDO zdo)
        {
            // Null is answered with false before touching the ZDO, unlike the internal copy in
            // CorePlugin.
            if (zdo == null) return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }
    }
}
