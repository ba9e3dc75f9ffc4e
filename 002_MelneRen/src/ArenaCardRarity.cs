/// <summary>
/// Five rarity tiers, numbered zero for Common up to four for Legendary.
/// </summary>
public enum ArenaCardRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
