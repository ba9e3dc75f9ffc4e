using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchOverlayTests
    {
        private readonly HostFixture host;
        public ArenaMatchOverlayTests(HostFixture host) { this.host = host; }

        /// <summary>Another plug-in's overlay canvas is hidden while the arena is up and shown again on leaving. Both split views
        /// show BATTLE!, at 180 s with even crowns SUDDEN DEATH! with a cue and the red edge shade; a princess tower falling then
        /// ends the match by sudden death and the results show RED VICTORY.</summary>
        [Fact]
        public void OvertimeShowsItsBannerCueAndShadeAndACrownWinsWhileOtherOverlaysHide()
        {
            var overlay = new GameObject("UCU overlay").AddComponent<Canvas>();
            overlay.gameObject.AddComponent(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("UCU"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("UCU").DefineType("Overlay", TypeAttributes.Public, typeof(MonoBehaviour)).CreateType());
            Object.DontDestroyOnLoad(overlay.gameObject);
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            string[] Banners() => Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.name == "Announcement").Select(t => t.text).ToArray();
            Assert.Equal(new[] { "BATTLE!", "BATTLE!" }, Banners());
            Assert.False(overlay.enabled);

            match.Tick(180.02f - (float)match.Elapsed);
            host.Run.RunFrames(10);
            Assert.Equal(ArenaMatchPhase.Overtime, match.Phase);
            Assert.Equal(new[] { "SUDDEN DEATH!", "SUDDEN DEATH!" }, Banners());
            Assert.True(GameObject.Find("Arena match cues").GetComponent<AudioSource>().isPlaying);
            host.Run.RunFrames(40);
            Assert.All(Object.FindObjectsOfType<ArenaOvertimeShade>(), s => Assert.True(ArenaMatchTests.Field<float>(s, "strength") > 0.9f));

            Object.FindObjectsOfType<ArenaTower>().First(t => t.Index == 4).Unit.data.healthHandler.TakeDamage(5000f, Vector3.forward);
            host.RunUntil(() => match.ResultsReady, 300, "the results screen");
            host.Run.RunFrames(5);
            Assert.Equal((0, ArenaMatchEnd.SuddenDeath), (match.Winner, match.Ending));
            Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.name == "Match result" && t.text == "RED VICTORY");
            Arena.ToMainMenu(host);
            Assert.True(overlay.enabled);
            Object.Destroy(overlay.gameObject);
        }
    }
}
