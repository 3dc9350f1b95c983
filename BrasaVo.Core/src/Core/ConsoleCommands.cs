using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    // One console command to see and change this mod's settings: `brasavo list`, `brasavo get <name>`, `brasavo set <name> <value>`.
    // Uses the game's own console (F5), so it works with nothing else installed and lists whatever features registered.
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Reads the terminal's private ready flag, so the command is added only after the game has
        /// built its own command list.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> TerminalInitialized =
            AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(Terminal), "m_terminalInitialized"));
        private static bool _registered;

        /// <summary>
        /// Registers the command once, as soon as the game's terminal has initialized its commands.
        /// </summary>
        internal static void RegisterIfNeeded()
        {
            if (_registered || !TerminalInitialized()) return;
            // Set before creating the command so it is never registered twice, even if
            // construction throws.
            _registered = true;

            new Terminal.ConsoleCommand(
                "brasavo",
                "BrasaVo mods: list settings, or 'get <setting>' / 'set <setting> <value>'",
                args => Run(args),
                false, false, false, false, true, false,
                () => Options());

            CorePlugin.Log.LogInfo("Console command 'brasavo' registered");
        }

        private static List<string> Options()
        {
            var options = new List<string> { "get", "set", "list" };
            // Short names join the subcommands for tab completion.
            options.AddRange(Settings.Known.Select(s => s.ShortName));
            return options;
        }

        // args[0] is "brasavo" itself.
        private static object Run(Terminal.ConsoleEventArgs args)
        {
            Terminal ctx = args.Context;
            // A bare "brasavo" lists; the subcommand is matched without regard to case.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "list";

            switch (sub)
            {
                case "list": PrintList(ctx); return true;

                case "get":
                    if (args.Length < 3) return Print(ctx, "usage: brasavo get <setting>");
                    var getting = Settings.Find(args[2]);
                    return Print(ctx, getting == null ? "unknown setting: " + args[2] : Describe(getting));

                case "set":
                    if (args.Length < 4) return Print(ctx, "usage: brasavo set <setting> <value>");
                    var setting = Settings.Find(args[2]);
                    if (setting == null) return Print(ctx, "unknown setting: " + args[2]);

                    string valueText   = string.Join(" ", args.Args.Skip(3).ToArray());   // a value may contain spaces: join the rest
                    // A host counts as a server here, so it applies server settings locally and
                    // then broadcasts them.
                    bool asPlayer      = ZNet.instance != null && !ZNet.instance.IsServer();

                    if (setting.Scope == Scope.Server && asPlayer)
                    {
                        // A player's game can't change a server setting locally (that would be overwritten the next time
                        // the server sends its own list): it is asked of the server instead, which applies it for everyone
                        // only if the one asking is an admin there.
                        if (!ConfigSync.RequestSet(setting.FullName, valueText, out string reason))
                            return Print(ctx, "could not reach the server: " + reason);

                        return Print(ctx, "asked the server to set " + setting.FullName + " to " + valueText);
                    }

                    if (!setting.TrySetFromText(valueText, out string error))
                        return Print(ctx, "invalid value for " + setting.FullName + ": " + error);

                    // On a server (or while hosting), a changed server setting goes out to every connected player.
                    if (setting.Scope == Scope.Server) ConfigSync.BroadcastValues();

                    Print(ctx, setting.FullName + " = " + setting.ValueText);
                    if (WorldSettings.HostOnly.Contains(setting.FullName))
                        Print(ctx, "this changes this computer's settings file only; a running server is switched by an admin who is connected, or with joincheck.txt");
                    return true;

                default: return Print(ctx, "usage: brasavo [list | get <setting> | set <setting> <value>]");
            }
        }

        private static void PrintList(Terminal ctx)
        {
            var all = Settings.Known.ToList();
            if (all.Count == 0)
            {
                Print(ctx, "BrasaVo: no features registered any settings");
                return;
            }

            Print(ctx, $"BrasaVo {CorePlugin.PluginVersion} - {all.Count} setting(s):");

            // Settings are grouped by feature and groups sorted without regard to case; settings
            // within a group keep their registration order.
            foreach (var group in all.GroupBy(s => s.Feature).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                Print(ctx, "  " + group.Key);
                foreach (var s in group)
                    Print(ctx, "    " + s.ShortName + " = " + s.ValueText + (s.IsRemote ? "  (from server)" : ""));
            }

            Print(ctx, $"use 'brasavo get <setting>' for details, 'brasavo set <setting> <value>' to change one");
        }

        private static string Describe(SettingBase s) =>
            s.FullName + " = " + s.ValueText +
            "  [" + s.TypeHint + ", default " + s.DefaultText + ", " + (s.Scope == Scope.Server ? "server-owned" : "per-player") +
            (s.IsRemote ? ", currently from the server" : "") + "]" +
            (string.IsNullOrEmpty(s.Description) ? "" : Environment.NewLine + "   " + s.Description);

        private static bool Print(Terminal ctx, string text)
        {
            // With no terminal context, output goes to the log so the command still reports
            // somewhere.
            if (ctx != null) ctx.AddString(text);
            else CorePlugin.Log.LogInfo(text);
            return true;
        }
    }
}
