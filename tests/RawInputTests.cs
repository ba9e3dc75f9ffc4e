/*
 * Fires scripted mouse and keyboard events and drains them from ArenaRawDevices, checking that
 * each event carries its own device id along with its movement, button or key values.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public sealed class RawInputTests
    {
        [Fact]
        public void RawDevicesTellTwoMiceAndKeyboardsApart()
        {
            // The feed is resolved against the assembly that holds ArenaRawDevices before any
            // devices are opened.
            RawInputFeed.Resolve(typeof(ArenaRawDevices).Assembly);
            using var devices = new ArenaRawDevices();
            Assert.Equal("", devices.Error);
            var seen = new List<ArenaDeviceEvent>();
            InputScript.Fire(new InputEvent { Device = "mouse1", Action = "move", Args = new[] { "960", "540" } });
            // The first move is a warm-up. The loop polls for up to 100 rounds of 10 ms until it
            // arrives, and the event is then discarded, so the checked batch starts empty.
            for (int i = 0; i < 100 && seen.Count < 1; i++) { Thread.Sleep(10); devices.Drain(seen.Add); }
            seen.Clear();
            InputScript.Fire(new InputEvent { Device = "mouse1", Action = "move", Args = new[] { "970", "530" } });
            InputScript.Fire(new InputEvent { Device = "mouse2", Action = "down", Args = new[] { "Right" } });
            InputScript.Fire(new InputEvent { Device = "keyboard2", Action = "down", Args = new[] { "Space" } });
            for (int i = 0; i < 100 && seen.Count < 3; i++) { Thread.Sleep(10); devices.Drain(seen.Add); }
            Assert.Equal(3, seen.Count);
            // The move from (960, 540) to (970, 530) arrives as a change of (10, 10). X grows by
            // 10, while Y is reported with the opposite sign to the scripted coordinate, which
            // drops by 10.
            Assert.Equal((0x1001L, 10f, 10f), (seen[0].Device, seen[0].X, seen[0].Y));
            Assert.Equal((0x1002L, 4), (seen[1].Device, seen[1].Buttons));
            Assert.Equal((0x2002L, 1, 0x20, true), (seen[2].Device, seen[2].Kind, seen[2].Key, seen[2].Down));
        }
    }
}
