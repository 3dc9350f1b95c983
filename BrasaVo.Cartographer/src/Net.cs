/*
 * Carries the shared map between players and the server over the game's routed RPCs. Every package
 * begins with Protocol, written by New and read back by Ours before anything else is read. Tick
 * must be called again and again: it registers every handler once, sends the hello once the server
 * can be reached, then sends the detail-tile and no-spawn wishes. The server answers a hello with
 * the whole map and the hidden ids. Server-side handlers drop everything unless this instance is
 * the server with its state loaded, and Reset clears the flags so the next Tick registers and
 * greets again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // The RPCs between the players and the server for the shared map.
    internal static class Net
    {
        /// <summary>
        /// Each name ties a send below to the handler that Tick registers under the same string.
        /// </summary>
        private const string RpcHello = "BrasaVo_Cartographer_Hello";
        private const string RpcAll = "BrasaVo_Cartographer_All";
        private const string RpcReport = "BrasaVo_Cartographer_Report";
        private const string RpcChanges = "BrasaVo_Cartographer_Changes";
        private const string RpcCross = "BrasaVo_Cartographer_Cross";
        private const string RpcLabel = "BrasaVo_Cartographer_Label";
        private const string RpcHide = "BrasaVo_Cartographer_Hide";
        private const string RpcHidden = "BrasaVo_Cartographer_Hidden";
        private const string RpcTileAsk = "BrasaVo_Cartographer_TileAsk";
        private const string RpcTiles = "BrasaVo_Cartographer_Tiles";
        private const string RpcTileWant = "BrasaVo_Cartographer_TileWant";
        private const string RpcCoverWant = "BrasaVo_Cartographer_CoverWant";
        private const string RpcCover = "BrasaVo_Cartographer_Cover";

        // The layout written first in every package; a package of another
        // layout is ignored.
        public const int Protocol = 5;

        // Bounds on what one report may carry.
        public const int MaxPins = 500;

        /// <summary>
        /// A report over MaxPins is dropped whole. One over MaxPixels loses only its pixels,
        /// because its pins have already been offered by then.
        /// </summary>
        public const int MaxPixels = 20000;

        // The most patch pins taken from one report.
        public const int MaxPatches = 64;
        /// <summary>
        /// Set once the handlers are registered; Reset clears it so the next Tick registers them
        /// again.
        /// </summary>
        private static bool _registered;

        // A package with the layout already written.
        public static ZPackage NewPackage() { return New(); }

        /// <summary>
        /// Every receiver calls Ours before it reads anything, so every package must come from
        /// here.
        /// </summary>
        private static ZPackage New()
        {
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            return pkg;
        }

        // Reads the layout; a package of another layout is logged once and
        // ignored.
        private static bool Ours(ZPackage pkg, string what)
        {
            // Reading the int uses it up, so the caller goes on reading right after the layout.
            var layout = pkg.ReadInt();
            if (layout == Protocol) return true;
            Plugin.LogOnce(
                $"An Cartographer {what} message in layout {layout} was ignored: this one uses "
                + $"layout {Protocol}. Everyone needs the same version of the mod.");
            return false;
        }

        /// <summary>
        /// After this the next Tick registers the handlers and sends the hello, the detail wish and
        /// the cover request again.
        /// </summary>
        public static void Reset()
        {
            _registered = false;
            _helloSent = false;
            _wantSent = false;
            _coverAsked = false;
        }

        /// <summary>
        /// AskTiles, WantTiles and WantCover send nothing until this is true.
        /// </summary>
        private static bool _helloSent;
        /// <summary>
        /// Holds whether the last detail wish sent was a yes; WantTiles(false) clears it, so Tick
        /// sends yes again while DetailWanted holds.
        /// </summary>
        private static bool _wantSent;
        /// <summary>
        /// Set by any cover request that went out, yes or no, so Tick asks only once until Reset.
        /// </summary>
        private static bool _coverAsked;

        public static void Tick()
        {
            // Until both instances exist nothing can be registered or sent; every call returns
            // here.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (!_registered)
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAll, OnAll);
                ZRoutedRpc.instance.Register<ZPackage>(RpcReport, OnReport);
                ZRoutedRpc.instance.Register<ZPackage>(RpcChanges, OnChanges);
                ZRoutedRpc.instance.Register<ZPackage>(RpcCross, OnCross);
                ZRoutedRpc.instance.Register<ZPackage>(RpcLabel, OnLabel);
                ZRoutedRpc.instance.Register<ZPackage>(RpcHide, OnHide);
                ZRoutedRpc.instance.Register<ZPackage>(RpcHidden, OnHidden);
                ZRoutedRpc.instance.Register<ZPackage>(RpcTileAsk, OnTileAsk);
                ZRoutedRpc.instance.Register<ZPackage>(RpcTiles, OnTiles);
                ZRoutedRpc.instance.Register<ZPackage>(RpcTileWant, OnTileWant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcCoverWant, OnCoverWant);
                ZRoutedRpc.instance.Register<ZPackage>(RpcCover, OnCover);
                _registered = true;
            }

            // On a server that is also a player the hello waits for Server.Loaded, because OnHello
            // would drop it before then. If ToServer finds no server peer it returns false, and
            // the hello is tried again on the next Tick.
            if (!_helloSent && Core.CorePlugin.IsPlayerSide && (!ZNet.instance.IsServer() || Server.Loaded) && ToServer(RpcHello, New()))
                _helloSent = true;

            // Tried on every Tick until a yes has gone out.
            if (_helloSent && !_wantSent && Plugin.DetailWanted) WantTiles(true);
            // The no-spawn areas are asked for once the hello went out.
            if (_helloSent && !_coverAsked)
                WantCover(Plugin.NoSpawnAreas != null && Plugin.NoSpawnAreas.Value);
        }

        private static bool ToServer(string rpc, ZPackage pkg)
        {
            // On the server the RPC is routed to its own session, so the host's handlers run
            // through the same path a remote player's do.
            if (ZNet.instance.IsServer())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), rpc, pkg);
                return true;
            }
            var peer = ZNet.instance.GetServerPeer();
            // No server peer yet: the false tells Tick and Report that nothing was sent.
            if (peer == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, rpc, pkg);
            return true;
        }

        // Asks the server for map detail tiles by key.
        public static void AskTiles(List<long> keys)
        {
            if (!_helloSent || ZRoutedRpc.instance == null) return;
            var pkg = New();
            // The count goes first and then each key; OnTileAsk reads no more than 256 of them.
            pkg.Write(keys.Count);
            foreach (var key in keys) pkg.Write(key);
            ToServer(RpcTileAsk, pkg);
        }

        public static void SendTiles(long to, ZPackage pkg)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(to, RpcTiles, pkg);
        }

        // Tells the server whether map detail is wanted.
        public static void WantTiles(bool want)
        {
            if (!_helloSent || ZRoutedRpc.instance == null) return;
            var pkg = New();
            pkg.Write(want);
            // Only a yes is remembered as sent; a no leaves the flag false.
            if (ToServer(RpcTileWant, pkg))
                _wantSent = want;
        }

        private static void OnTileWant(long sender, ZPackage pkg)
        {
            // The order matters: the server and loaded checks come first, and Ours then uses up
            // the layout int before the wish is read.
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "map detail request")) return;
            DetailServer.Want(sender, pkg.ReadBool());
        }

        private static void OnTileAsk(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "map detail request")) return;
            var count = pkg.ReadInt();
            var keys = new List<long>();
            // A count above 256 is cut to 256, and a negative count reads no keys.
            for (var i = 0; i < count && i < 256; i++)
                keys.Add(pkg.ReadLong());
            DetailServer.Ask(sender, keys);
        }

        // Asks the server for the no-spawn areas, or tells it they are not
        // wanted.
        public static void WantCover(bool want)
        {
            if (!_helloSent || ZRoutedRpc.instance == null) return;
            var pkg = New();
            pkg.Write(want);
            // Set whether the answer was yes or no, which ends Tick's asking.
            if (ToServer(RpcCoverWant, pkg)) _coverAsked = true;
        }

        public static void SendCover(long to, ZPackage pkg)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(to, RpcCover, pkg);
        }

        private static void OnCoverWant(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "no-spawn areas request")) return;
            BaseCover.Want(sender, pkg.ReadBool());
        }

        private static void OnCover(long sender, ZPackage pkg)
        {
            if (!Ours(pkg, "no-spawn areas")) return;
            // Client.ReadCover reads everything after the layout.
            Client.ReadCover(pkg);
        }

        private static void OnTiles(long sender, ZPackage pkg)
        {
            if (!Core.CorePlugin.IsPlayerSide || !Ours(pkg, "map detail")) return;
            // The count comes from the server and has no cap here. Each entry is a key, a checksum
            // and the tile's bytes.
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var key = pkg.ReadLong();
                // The cast keeps the checksum's bits, so an int of -1 comes back as 4294967295.
                var sum = (uint)pkg.ReadInt();
                var bytes = pkg.ReadByteArray();
                DetailTiles.Put(key, sum, bytes);
            }
        }

        // Sends changes to everybody.
        public static void Broadcast(ZPackage changes)
        {
            // Goes to every peer through ZRoutedRpc.Everybody, and nothing is sent when there is
            // no RPC instance.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcChanges, changes);
        }

        // Sends the found pins and the explored pixels to the server.
        // Returns whether the report went out.
        public static bool Report(List<Pin> found, int mapSize, List<int> explored)
        {
            // The order is the pin count, each pin, the map size, the pixel count and then the
            // pixel indices; OnReport reads them in the same order.
            var pkg = New();
            pkg.Write(found.Count);
            foreach (var pin in found) pin.Write(pkg);
            pkg.Write(mapSize);
            pkg.Write(explored.Count);
            foreach (var i in explored) pkg.Write(i);
            return ToServer(RpcReport, pkg);
        }

        public static void Cross(int id, bool crossed)
        {
            var pkg = New();
            pkg.Write(id);
            pkg.Write(crossed);
            ToServer(RpcCross, pkg);
        }

        public static void Hide(int id, bool hidden)
        {
            var pkg = New();
            pkg.Write(id);
            pkg.Write(hidden);
            ToServer(RpcHide, pkg);
        }

        // The hidden ids in packages of up to 3000; the first package marks
        // the start of a whole list, and an empty list still sends one.
        public static void SendHidden(long to, List<int> ids)
        {
            // The i == 0 test lets an empty list still send one package, and the break below stops
            // there. With 7000 ids, i takes 0, 3000 and 6000, which gives packages of 3000, 3000
            // and 1000.
            for (var i = 0; i == 0 || i < ids.Count; i += 3000)
            {
                var pkg = New();
                // True only on the first package, so the receiver knows a whole new list is
                // starting.
                pkg.Write(i == 0);
                var take = Math.Min(3000, ids.Count - i);
                pkg.Write(take);
                for (var j = 0; j < take; j++) pkg.Write(ids[i + j]);
                ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcHidden, pkg);
                if (ids.Count == 0) break;
            }
        }

        public static void BroadcastHidden(List<int> ids) { SendHidden(ZRoutedRpc.Everybody, ids); }

        private static void OnHide(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "hide")) return;
            var id = pkg.ReadInt();
            var hidden = pkg.ReadBool();
            Server.SetHidden(id, hidden);
        }

        private static void OnHidden(long sender, ZPackage pkg)
        {
            if (!Core.CorePlugin.IsPlayerSide || !Ours(pkg, "hidden")) return;
            var whole = pkg.ReadBool();
            var n = pkg.ReadInt();
            // A negative count or one above SendHidden's chunk of 3000 is dropped before any id is
            // read.
            if (n < 0 || n > 3000) return;
            var ids = new List<int>(n);
            for (var i = 0; i < n; i++) ids.Add(pkg.ReadInt());
            Client.ReadHidden(whole, ids);
        }

        public static void Label(int id, string label)
        {
            var pkg = New();
            pkg.Write(id);
            // A null label is sent as an empty string.
            pkg.Write(label ?? "");
            ToServer(RpcLabel, pkg);
        }

        private static void OnLabel(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "label")) return;
            var id = pkg.ReadInt();
            var label = pkg.ReadString();
            Server.SetLabel(id, label);
        }

        private static void OnCross(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "cross")) return;
            var id = pkg.ReadInt();
            var crossed = pkg.ReadBool();
            Server.SetCrossed(id, crossed);
        }

        private static void OnHello(long sender, ZPackage hello)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(hello, "hello")) return;
            // The first part goes as the whole map and the rest follow as changes; the hidden ids
            // come after, in their own packages.
            var parts = Server.WriteAll();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAll, parts[0]);
            for (var i = 1; i < parts.Count; i++)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcChanges, parts[i]);
            SendHidden(sender, Server.HiddenIds());
        }

        private static void OnReport(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer() || !Server.Loaded || !Ours(pkg, "report")) return;
            var count = pkg.ReadInt();
            // An out-of-range count drops the whole report, pixels too, before any pin is read.
            if (count < 0 || count > MaxPins) return;
            var patches = 0;
            for (var i = 0; i < count; i++)
            {
                // Each pin is read before any test can skip it, so the package stays in step for
                // the next pin and the pixels after.
                var pin = Pin.Read(pkg);
                // Graves are skipped, and so are pins whose source no longer
                // stands where reported.
                if (pin.Kind == "grave"
                    || Standing.Applies(pin.Kind, pin.Source)
                    && !Standing.StandsAt(pin.Source, pin.Pos)) continue;
                // Patch pins are limited per report.
                if (Kinds.PatchOf(pin.Kind, pin.Source) != null && ++patches > MaxPatches) continue;
                Server.Offer(pin.Kind, pin.Source, pin.Pos, pin.Link, pin.Label, pin.Count, pin.MinedOut);
            }
            var size = pkg.ReadInt();
            var px = pkg.ReadInt();
            // The map size has already been read, so the package stays aligned even when the
            // pixels are dropped here.
            if (px < 0 || px > MaxPixels) return;
            var idx = new List<int>(px);
            for (var i = 0; i < px; i++) idx.Add(pkg.ReadInt());
            Server.Explore(size, idx);
        }

        /// <summary>
        /// Client-side handlers run only on the player side, and only for packages in this layout.
        /// </summary>
        private static void OnAll(long sender, ZPackage pkg) { if (Core.CorePlugin.IsPlayerSide && Ours(pkg, "map")) Client.ReadAll(pkg); }

        private static void OnChanges(long sender, ZPackage pkg) { if (Core.CorePlugin.IsPlayerSide && Ours(pkg, "changes")) Client.ReadChanges(pkg); }
    }
}
