/*
 * Checks that the shared host booted: the expected plugin is registered, the active scene is the
 * main menu, and its root object exists.
 */
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture host;
        public StartTests(HostFixture host) { this.host = host; }

        [Fact]
        public void HostLoadsToyBoxAndReachesTheMainMenu()
        {
            Assert.Contains("me.fern.toyBox", Chainloader.PluginInfos.Keys);
            Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // GameObject.Find returns null when no active object has that name, and Unity's bool
            // conversion then fails the assertion.
            Assert.True(GameObject.Find("MainMenu"));
        }
    }
}
