/// <summary>
/// Reports a unit's native cost. Custom units get their cost from their saved unit file, which is
/// re-read when it changes. Refresh takes new file text from ArenaSavedUnitRevision and accepts it
/// only if its m_id matches this blueprint's GUID and its cost fields have the expected JSON types.
/// It then commits the text so the same contents are not applied twice. NativeCost picks among
/// three sources according to what the last accepted file said.
/// </summary>
internal sealed class ArenaSavedCardCost
{
	private readonly Landfall.TABS.UnitBlueprint unit;

	/// <summary>
	/// Stays null until a valid file is read, and NativeCost then falls back to GetUnitCost. False
	/// selects the auto cost and true selects price.
	/// </summary>
	private bool? custom;

	private int price;

	private readonly ArenaSavedUnitRevision revision = new ArenaSavedUnitRevision();

	internal uint NativeCost
	{
		get
		{
			if (!this.custom.HasValue)
			{
				return this.unit.GetUnitCost(true);
			}
			if (!this.custom.Value)
			{
				return this.unit.GetAutoCost(true);
			}
			// The ushort cast keeps only the low 16 bits, so a price of 70000 is reported as 4464.
			return (uint)((ushort)this.price);
		}
	}

	internal ArenaSavedCardCost(Landfall.TABS.UnitBlueprint source)
	{
		this.unit = source;
		if (!source.IsCustomUnit)
		{
			return;
		}
		string id = source.Entity.GUID.ToString();
		// When FilePath is empty, the path is rebuilt as
		// UnitDirectoryPath/<guid>/<guid><FileEndingUnit>.
		this.revision.Watch(string.IsNullOrEmpty(source.FilePath) ? System.IO.Path.Combine(Landfall.TABS.Workshop.CustomContentFilePaths.UnitDirectoryPath, id, id + Landfall.TABS.Workshop.CustomContentFilePaths.FileEndingUnit) : source.FilePath);
		// The first TryRead after Watch reads synchronously, so a custom price is known as soon as
		// construction finishes.
		this.Refresh(0f);
	}

	internal void Refresh(float now)
	{
		string contents;
		if (!this.revision.TryRead(now, out contents))
		{
			return;
		}
		try
		{
			Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(contents);
			Newtonsoft.Json.Linq.JObject idObject = root["m_id"] as Newtonsoft.Json.Linq.JObject;
			int modId;
			int unitId;
			int cost;
			// Rejects files whose m_id belongs to another unit. Both id parts must be JSON
			// integers.
			if (idObject == null || !ArenaSavedCardCost.Integer(idObject["m_modID"], out modId) || !ArenaSavedCardCost.Integer(idObject["m_ID"], out unitId) || modId != this.unit.Entity.GUID.m_modID || unitId != this.unit.Entity.GUID.m_ID)
			{
				return;
			}
			Newtonsoft.Json.Linq.JToken useCustomToken = root["useCustomCost"];
			// A quoted value such as "5" fails these type checks, and the whole file is then
			// ignored.
			if (useCustomToken == null || (useCustomToken.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) || !ArenaSavedCardCost.Integer(root["customCost"], out cost))
			{
				return;
			}
			bool useCustom = (bool)root["useCustomCost"];
			// A negative cost is rejected only when it would actually be used. With useCustom
			// false, price is never read.
			if (useCustom && cost < 0)
			{
				return;
			}
			this.custom = useCustom;
			this.price = cost;
			// Only accepted contents are committed. Rejected text is offered again on every poll
			// until the file changes to something valid.
			this.revision.Commit(contents);
		}
		catch (Newtonsoft.Json.JsonException)
		{
		}
	}

	private static bool Integer(Newtonsoft.Json.Linq.JToken token, out int value)
	{
		value = 0;
		// Accepts only integer tokens that fit in an int. A value such as 3000000000 fails
		// TryParse, so this returns false.
		return token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.Integer && int.TryParse(token.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
	}
}
