/*
 * Checks Core's pieces in-process, with no separate host. These are the world scanner and its
 * consumers, taking ownership of an object, the API version gate, parsing setting values by type,
 * the join check's comparison of mod lists, and loading translation texts.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BrasaVo.Core;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>Core's calls for features, and the rules its jobs rest on.</summary>
    public class CoreRules
    {
        /// <summary>
        /// A scanner consumer that counts passes and keeps each object whose own prefab matches the
        /// hash it is handed.
        /// </summary>
        private sealed class Counter : IWorldScanConsumer
        {
            public int Begun, Ended;
            public readonly HashSet<ZDO> Seen = new HashSet<ZDO>();
            public void BeginPass() => Begun++;
            public void Visit(ZDO zdo, int prefabHash) { if (zdo.GetPrefab() == prefabHash) Seen.Add(zdo); }
            public void EndPass(float realtimeNow) => Ended++;
        }

        [Fact]
        public void FeaturesGetReadyOnceAndTheScannerWalksEveryObject()
        {
            InProcess.Start();
            var counter = new Counter();
            CorePlugin.Instance.Scanner.Add(counter);
            var far = ZDOMan.instance.CreateNewZDO(new Vector3(5000f, 0f, -7000f), 11);
            var near = ZDOMan.instance.CreateNewZDO(new Vector3(3f, 0f, 4f), 12);
            // Three rounds, each forcing a pass to finish and then stepping a short frame.
            for (int i = 0; i < 3; i++) { CorePlugin.Instance.Scanner.FinishPassNow(); StandIn.Frame(0.02f); }
            Assert.Equal(new[] { Role.Host }, InProcess.ReadyRoles);
            // The far object at (5000, -7000) is seen too, so the scan is not limited to the area
            // near the origin.
            Assert.Contains(far, counter.Seen);
            Assert.Contains(near, counter.Seen);
            // A pass may have begun without ending yet, so Begun is at least Ended.
            Assert.True(counter.Ended >= 1 && counter.Begun >= counter.Ended);
        }

        [Fact]
        public void TakeOwnershipHandsAnObjectToThisSession()
        {
            InProcess.Start();
            var zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 13);
            // Owner 999 makes the object belong to another session, not this one.
            zdo.SetOwner(999L);
            Assert.False(zdo.IsOwner());
            Assert.True(Compat.TakeOwnership(zdo));
            Assert.False(Compat.TakeOwnership(null));
        }

        [Fact]
        public void ANewerApiIsRefusedAndNamed()
        {
            InProcess.Start();
            Assert.True(CorePlugin.RequireApi("Older Feature", CorePlugin.ApiVersion));
            Assert.False(CorePlugin.RequireApi("Future Feature", CorePlugin.ApiVersion + 1));
            Assert.Contains("Future Feature", CorePlugin.RefusedFeatures);
            // The log names the refused feature and the API it needs, ApiVersion + 1 = 4, at Error
            // level.
            lock (InProcess.Log) Assert.Contains(InProcess.Log, l => l.Contains("Future Feature needs BrasaVo Core API 4") && l.Contains("Error"));
        }

        private enum Look { Plain, Fancy }

        [Fact]
        public void ValuesAreParsedByTheSettingsType()
        {
            InProcess.Start();
            var file = new ConfigFile(System.IO.Path.Combine(HostProcess.NewDir(), "t.cfg"), true);
            var flag = Settings.Register("Test Feature", file.Bind("T", "Flag", false, "a flag"));
            var count = Settings.Register("Test Feature", file.Bind("T", "Count", 3, "a count"), Scope.Player);
            var look = Settings.Register("Test Feature", file.Bind("T", "Look", Look.Plain, "a look"));
            // " 1 " is trimmed and read as true, while "yes" is refused.
            Assert.True(flag.TrySetFromText(" 1 ", out _));
            Assert.True(flag.Value);
            Assert.False(flag.TrySetFromText("yes", out string error));
            Assert.Equal("expected true or false", error);
            Assert.False(count.TrySetFromText("2.5", out error));
            Assert.Equal("expected a whole number", error);
            // Enum names are matched without regard to case, and ValueText gives the declared
            // spelling.
            Assert.True(look.TrySetFromText("fancy", out _));
            Assert.Equal("Fancy", look.ValueText);
            Assert.False(look.TrySetFromText("loud", out error));
            Assert.Equal("expected one of: Plain, Fancy", error);
            // Find takes the feature name with its space removed.
            Assert.Same(count, Settings.Find("TestFeature.Count"));
            // A setting registered without a scope is a server setting.
            Assert.Equal(Scope.Server, flag.Scope);
        }

        private static JoinCheck.Mod Mod(string guid, string name, string version) => new JoinCheck.Mod { Guid = guid, Name = name, Version = version };

        [Fact]
        public void JoinCheckAsksForMissingAndOlderModsLessTheExempt()
        {
            var server = new[] { Mod("com.a", "Alpha", "1.2.0"), Mod("com.b", "Beta", "2.0.0"), Mod("com.c", "Gamma", "1.0.0"), Mod("com.d", "Delta", "1.0.0") };
            var player = new[] { Mod("com.a", "Alpha", "1.10.0"), Mod("com.b", "Beta", "1.9.9") };
            Assert.Equal(new[] { "Beta 2.0.0 (you have 1.9.9)", "Gamma 1.0.0 (missing)" },
                JoinCheck.Lacking(server, player, " com.D , nothing"));
            Assert.Equal(new[] { "Beta 2.0.0 (you have 1.9.9)" }, JoinCheck.Lacking(server, player, "Gamma,delta"));
        }
    
        [Fact]
        public void APartsWordsReachTheTranslationTable()
        {
            InProcess.Start();
            Texts.Load(typeof(BrasaVo.NearbyChests.NearbyChestsPlugin).Assembly, "Texts.txt");
            // Loading the NearbyChests assembly's Texts.txt makes its keys usable through the
            // game's Localize with a $ prefix.
            Assert.StartsWith("Not enough room", Localization.instance.Localize("$brasavo_chests_noroom"));
            // Another language without these words still reads them in English.
            Localization.instance.SetupLanguage("Swedish");
            // Texts.Get falls back to the English words when the current language lacks them.
            Assert.StartsWith("Not enough room", Texts.Get("brasavo_chests_noroom"));
            Localization.instance.SetupLanguage("English");
        }
    }
}
