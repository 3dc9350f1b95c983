/*
 * Counts down to a server shutdown that is asked for by dropping files into the BrasaVo.Core
 * config folder. Tick is given the current time in seconds. Every two seconds it calls Look, which
 * handles the cancel file before the request file, so if both are present the new request stays in
 * play. While a restart is pending, Tick turns the seconds left into warnings at fixed points and
 * finally quits the application. Every announcement goes through Say, which logs it and sends a
 * centre-screen message to every peer.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// Announces a restart asked for through a file in the config folder,
    /// warns as it gets near, and quits when the time is up.
    ///
    /// restart.txt asks for one: its first line is the minutes to wait, the
    /// rest a message to add. restart-cancel.txt calls it off. Each file is
    /// read once and deleted.
    /// </summary>
    internal sealed class Restart
    {
        /// <summary>
        /// Warning points in seconds, largest first. Tick announces each one at most once, and only
        /// within five seconds after it is reached.
        /// </summary>
        private static readonly int[] WarnAt = { 600, 300, 120, 60, 30, 10 };

        private readonly string _dir = Path.Combine(Paths.ConfigPath, "BrasaVo.Core");
        private float _nextLook;
        private float _endsAt = -1f;
        /// <summary>
        /// The lowest warning point already announced. A point fires only while it is below this
        /// value.
        /// </summary>
        private int _warned = int.MaxValue;
        private string _message = "";

        public bool Pending => _endsAt >= 0f;

        public void Tick(float now)
        {
            if (now >= _nextLook)
            {
                // The folder is checked only every two seconds, not on every tick.
                _nextLook = now + 2f;
                Look(now);
            }
            if (!Pending) return;

            // Whole seconds left, rounded up: 59.2 seconds left gives 60, so the 60 point fires.
            int left = Mathf.CeilToInt(_endsAt - now);
            // A point fires when it has been reached, is below the last one announced, and was
            // reached less than five seconds ago. For a 0.25-minute request, _warned starts at 15,
            // so 30 never fires; 10 fires once left reaches 10.
            foreach (int point in WarnAt)
                if (left <= point && _warned > point && left > point - 5)
                {
                    _warned = point;
                    Say($"The server restarts in {Words(point)}. Find somewhere safe and log out.");
                }
            if (left <= 0)
            {
                // Clearing _endsAt first makes Pending false, so every later tick returns early.
                _endsAt = -1f;
                Say("The server is restarting now.");
                CorePlugin.Log.LogWarning("Restart: the time is up; saving the world and quitting for the server's host to start it again");
                Application.Quit();
            }
        }

        private void Look(float now)
        {
            string request = Path.Combine(_dir, "restart.txt");
            string cancel = Path.Combine(_dir, "restart-cancel.txt");
            try
            {
                if (File.Exists(cancel))
                {
                    File.Delete(cancel);
                    if (Pending)
                    {
                        _endsAt = -1f;
                        Say("The server restart is called off.");
                        CorePlugin.Log.LogInfo("Restart: called off");
                    }
                }
                if (!File.Exists(request)) return;

                string[] lines = File.ReadAllLines(request);
                File.Delete(request); // read it once
                // Five minutes when the first line is missing or is not a number; any number is
                // held between 15 seconds and two hours.
                float minutes = 5f;
                if (lines.Length > 0 && float.TryParse(lines[0].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float m)) minutes = Mathf.Clamp(m, 0.25f, 120f);
                // Every line after the first is joined with spaces into the extra message.
                _message = lines.Length > 1 ? string.Join(" ", lines, 1, lines.Length - 1).Trim() : "";
                _endsAt = now + minutes * 60f;
                // Rounded up like Tick's count, so 2.5 minutes is 150 seconds, which Words says as
                // 2 minutes. Starting _warned at this total stops any point at or above it, such
                // as 300 for a five-minute request, from being announced a second time.
                int total = Mathf.CeilToInt(minutes * 60f);
                _warned = total; // the first thing said is how long there is
                Say($"The server restarts in {Words(total)}. Find somewhere safe and log out."
                    + (_message.Length > 0 ? " " + _message : ""));
                CorePlugin.Log.LogWarning($"Restart: asked for, in {minutes} minute(s)"
                    + (_message.Length > 0 ? ": " + _message : ""));
            }
            catch (Exception e)
            {
                // A failure to read or delete is logged rather than thrown, so Tick keeps running
                // and the folder is checked again later.
                CorePlugin.Log.LogError("Restart: could not read the request: " + e.Message);
            }
        }

        /// <summary>
        /// Whole minutes from 120 seconds up, rounded down (150 gives 2 minutes); "1 minute" for 60
        /// to 119; otherwise seconds.
        /// </summary>
        private static string Words(int seconds)
        {
            if (seconds >= 120) return $"{seconds / 60} minutes";
            if (seconds >= 60) return "1 minute";
            return $"{seconds} seconds";
        }

        private static void Say(string text)
        {
            // A message to everyone.
            CorePlugin.Log.LogInfo("Restart: told everyone: " + text);
            // With no routed RPC instance the message is only logged.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
        }
    }
}
