/// <summary>
/// Watches one file and hands back its text only when it differs from the last committed version.
/// The first TryRead after Watch reads synchronously. Later calls start a background read no more
/// often than PollInterval, and pick up its result on a later call once it finishes. The caller
/// must call Commit after applying text, or the same text keeps returning. Reset clears the path,
/// so TryRead stays false until Watch is called again.
/// </summary>
internal sealed class ArenaSavedUnitRevision
{
	internal const float PollInterval = 0.1f;

	private string path;

	private string applied;

	private float next;

	private bool first;

	private System.Threading.Tasks.Task<string> pending;

	internal void Watch(string file)
	{
		this.path = file;
		this.applied = null;
		this.next = 0f;
		this.first = true;
		this.pending = null;
	}

	internal bool TryRead(float now, out string contents)
	{
		contents = null;
		if (string.IsNullOrEmpty(this.path))
		{
			return false;
		}
		string text;
		if (this.first)
		{
			this.first = false;
			// The first read also schedules the next poll, so background polling begins one
			// interval later.
			this.next = now + ArenaSavedUnitRevision.PollInterval;
			text = ArenaSavedUnitRevision.Read(this.path);
		}
		else
		{
			if (this.pending == null)
			{
				if (now < this.next)
				{
					return false;
				}
				this.next = now + ArenaSavedUnitRevision.PollInterval;
				string file = this.path;
				// Only one read is in flight at a time. Capturing the path in a local keeps a
				// later Watch or Reset from changing which file this task reads.
				this.pending = System.Threading.Tasks.Task.Run<string>(() => ArenaSavedUnitRevision.Read(file));
			}
			if (!this.pending.IsCompleted)
			{
				return false;
			}
			System.Threading.Tasks.Task<string> task = this.pending;
			this.pending = null;
			text = task.GetAwaiter().GetResult();
		}
		// Read returns null on IO or permission errors, and null, blank or already-committed text
		// all report no change.
		if (string.IsNullOrWhiteSpace(text) || string.Equals(text, this.applied, System.StringComparison.Ordinal))
		{
			return false;
		}
		contents = text;
		return true;
	}

	private static string Read(string file)
	{
		try
		{
			return System.IO.File.ReadAllText(file);
		}
		catch (System.IO.IOException)
		{
		}
		catch (System.UnauthorizedAccessException)
		{
		}
		return null;
	}

	internal void Commit(string contents)
	{
		this.applied = contents;
	}

	internal void Reset()
	{
		this.path = null;
		this.applied = null;
		this.next = 0f;
		this.pending = null;
		this.first = false;
	}
}
