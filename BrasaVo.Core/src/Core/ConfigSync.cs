using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    // Moves the server's settings to joining players, and moves a player's "change a setting for everyone"
    // request to the server that may apply it.

    internal static class ConfigSync
    {
        private const string RpcRequest = "BrasaVo_ConfigRequest";   // player -> server: "send me yours"
        private const string RpcValues  = "BrasaVo_ConfigValues";    // server -> player: name=value pairs
        private const string RpcSet     = "BrasaVo_ConfigSet";       // player -> server: name, value (applied only from an admin)
        private const string RpcReply   = "BrasaVo_ConfigReply";     // server -> who changed it: one line, for their console
        /// <summary>
        /// Both flags are cleared by Reset when the session ends, so the next session registers and
        /// requests again.
        /// </summary>
        private static bool _registered, _requested;
        /// <summary>
        /// Counts broadcasts so OnSet can tell whether a change handler already sent values to
        /// everyone.
        /// </summary>
        private static int _broadcasts;
        internal static int ValuesReceived;

        // The connection the routed call being delivered arrived on, not the id the send wrote: that id is
        // whatever the sender put there. Null when nothing is being delivered.
        private static ZRpc _delivering;

        internal const string NotFromYou =
            "Your setting change was refused: it did not say it came from you.";

        internal static int Replies;
        internal static string LastReply = "";

        internal static void Register()
        {
            // Registered on both sides: a player sends requests and hears values and replies, the server answers them.
            if (_registered || ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcValues,  OnValues);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSet,     OnSet);
            ZRoutedRpc.instance.Register<string>(RpcReply,     OnReply);
            _registered = true;
        }

        internal static void Reset()
        {
            _registered = false;
            _requested = false;
            Settings.ClearRemoteValues();
        }

        // Asked once per session, the first time this machine knows it is a player connected to a server.
        internal static void RequestIfNeeded()
        {
            // Only a non-server that has registered its handlers asks, and only once; the flag is
            // set just before sending so a missing server peer leaves a later frame free to retry.
            if (_requested || !_registered || ZNet.instance == null || ZNet.instance.IsServer()) return;

            var server = ZNet.instance.GetServerPeer();
            if (server == null) return;

            _requested = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, new ZPackage());
            CorePlugin.Log.LogInfo("Asked the server for BrasaVo settings");
        }

        // On the server: send this one peer everything it may see.
        private static void OnRequest(long sender, ZPackage _)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            SendValuesTo(sender);
        }

        // On the server: send every connected, ready player everything it may see.
        internal static void BroadcastValues()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _broadcasts++;
            // Skips server peers and peers that are not yet ready; those get the values when they
            // send their own request.
            foreach (var peer in ZNet.instance.GetPeers().Where(p => p != null && !p.m_server && p.IsReady()))
                SendValuesTo(peer.m_uid);
        }

        // On the server: what every player reads each time they connect. Per-player values are on each computer
        // itself, read from its own file, so they are never sent here and never overwritten by this.
        private static void SendValuesTo(long peerId)
        {
            var pkg = new ZPackage();
            var shared = Settings.ServerOwned.ToList();
            // The count goes first so the reader knows how many name and value pairs follow;
            // OnValues must read them in the same order.
            pkg.Write(shared.Count);
            foreach (var setting in shared)
            {
                pkg.Write(setting.FullName);
                pkg.Write(setting.ValueText);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcValues, pkg);
        }

        private static void OnValues(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null) return;

            int count = pkg.ReadInt();
            int applied = 0;
            for (int i = 0; i < count; i++)
            {
                string fullName = pkg.ReadString();
                string text     = pkg.ReadString();

                var setting = Settings.Find(fullName);
                // Names this game does not know are skipped, but both strings have already been
                // read, so the package stays aligned for the next pair.
                if (setting == null) continue;

                setting.ApplyRemoteText(text);
                applied++;
            }

            ValuesReceived++;
            CorePlugin.Log.LogInfo($"Applied {applied} server setting(s)");
        }

        /// <summary>
        /// Asks the server to set a server setting. Only from a player's own game connected to a server.
        /// The result (ok, or why it was refused) comes back by RpcReply to whoever sent it.
        /// </summary>
        internal static bool RequestSet(string fullName, string value, out string error)
        {
            error = null;
            if (!_registered || ZNet.instance == null || ZNet.instance.IsServer())
            {
                error = "not connected to a server";
                return false;
            }
            var server = ZNet.instance.GetServerPeer();
            if (server == null) { error = "no server connection"; return false; }

            var pkg = new ZPackage();
            pkg.Write(fullName);
            pkg.Write(value);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSet, pkg);
            return true;
        }

        // On the server: apply a change someone's game asked for, if and only if whoever sent it is an admin.
        // Checked against the server's own list of admins (which lives on this machine only), not against anything
        // the sender says about themselves.
        private static void OnSet(long sender, ZPackage pkg)
        {
            // Both strings are read before any check so the log lines can name what was refused.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;

            string fullName = pkg.ReadString();
            string value    = pkg.ReadString();

            // The id this send says it came from, checked against the connection it actually arrived on.
            if (!FromSender(sender, out long from))
            {
                // A zero peer means no player's connection was being delivered, so there is nobody
                // to reply to; otherwise the real peer is told the change did not name them.
                CorePlugin.Log.LogWarning(from == 0
                    ? $"Refused a setting change: the sender id {sender} did not come in on a player's connection: {fullName} = {value}"
                    : $"Refused a setting change: the sender id {sender} does not match the connection it came from (peer {from}): {fullName} = {value}");
                if (from != 0) Reply(from, NotFromYou);
                return;
            }

            // The sender id is checked against the arriving connection first, so the admin check
            // is made for the peer that truly sent it.
            if (!IsAdmin(sender))
            {
                CorePlugin.Log.LogWarning($"Refused setting change from non-admin peer {sender}: {fullName} = {value}");
                Reply(sender, "You must be a server admin to change BrasaVo settings.");
                return;
            }

            var setting = Settings.Find(fullName);
            if (setting == null) { Reply(sender, "Unknown setting: " + fullName); return; }
            if (setting.Scope != Scope.Server)
            {
                Reply(sender, setting.FullName + " is a per-player setting; change it locally.");
                return;
            }

            // If a change handler already broadcast, the final broadcast is skipped so players are
            // not sent the same values twice.
            int before = _broadcasts;     // a feature subscribed to the change may push to everyone by itself: don't say twice

            if (!setting.TrySetFromText(value, out string error))
            { Reply(sender, "Invalid value for " + setting.FullName + ": " + error); return; }

            CorePlugin.Log.LogInfo($"Admin peer {sender} set {setting.FullName} = {setting.ValueText}");
            Reply(sender, setting.FullName + " = " + setting.ValueText);

            foreach (string w in JoinCheck.WarningsAbout(setting)) Reply(sender, w);

            if (_broadcasts == before) BroadcastValues();
        }

        // Whether the peer is an admin ON THIS SERVER, judged by the host name of the peer's socket
        // as the server sees it, not by anything the peer says about itself.
        private static bool IsAdmin(long peerId)
        {
            var peer = ZNet.instance.GetPeer(peerId);
            // A peer with no socket is treated as not an admin.
            if (peer?.m_socket == null) return false;
            return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// Whether the sender id a change came with names the peer whose connection it arrived on.
        /// <paramref name="from"/> is that peer's id, or 0 when no player's connection is being delivered.
        /// </summary>
        private static bool FromSender(long sender, out long from)
        {
            from = 0;
            var rpc = _delivering;
            // Without the routed-call hook, or outside a delivery, this is always false, so every
            // remote set is refused.
            if (rpc == null) return false;

            var peer = ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.m_rpc == rpc);
            from = peer?.m_uid ?? 0;

            // A sender id of 0 never matches, even if the peer lookup also failed.
            return from != 0 && from == sender;
        }

        /// <summary>
        /// Whether the hook that tells which connection a routed call arrived on was installed.
        /// </summary>
        internal static bool SenderHooked { get; private set; }

        internal static void Install(Harmony harmony)
        {
            try
            {
                // Patched by name with its exact parameter types; if the game lacks it, settings
                // still sync but remote sets are always refused.
                var passthrough = AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC", new[]{ typeof(ZRpc), typeof(ZPackage) });
                if (passthrough == null)
                {
                    CorePlugin.Log.LogError("BrasaVo: the game has no ZRoutedRpc.RPC_RoutedRPC, so no " +
                        "setting for everyone can be changed with 'brasavo set' from a player's game");
                    return;
                }

                harmony.Patch(passthrough,
                    prefix:  new HarmonyMethod(typeof(ConfigSync), nameof(BeforeRouted)),
                    postfix: new HarmonyMethod(typeof(ConfigSync), nameof(AfterRouted)));
                SenderHooked = true;
            }
            catch (System.Exception e)
            {
                CorePlugin.Log.LogError("BrasaVo: could not hook ZRoutedRpc.RPC_RoutedRPC, so no setting for everyone " +
                    "can be changed with 'brasavo set' from a player's game: " + e.Message);
            }
        }

        /// <summary>
        /// Records the arriving connection for the length of this one delivery; AfterRouted clears
        /// it so a later handler never sees a stale connection.
        /// </summary>
        private static void BeforeRouted(ZRpc __0)
        {
            _delivering = __0;
        }

        private static void AfterRouted()
        {
            _delivering = null;
        }

        private static void Reply(long peerId, string message)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcReply, message);
        }

        // On whoever asked for a change: the server's one-line answer, shown in the console.
        private static void OnReply(long sender, string message)
        {
            Replies++;
            // Keeps a non-null last reply even if the server sent null.
            LastReply = message ?? "";
            CorePlugin.Log.LogInfo("Server: " + message);
            if (Console.instance != null)
                Console.instance.AddString("BrasaVo: " + message);
        }
    }
}
