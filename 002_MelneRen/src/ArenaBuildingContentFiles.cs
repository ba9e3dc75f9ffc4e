/*
 * Writes seeded custom-content files without replacing anything already on disk. Seed and
 * SeedAddition each run at most once per marker file: they write whatever unit, icon and faction
 * files are missing through WriteNew, then write the marker, so later launches return false at
 * once. WriteNew writes to a uniquely named temp file and moves it into place, so a half-written
 * file never sits at the destination. SeedAddition updates an existing faction through a temp
 * file, a backup, and a check that the file is unchanged before File.Replace.
 */
using System;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using DM;
using UnityEngine;

internal static class ArenaBuildingContentFiles
{
    internal static string ContentPath(string root, string id, string extension) { return Path.Combine(root, id, id + extension); }

    /// <summary>Create a file only if nothing already has that path.</summary>
    internal static bool WriteNew(string path, byte[] bytes)
    {
        // The existence check alone can race; the move below decides for certain.
        if (File.Exists(path)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A GUID suffix keeps concurrent writers from sharing a temp file, and CreateNew fails
        // rather than reuse one.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(bytes, 0, bytes.Length);
            try
            {
                // Publish only when the destination still does not exist.
                File.Move(partial, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another writer created the destination first; other IO errors still propagate.
                return false;
            }
            return true;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>Seed both units, their icons, the faction and the local marker without
    /// ever replacing a pre-existing custom asset.</summary>
    internal static bool Seed(string marker, string unitRoot, string factionRoot,
        string forgeId, string bastionId, string factionId,
        Func<byte[]> forge, Func<byte[]> bastion, Func<byte[]> faction,
        Func<byte[]> forgeIcon, Func<byte[]> bastionIcon)
    {
        if (File.Exists(marker)) return false;
        // Every producer runs before any write, so a failing producer throws before anything
        // touches the disk.
        byte[] forgeBytes = forge(), bastionBytes = bastion(), factionBytes = faction(), forgeIconBytes = forgeIcon(), bastionIconBytes = bastionIcon();
        WriteNew(ContentPath(unitRoot, forgeId, ".unit"), forgeBytes);
        WriteNew(ContentPath(unitRoot, bastionId, ".unit"), bastionBytes);
        WriteNew(Path.Combine(unitRoot, forgeId, "icon.png"), forgeIconBytes);
        WriteNew(Path.Combine(unitRoot, bastionId, "icon.png"), bastionIconBytes);
        WriteNew(ContentPath(factionRoot, factionId, ".TABSFaction"), factionBytes);
        // The marker goes last, so a failure earlier leaves it absent; the next launch retries and
        // WriteNew skips the files already written.
        WriteNew(marker, new byte[] { 1 });
        return true;
    }

    /// <summary>Add the slingshot unit without replacing either existing unit. An existing
    /// faction is migrated in place after a backup of its previous bytes is kept.</summary>
    internal static bool SeedAddition(string marker, string unitRoot, string factionRoot,
        string unitId, string factionId, Func<byte[]> unit, Func<byte[]> icon,
        Func<byte[], byte[]> migrateFaction, string backupSuffix = ".before-slingshot")
    {
        if (File.Exists(marker)) return false;
        byte[] unitBytes = unit(), iconBytes = icon();
        string factionPath = ContentPath(factionRoot, factionId, ".TABSFaction");
        byte[] existing = File.Exists(factionPath) ? File.ReadAllBytes(factionPath) : null;
        // The faction is migrated only if it exists; a null result means no change is needed.
        byte[] migrated = existing == null ? null : migrateFaction(existing);
        WriteNew(ContentPath(unitRoot, unitId, ".unit"), unitBytes);
        WriteNew(Path.Combine(unitRoot, unitId, "icon.png"), iconBytes);
        if (migrated != null)
        {
            string partial = factionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(partial, migrated);
                // WriteNew keeps an older backup if one exists, so the earliest pre-migration
                // bytes survive repeated attempts.
                WriteNew(factionPath + backupSuffix, existing);
                // Rereads the faction and aborts if it changed since it was read, so edits made in
                // the meantime are not overwritten.
                if (!File.ReadAllBytes(factionPath).SequenceEqual(existing))
                    throw new IOException("Arena Buildings faction changed during new-unit setup; retry safely next launch.");
                // No backup argument is passed because the backup was already written above.
                File.Replace(partial, factionPath, null);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        WriteNew(marker, new byte[] { 1 });
        return true;
    }
}
