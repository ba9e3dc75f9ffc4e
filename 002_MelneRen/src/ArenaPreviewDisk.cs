/*
 * Saves and loads preview snapshots as one cache file per key. Write validates a snapshot, encodes
 * it into a gzip-compressed payload, and prefixes a header of signature, revision, key and SHA-256
 * of the payload. It then writes the result through a temporary file. Read undoes each step: it
 * checks the header and checksum, decompresses through a byte-limited stream, and decodes with a
 * cap on every count. It then requires the stream to end exactly and runs the same validation. Any
 * malformed, truncated or unreadable file makes Read return null instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

internal static class ArenaPreviewDisk {

  /// <summary>
  /// Written into every header, and Read returns null for any other value, so a change to the
  /// Encode/Decode layout needs a new revision.
  /// </summary>
  internal const int Revision = 1;
  const int Magic = 0x41525043;
  /// <summary>
  /// The 128 MiB limit is applied three times: to the file size on read, to the compressed payload
  /// on write, and to the decompressed bytes through BoundedRead.
  /// </summary>
  const int MaxBytes = 128 * 1048576;

  /// <summary>
  /// Accepts exactly 64 lowercase hex digits, which is the form Hash returns, so uppercase digits
  /// fail. Keys that pass contain no path separators, which is why ModelPath and TexturePath can
  /// join them into paths.
  /// </summary>
  internal static bool ValidKey(string key) {

    return key != null && key.Length == 64 &&
      key.All(c => (c >= '0' && c <= '9') ||
        (c >= 'a' && c <= 'f'));
  }

  /// <summary>
  /// BitConverter gives "AB-CD-..." for the 32 hash bytes; removing the dashes and lowering the
  /// case leaves 64 characters that pass ValidKey.
  /// </summary>
  internal static string Hash(byte[] bytes) {

    using (var sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(bytes))
        .Replace("-", "").ToLowerInvariant();
  }

  internal static string ModelPath(string directory, string key) {

    // An invalid key throws ArgumentException, which Read catches and turns into null.
    if (!ValidKey(key))
      throw new ArgumentException("Invalid preview cache key.");
    return Path.Combine(directory, "models", key + ".preview");
  }

  internal static string TexturePath(string directory, string key) {

    if (!ValidKey(key))
      throw new ArgumentException("Invalid preview texture key.");
    return Path.Combine(directory, "textures", key + ".png");
  }

  internal static ArenaPreviewSnapshot Read(
      string directory, string key) {

    // EndOfStreamException from a truncated file is an IOException, so it also lands in the filter
    // below, and a damaged file reads the same as a missing one.
    try {
      string path = ModelPath(directory, key);
      if (!File.Exists(path)) return null;
      // The size is checked before ReadAllBytes, so an oversized file is never loaded into memory.
      if (new FileInfo(path).Length > MaxBytes) return null;

      byte[] bytes = File.ReadAllBytes(path);
      using (var outer = new BinaryReader(new MemoryStream(bytes, false))) {
        // The fields are read in the order Write produced them, and the stored key must equal the
        // requested one, so a file renamed to another key is rejected.
        if (outer.ReadInt32() != Magic || outer.ReadInt32() != Revision ||
            outer.ReadString() != key) return null;
        // On a short file ReadBytes returns fewer than 32 bytes, so the comparison against the
        // 32-byte hash fails and Read returns null.
        byte[] checksum = outer.ReadBytes(32);
        byte[] payload = outer.ReadBytes(
          bytes.Length - (int)outer.BaseStream.Position);
        // The checksum covers the compressed bytes, so corruption is caught before any
        // decompression work.
        using (var sha = SHA256.Create())
          if (!checksum.SequenceEqual(sha.ComputeHash(payload)))
            return null;

        // GZip decompresses, BoundedRead caps the decompressed bytes at MaxBytes, and
        // BufferedStream batches the many small reads BinaryReader makes.
        using (var input = new GZipStream(
            new MemoryStream(payload, false), CompressionMode.Decompress))
        using (var limited = new BoundedRead(input, MaxBytes))
        using (var buffered = new BufferedStream(limited, 65536))
        using (var reader = new BinaryReader(buffered)) {
          var snapshot = Decode(reader);
          // Leftover bytes after a complete decode mean the content does not match this layout, so
          // the file is rejected.
          if (reader.BaseStream.ReadByte() != -1) return null;
          // Validate throws InvalidDataException, which the filter below turns into null.
          Validate(snapshot);
          return snapshot;
        }
      }
    }
    catch (Exception exception) when (
        exception is IOException ||
        exception is InvalidDataException ||
        exception is ArgumentException ||
        exception is InvalidOperationException ||
        exception is OverflowException)
      { return null; }
  }

  internal static void Write(
      string directory, string key, ArenaPreviewSnapshot data) {

    // Applies the same checks Read applies, so a file written here is never rejected on load for
    // its content.
    Validate(data);
    byte[] payload;
    using (var buffer = new MemoryStream()) {
      // leaveOpen keeps the buffer usable. The gzip stream must be disposed at the end of this
      // using, before ToArray, so that its final block reaches the buffer.
      using (var gzip = new GZipStream(
          buffer, CompressionLevel.Fastest, true))
      using (var out2 = new BufferedStream(gzip, 65536))
      using (var writer = new BinaryWriter(out2))
        Encode(writer, data);
      payload = buffer.ToArray();
    }
    // Only the compressed size is limited here; Read separately limits the decompressed size.
    if (payload.Length > MaxBytes)
      throw new InvalidDataException(
        "Preview cache exceeds its size limit.");
    using (var file = new MemoryStream()) {
      using (var writer = new BinaryWriter(file, Encoding.UTF8, true)) {
        writer.Write(Magic);
        writer.Write(Revision);
        writer.Write(key);
        using (var sha = SHA256.Create())
          writer.Write(sha.ComputeHash(payload));
        writer.Write(payload);
      }
      // ModelPath checks the key again, so an invalid key throws here, after encoding and before
      // any disk access.
      AtomicWrite(ModelPath(directory, key), file.ToArray());
    }
  }

  /// <summary>
  /// Writes to a uniquely named temporary file beside the target, then replaces or moves it into
  /// place, so the target path only receives a fully written file. The finally block removes the
  /// temporary file if the replace or move failed.
  /// </summary>
  internal static void AtomicWrite(string path, byte[] contents) {

    Directory.CreateDirectory(Path.GetDirectoryName(path));
    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllBytes(temp, contents);
      if (File.Exists(path))
        File.Replace(temp, path, null);
      else
        File.Move(temp, path);
    }
    finally {
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  /// <summary>
  /// The order and types written here define the payload layout, and Decode must read them
  /// identically. A null part Name is stored as "".
  /// </summary>
  static void Encode(BinaryWriter w, ArenaPreviewSnapshot d) {
    w.Write(d.Ground); w.Write(d.Members);
    // Every array is length-prefixed with an Int32, nested index arrays included, which is what
    // Count reads back.
    w.Write(d.Meshes.Length);
    foreach (var m in d.Meshes) {
      w.Write(m.Asset);
      Floats(w, m.Vertices); Floats(w, m.Normals);
      Floats(w, m.Tangents); Floats(w, m.UV);
      Floats(w, m.Colors); Ints(w, m.Topologies);
      w.Write(m.Indices.Length);
      foreach (var index in m.Indices) Ints(w, index);
    }
    w.Write(d.Materials.Length);
    foreach (var material in d.Materials) {
      Floats(w, material.Color); Floats(w, material.Scale);
      Floats(w, material.Offset); w.Write(material.Texture);
      w.Write(material.WrapU); w.Write(material.WrapV);
      w.Write(material.Filter); w.Write(material.Aniso);
    }
    w.Write(d.Parts.Length);
    foreach (var part in d.Parts) {
      w.Write(part.Mesh); w.Write(part.Member); Ints(w, part.Materials);
      Floats(w, part.Matrix); w.Write(part.Effect);
      w.Write(part.Name ?? "");
    }
  }

  /// <summary>
  /// Mirrors Encode. Every length goes through Count before allocation, so a corrupt count cannot
  /// request a huge array. For example, Vertices allows at most 6,000,000 floats, the same bound
  /// Validate applies.
  /// </summary>
  static ArenaPreviewSnapshot Decode(BinaryReader r) {
    var snapshot = new ArenaPreviewSnapshot {
      Ground = r.ReadSingle(),
      Members = Count(r, 4096),
      Meshes = new ArenaPreviewSnapshot.MeshData[Count(r, 16384)]
    };
    for (int i = 0; i < snapshot.Meshes.Length; i++) {
      snapshot.Meshes[i] = new ArenaPreviewSnapshot.MeshData {
        Asset = r.ReadString(),
        Vertices = Floats(r, 6000000), Normals = Floats(r, 6000000),
        Tangents = Floats(r, 8000000), UV = Floats(r, 4000000),
        Colors = Floats(r, 8000000), Topologies = Ints(r, 128),
        Indices = new int[Count(r, 128)][]
      };
      for (int j = 0; j < snapshot.Meshes[i].Indices.Length; j++)
        snapshot.Meshes[i].Indices[j] = Ints(r, 12000000);
    }
    snapshot.Materials = new ArenaPreviewSnapshot.MaterialData[
      Count(r, 32768)];
    for (int i = 0; i < snapshot.Materials.Length; i++)
      snapshot.Materials[i] = new ArenaPreviewSnapshot.MaterialData {
        Color = Floats(r, 4), Scale = Floats(r, 2), Offset = Floats(r, 2),
        Texture = r.ReadString(), WrapU = r.ReadInt32(),
        WrapV = r.ReadInt32(), Filter = r.ReadInt32(),
        Aniso = r.ReadInt32()
      };
    snapshot.Parts = new ArenaPreviewSnapshot.PartData[Count(r, 32768)];
    for (int i = 0; i < snapshot.Parts.Length; i++)
      snapshot.Parts[i] = new ArenaPreviewSnapshot.PartData {
        Mesh = r.ReadInt32(), Member = r.ReadInt32(),
        Materials = Ints(r, 128), Matrix = Floats(r, 16),
        Effect = r.ReadBoolean(), Name = r.ReadString()
      };
    return snapshot;
  }

  /// <summary>
  /// Used by both Read and Write. It throws InvalidDataException at the first failed condition, and
  /// rv rejects NaN and infinite floats.
  /// </summary>
  internal static void Validate(ArenaPreviewSnapshot d) {

    Action<bool> Require = value => {
      if (!value) throw new InvalidDataException(
        "Invalid preview snapshot.");
    };
    Require(d != null && rv(d.Ground) && d.Members > 0 &&
      d.Members <= 4096 && d.Meshes != null && d.Materials != null &&
      d.Parts != null && d.Meshes.Length != 0 &&
      d.Meshes.Length <= 16384 &&
      d.Materials.Length <= 32768 && d.Parts.Length != 0 &&
      d.Parts.Length <= 32768);
    foreach (var mesh in d.Meshes) {
      Require(mesh != null && mesh.Asset != null);
      // A mesh with a non-empty Asset refers to something by key and must carry no geometry: every
      // array must be empty, and no further checks apply to it.
      if (mesh.Asset.Length > 0) {
        Require(ValidKey(mesh.Asset) && new[] {
            mesh.Vertices, mesh.Normals, mesh.Tangents, mesh.UV,
            mesh.Colors }.All(a => a != null && a.Length == 0) &&
          mesh.Topologies != null && mesh.Topologies.Length == 0 &&
          mesh.Indices != null && mesh.Indices.Length == 0);
        continue;
      }
      // Vertices hold xyz triples, so 9 floats make 3 vertices.
      Require(mesh != null && mesh.Vertices != null &&
        mesh.Vertices.Length != 0 &&
        mesh.Vertices.Length <= 6000000 &&
        mesh.Vertices.Length % 3 == 0);
      int vertices = mesh.Vertices.Length / 3;
      // Each optional stream is either empty or has one entry per vertex, sized 3, 4, 2 and 4.
      // With 3 vertices, UV must be 0 or 6 floats long.
      Require((mesh.Normals != null && (mesh.Normals.Length == 0 ||
          mesh.Normals.Length == vertices * 3)) &&
        (mesh.Tangents != null && (mesh.Tangents.Length == 0 ||
          mesh.Tangents.Length == vertices * 4)) &&
        (mesh.UV != null && (mesh.UV.Length == 0 ||
          mesh.UV.Length == vertices * 2)) &&
        (mesh.Colors != null && (mesh.Colors.Length == 0 ||
          mesh.Colors.Length == vertices * 4)));
      Require(new[] { mesh.Vertices, mesh.Normals,
          mesh.Tangents, mesh.UV, mesh.Colors }.All(
          a => a.All(rv)));
      // Each index array is paired with one topology code, and there must be 1 to 128 such pairs.
      Require(mesh.Topologies != null && mesh.Indices != null &&
        mesh.Topologies.Length == mesh.Indices.Length &&
        mesh.Indices.Length != 0 && mesh.Indices.Length <= 128);
      // Only the listed topology codes are accepted, and every index must fall inside the vertex
      // range.
      for (int i = 0; i < mesh.Indices.Length; i++)
        Require((new[] { 0, 2, 3, 4, 5 }).Contains(
          mesh.Topologies[i]) &&
          mesh.Indices[i] != null &&
          mesh.Indices[i].Length <= 12000000 &&
          mesh.Indices[i].All(index => index >= 0 && index < vertices));
    }
    // Wrap codes must be in 0–3, filter in 0–2 and aniso in 0–16. Texture must be either empty or
    // a valid key.
    foreach (var material in d.Materials)
      Require(material != null && material.Color != null &&
        material.Color.Length == 4 && material.Color.All(rv) &&
        material.Scale != null && material.Scale.Length == 2 &&
        material.Scale.All(rv) && material.Offset != null &&
        material.Offset.Length == 2 && material.Offset.All(rv) &&
        material.Texture != null &&
        (material.Texture == "" || ValidKey(material.Texture)) &&
        material.WrapU >= 0 && material.WrapU <= 3 &&
        material.WrapV >= 0 && material.WrapV <= 3 &&
        material.Filter >= 0 && material.Filter <= 2 &&
        material.Aniso >= 0 && material.Aniso <= 16);
    // Parts must point at an existing mesh and a member below Members. Material entries may be -1
    // or a valid material index.
    foreach (var part in d.Parts)
      Require(part != null && part.Mesh >= 0 &&
        part.Mesh < d.Meshes.Length && part.Member >= 0 &&
        part.Member < d.Members && part.Materials != null &&
        part.Materials.Length <= 128 &&
        part.Materials.All(i => i >= -1 &&
          i < d.Materials.Length) && part.Matrix != null &&
        part.Matrix.Length == 16 && part.Matrix.All(rv));
  }

  static void Floats(BinaryWriter w, float[] data) {
    w.Write(data.Length);
    foreach (var value in data) w.Write(value);
  }

  static void Ints(BinaryWriter w, int[] data) {
    w.Write(data.Length);
    foreach (var value in data) w.Write(value);
  }

  /// <summary>
  /// Rejects negative counts and counts above the caller's cap before they are used as array sizes.
  /// </summary>
  static int Count(BinaryReader r, int maximum) {
    int value = r.ReadInt32();
    if (value < 0 || value > maximum)
      throw new InvalidDataException("Invalid preview count.");
    return value;
  }

  static float[] Floats(BinaryReader r, int maximum) {
    var data = new float[Count(r, maximum)];
    for (int i = 0; i < data.Length; i++) data[i] = r.ReadSingle();
    return data;
  }

  static int[] Ints(BinaryReader r, int maximum) {
    var data = new int[Count(r, maximum)];
    for (int i = 0; i < data.Length; i++) data[i] = r.ReadInt32();
    return data;
  }

  /// <summary>
  /// True only for finite values; used for every float the snapshot stores.
  /// </summary>
  internal static bool rv(float f) {
    return !float.IsNaN(f) && !float.IsInfinity(f);
  }

  /// <summary>
  /// Counts the bytes read from source and throws once more than maximum have come through.
  /// </summary>
  sealed class BoundedRead : Stream {
    readonly Stream source;
    readonly long maximum;
    long read;
    internal BoundedRead(Stream source, long maximum) {
      this.source = source;
      this.maximum = maximum;
    }
    public override int Read(byte[] buffer, int offset, int count) {
      // Asks for at most one byte beyond the remaining allowance, so an overrun is seen without
      // reading further. With maximum 10 and read 10, it requests 1 byte, and if that byte arrives
      // read becomes 11 and it throws.
      int n = source.Read(buffer, offset, (int)Math.Min(count,
        maximum - read + 1));
      read += n;
      if (read > maximum)
        throw new InvalidDataException(
          "Preview cache exceeds its size limit.");
      return n;
    }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length {
      get { throw new NotSupportedException(); }
    }
    public override long Position {
      get { return read; }
      set { throw new NotSupportedException(); }
    }
    public override void Flush() { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) {
      throw new NotSupportedException();
    }
    public override void SetLength(long value) {
      throw new NotSupportedException();
    }
    public override void Write(byte[] b, int o, int n) {
      throw new NotSupportedException();
    }
  }
}
