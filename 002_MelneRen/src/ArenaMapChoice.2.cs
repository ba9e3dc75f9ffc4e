/*
 * Holds the chosen map index, with -1 meaning random, saved as text in a file under the BepInEx
 * config folder, and Round, the map actually used this round. Load reads the file only on its
 * first call. Load and Decide both clamp the choice to the map count and then re-roll Round.
 */
using System;
using System.IO;
using UnityEngine;

internal static class ArenaMapChoice {
    internal const int Random = -1;
    internal static int Choice = Random, Round;
    private static bool loaded;

    private static string File => Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "map.txt");

    internal static void Load(int count) {
        if (!loaded) {
            loaded = true;
            try {
                if (System.IO.File.Exists(File) && int.TryParse(System.IO.File.ReadAllText(File).Trim(), out int map))
                    Choice = map;
            } catch (Exception e) {
                Debug.LogWarning("MelneRen: map choice not read: " + e.Message);
            }
        }

        if (Choice < Random || Choice >= count) {
            Choice = Random;
        }

        Roll(count);
    }

    internal static void Decide(int choice, int count) {
        Choice = choice < Random || choice >= count ? Random : choice;
        Roll(count);
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, Choice.ToString());
        } catch (Exception e) {
            Debug.LogWarning("MelneRen: map choice not saved: " + e.Message);
        }
    }

    /// <summary>
    /// With Random, Round is drawn from 0 to count - 1; the Max keeps the range non-empty, so a
    /// count of 0 gives 0.
    /// </summary>
    private static void Roll(int count) => Round = Choice == Random ? UnityEngine.Random.Range(0, Mathf.Max(1, count)) : Choice;
}
