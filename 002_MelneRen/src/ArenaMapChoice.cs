/*
 * Keeps the map pick, where -1 means random, and reads it once per process from a text file in the
 * config folder. Load clamps the pick to the current map count and rolls Round from it. Decide
 * does the same for a new pick, then writes it back. File errors are logged, never thrown.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

// A picked map, kept across launches in the config folder.
internal static class ArenaMapChoice {
	internal const int Random = -1;
	internal static int Choice = Random;
	// The map the current match is on, rolled from the choice.
	internal static int Round;

	static bool loaded;
	static string File { get { return Path.Combine(Paths.ConfigPath, "MelneRen", "map.txt"); } }

	internal static void Load(int count) {
		if (!loaded) {
			loaded = true;
			try {
				int parsed;
				if (System.IO.File.Exists(File) && int.TryParse(System.IO.File.ReadAllText(File).Trim(), out parsed)) { Choice = parsed; }
			} catch (Exception e) { Debug.LogWarning("MelneRen: map choice not read: " + e.Message); }
		}
		// This check runs on every call, because the map count can be lower than when the file was
		// read; a saved 5 with a count of 3 becomes -1.
		if (Choice < Random || Choice >= count) { Choice = Random; }
		Roll(count);
	}

	internal static void Decide(int choice, int count) {
		Choice = choice < Random || choice >= count ? Random : choice;
		Roll(count);
		try {
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(File));
			System.IO.File.WriteAllText(File, Choice.ToString());
		} catch (Exception e) { Debug.LogWarning("MelneRen: map choice not saved: " + e.Message); }
	}

	static void Roll(int count) { Round = Choice == Random ? UnityEngine.Random.Range(0, Mathf.Max(1, count)) : Choice; }
}
