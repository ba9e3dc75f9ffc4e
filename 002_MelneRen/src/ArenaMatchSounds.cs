/*
 * Plays short synthesized audio cues for arena match moments. The constructor creates a child
 * object with a non-spatial AudioSource, borrows the UI click effect's mixer group and volume
 * multiplier when a sound bank is available, and renders three clips at 24 kHz. Each Update call
 * classifies the match's current moment and sounds a cue only when that moment changes. Dispose
 * destroys the child object and the three generated clips.
 */
using System;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

internal sealed class ArenaMatchSounds : IDisposable {
  private readonly GameObject root;
  private readonly AudioSource voice;
  private readonly AudioClip tick, chime, finish;
  private ArenaMatchRules previous;
  private int key = -1;

  internal ArenaMatchSounds(Transform owner) {
    root = new GameObject("Arena match cues");
    root.transform.SetParent(owner, false);
    voice = root.AddComponent<AudioSource>();
    // Spatial blend 0 keeps the cue at equal level wherever the listener is, and
    // ignoreListenerPause lets it play while the listener is paused.
    voice.playOnAwake = false; voice.spatialBlend = 0f; voice.dopplerLevel = 0f;
    voice.ignoreListenerPause = true; voice.volume = 0.32f; voice.priority = 32;
    var players = ServiceLocator.GetService<SoundPlayer>();
    var effect = players && players.soundBank ? players.soundBank.GetSoundEffectNonAlloc("UI", "Click", 1f, 1f) : null;
    if (effect != null) {
      voice.outputAudioMixerGroup = effect.overrideMixerGroup ? effect.overrideMixerGroup : effect.categoryMixerGroup;
      voice.volume *= effect.category.volumeMultiplier;
    }
    tick = Tone("Arena countdown", .12f, new[] { 784f }, false);
    chime = Tone("Arena phase change", .72f, new[] { 523.25f, 659.25f, 783.99f }, true);
    finish = Tone("Arena match over", .9f, new[] { 523.25f, 659.25f, 783.99f, 1046.5f }, true);
  }

  /// <summary>
  /// Mixes each note with its second and third harmonics under a 6 ms attack and an exponential
  /// decay. When sequence is set, note n starts n × 65 ms later, producing an arpeggio, and it
  /// decays at rate 7 rather than 35.
  /// </summary>
  static AudioClip Tone(string name, float duration, float[] notes, bool sequence) {
    // At 24 kHz, the .12 s tick needs 2880 samples.
    var samples = new float[(int)(24000 * duration)];
    for (int i = 0; i < samples.Length; i++) {
      double time = i / 24000.0, value = 0;
      for (int n = 0; n < notes.Length; n++) {
        double local = time - (sequence ? n * .065 : 0);
        if (local < 0) continue;
        double envelope = Math.Min(1, local / .006) * Math.Exp(-local * (sequence ? 7 : 35));
        double phase = 2 * Math.PI * notes[n] * local;
        value += (Math.Sin(phase) + .18 * Math.Sin(phase * 2) + .07 * Math.Sin(phase * 3)) * envelope;
      }
      // Ramps the last 40 ms down to zero so the clip ends without a click.
      double fade = Math.Min(1, (duration - time) / .04);
      // Dividing by the square root of the note count keeps chords from clipping; the four-note
      // finish is scaled by one half.
      samples[i] = (float)(value * .28 / Math.Sqrt(notes.Length) * fade);
    }
    var clip = AudioClip.Create(name, samples.Length, 1, 24000, false);
    clip.SetData(samples, 0); return clip;
  }

  internal void Update(ArenaMatchRules match) {
    // A different match object resets the key, so the new match's first moment can sound even if
    // its code matches the last one heard.
    if (!ReferenceEquals(match, previous)) { previous = match; key = -1; }
    var moment = ArenaMatchMoment.At(match);
    // Kind and number combine into one code, so a countdown step from 3 to 2 counts as a new
    // moment.
    int code = (int)moment.Kind * 100 + moment.Number;
    if (code == key) return;
    key = code;
    // The key is stored before this filter, so a moment seen more than .4 s late stays silent for
    // good and never fires on a later frame.
    if (moment.Kind == ArenaMatchMomentKind.None || moment.Kind == ArenaMatchMomentKind.Warning || moment.Age > .4f) return;
    // Countdown ticks rise in pitch as the number falls: number 3 gives 1 + 7 × .012 = 1.084.
    voice.pitch = moment.Kind == ArenaMatchMomentKind.Countdown ? 1 + (10 - moment.Number) * .012f : 1f;
    voice.PlayOneShot(moment.Kind == ArenaMatchMomentKind.Countdown ? tick : moment.Kind == ArenaMatchMomentKind.MatchOver ? finish : chime);
  }

  public void Dispose() {
    if (root) UnityEngine.Object.Destroy(root);
    if (tick) UnityEngine.Object.Destroy(tick);
    if (chime) UnityEngine.Object.Destroy(chime);
    if (finish) UnityEngine.Object.Destroy(finish);
  }
}
