/*
 * Checks that each spell asset reader refuses a changed or missing file and loads again once the
 * original bytes are back. Each test releases any loaded copy first, changes the file on disk, and
 * restores it in a finally block, so the shared host never keeps a damaged asset. The sound loader
 * is checked the same way. A bad wav does not throw; the loader logs a message and returns no
 * clip. A small WAV image is also built in memory to check which formats the wave reader accepts.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>The spell asset readers: each refuses a file that differs from what its definition pins, and loads again once it is back.</summary>
    [Collection("host")]
    public sealed class SpellAssetsTests
    {
        private readonly HostFixture host;
        public SpellAssetsTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Every file is read from the whirlpool assets' directory, so all six readers share that
        /// one folder.
        /// </summary>
        private static string Folder => ArenaWhirlpoolAssets.DirectoryPath;

        /// <summary>
        /// Any name not listed, such as RadioactiveZone.motion, falls through to the radioactive
        /// reader.
        /// </summary>
        private static (Action Ensure, Action Release) Reader(string file) => file switch
        {
            "Whirlpool.mesh" => (ArenaWhirlpoolAssets.Ensure, ArenaWhirlpoolAssets.Release),
            "Bomb.png" => (ArenaBombAssets.Ensure, ArenaBombAssets.Release),
            "BoulderStone.png" => (BeltetiaMelneRen.ArenaBoulderAssets.Ensure, BeltetiaMelneRen.ArenaBoulderAssets.Release),
            "LightningPlasmaAtlas.png" => (ArenaLightningAssets.Ensure, ArenaLightningAssets.Release),
            "OrbitalBeams.png" => (ArenaOrbitalAssets.Ensure, ArenaOrbitalAssets.Release),
            _ => (ArenaRadioactiveAssets.Ensure, ArenaRadioactiveAssets.Release),
        };

        [Theory]
        [InlineData("Whirlpool.mesh")]
        [InlineData("Bomb.png")]
        [InlineData("BoulderStone.png")]
        [InlineData("LightningPlasmaAtlas.png")]
        [InlineData("OrbitalBeams.png")]
        [InlineData("RadioactiveZone.motion")]
        public void ReaderRefusesAFileWhoseHashDiffersAndLoadsItOnceRestored(string file)
        {
            var (ensure, release) = Reader(file);
            string path = Path.Combine(Folder, file);
            byte[] original = File.ReadAllBytes(path);
            // The reader is released before the file is changed, so the next Ensure has to read
            // from disk.
            release();
            try
            {
                // A single extra zero byte is enough to change the file's hash.
                File.WriteAllBytes(path, original.Concat(new byte[] { 0 }).ToArray());
                Assert.Throws<InvalidDataException>(ensure);
                File.Delete(path);
                // With the file deleted, the same Ensure reports a missing file instead of bad
                // data.
                Assert.Throws<FileNotFoundException>(ensure);
            }
            finally { File.WriteAllBytes(path, original); }
            ensure();
            // For the bomb, the explosion is prepared again against the content database after the
            // reload.
            if (file == "Bomb.png") ArenaBombExplosion.Prepare(DM.ContentDatabase.Instance());
        }

        [Fact]
        public void SpellSoundsLoadCheckedWavsAndStaySilentWhenOneIsChanged()
        {
            string path = Path.Combine(ArenaSpellAudio.Folder, "bomb_land.wav");
            byte[] original = File.ReadAllBytes(path);
            ArenaSpellAudio.Release();
            var log = host.LogFromNow();
            try
            {
                File.WriteAllBytes(path, original.Concat(new byte[] { 0, 0 }).ToArray());
                // Starting and ending a track is what makes the sound loader run. The two extra
                // bytes make it fail, log the mismatch and leave the clip null instead of
                // throwing.
                ArenaSpellAudio.End(ArenaSpellAudio.Begin(UnityEngine.Vector3.zero, null));
                Assert.Null(ArenaSpellAudio.Clip("bomb_land"));
                Assert.Contains(log(), l => l.Contains("Spell sounds unavailable: Spell sound hash mismatch: bomb_land.wav"));
            }
            finally { File.WriteAllBytes(path, original); ArenaSpellAudio.Release(); }
            ArenaSpellAudio.End(ArenaSpellAudio.Begin(UnityEngine.Vector3.zero, null));
            Assert.Equal(8, ArenaSpellAudio.Clip("bomb_land").samples);
            Assert.NotNull(ArenaSpellAudio.Clip("whirlpool_ocean_surge_current_loop"));
            // a generated clip that a track still waits to play outlives the generated-clip cache starting over
            var track = ArenaSpellAudio.Begin(UnityEngine.Vector3.zero, null).Timed("queued", 1, d => new float[441], 5);
            // The 66 different durations, from 0.05 up to 0.70 in steps of 0.01, each ask for a
            // new generated clip.
            for (int i = 0; i < 66; i++) ArenaSpellAudio.Generated("other", 0.05 + i * 0.01, d => new float[441]);
            // One frame is run so the queued cue on the track is processed before its clip is
            // checked.
            host.Run.RunFrames(1);
            Assert.True(track.Cues[0].Clip);
            ArenaSpellAudio.End(track);
        }

        [Fact]
        public void WaveReaderTakesMono16BitPcmAndStereoOnlyWhenAllowed()
        {
            // Builds a PCM WAV image: a RIFF header, a 16-byte fmt chunk with format 1, the given
            // channels, rate and bits, with byte rate and block align derived from them, and an
            // 8-byte data chunk of zeros.
            byte[] Wav(short channels, short bits, int rate) => new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' }.Concat(BitConverter.GetBytes(40))
                .Concat("WAVEfmt "u8.ToArray()).Concat(BitConverter.GetBytes(16)).Concat(BitConverter.GetBytes((short)1)).Concat(BitConverter.GetBytes(channels))
                .Concat(BitConverter.GetBytes(rate)).Concat(BitConverter.GetBytes(rate * channels * bits / 8)).Concat(BitConverter.GetBytes((short)(channels * bits / 8)))
                .Concat(BitConverter.GetBytes(bits)).Concat("data"u8.ToArray()).Concat(BitConverter.GetBytes(8)).Concat(new byte[8]).ToArray();
            // Eight data bytes of 16-bit mono give 4 samples.
            Assert.Equal(4, ArenaSpellAudio.Wave("mono", Wav(1, 16, 8000)).samples);
            Assert.Throws<InvalidDataException>(() => ArenaSpellAudio.Wave("stereo", Wav(2, 16, 8000)));
            // Stereo is accepted only when the extra flag is passed. The same 8 bytes then hold 2
            // samples, each 2 channels by 2 bytes.
            Assert.Equal(2, ArenaSpellAudio.Wave("stereo", Wav(2, 16, 8000), true).samples);
            Assert.Throws<InvalidDataException>(() => ArenaSpellAudio.Wave("8-bit", Wav(1, 8, 8000)));
            // 8000 Hz is accepted and 4000 Hz is refused, so the lowest allowed rate lies above
            // 4000.
            Assert.Throws<InvalidDataException>(() => ArenaSpellAudio.Wave("slow", Wav(1, 16, 4000)));
        }
    }
}
