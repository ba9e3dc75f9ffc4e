/// <summary>
/// Stores the two players' deck selections as JSON, recording card ids as strings rather than
/// roster positions, so a deck still restores after the roster's sort order changes. Load maps each
/// saved id back to its index in roster.Entries and passes the indices to
/// ArenaDeckSelection.Restore. Save writes only complete selections, writing null for the rest,
/// through a temporary file that then replaces the target. Read and write failures are logged as
/// warnings instead of being thrown.
/// </summary>
internal sealed class ArenaDeckStore
{
    private readonly string file;

    internal ArenaDeckStore(string path)
    {
        this.file = path;
    }

	private sealed class Saved
	{
		public string[][] Players;
		public int Version = 1;
	}

	internal void Load(ArenaDeckSelection[] selections, MelneRenRoster roster)
	{
		if (!System.IO.File.Exists(this.file))
		{
			return;
		}
		try
		{
			ArenaDeckStore.Saved saved = Newtonsoft.Json.JsonConvert.DeserializeObject<ArenaDeckStore.Saved>(System.IO.File.ReadAllText(this.file));
			// A missing Players array or any Version other than 1 leaves the selections exactly as
			// they were before the call.
			if (saved == null || saved.Version != 1 || saved.Players == null)
			{
				return;
			}
			// Only the first two saved players are read, so extra entries are ignored. A shorter
			// array leaves the later selections untouched.
			for (int player = 0; player < System.Math.Min(2, saved.Players.Length); player++)
			{
				string[] ids = saved.Players[player];
				if (ids != null)
				{
					// FindIndex gives -1 for an id that is no longer in the roster, and Restore
					// receives that -1 together with the roster length.
					int[] indices = System.Linq.Enumerable.ToArray<int>(System.Linq.Enumerable.Select<string, int>(
								ids,
								(string id) => System.Array.FindIndex(roster.Entries, (MelneRenRoster.Entry e) => e.Card.Id.ToString() == id)
							)
						);
					selections[player].Restore(indices, roster.Entries.Length);
				}
			}
		}
		catch (System.Exception ex)
		{
			UnityEngine.Debug.LogWarning("MelneRen: saved decks could not be read: " + ex.Message);
		}
	}

	internal void Save(ArenaDeckSelection[] selections, MelneRenRoster roster)
	{
		try
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.file));
			ArenaDeckStore.Saved saved = new ArenaDeckStore.Saved
			{
				Players = System.Linq.Enumerable.ToArray<string[]>(
					System.Linq.Enumerable.Select<ArenaDeckSelection, string[]>(
						selections,
						delegate(ArenaDeckSelection s)
						{
							// An incomplete selection is written as null, and Load skips null
							// entries.
							if (!s.Complete)
							{
								return null;
							}
							return System.Linq.Enumerable.ToArray<string>(
								System.Linq.Enumerable.Select<int, string>(
									s.Cards,
									(int i) => roster.Entries[i].Card.Id.ToString()
								)
							);
						}
					)
				)
			};
			// Writing to a separate file first means a failed write cannot truncate the existing
			// save. File.Replace needs the target to exist, so a first save moves the file into
			// place instead.
			string temp = this.file + ".tmp";
			System.IO.File.WriteAllText(temp, Newtonsoft.Json.JsonConvert.SerializeObject(saved, Newtonsoft.Json.Formatting.Indented));
			if (System.IO.File.Exists(this.file))
			{
				System.IO.File.Replace(temp, this.file, null);
			}
			else
			{
				System.IO.File.Move(temp, this.file);
			}
		}
		catch (System.Exception ex)
		{
			UnityEngine.Debug.LogWarning("MelneRen: decks remain usable but could not be saved: " + ex.Message);
		}
	}
}
