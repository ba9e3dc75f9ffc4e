/// <summary>
/// Tunable stat names, numbered zero for Gold through ten for TowersAcrossBridge.
/// </summary>
internal enum ArenaTuneStat
{
    Gold,
    Health,
    Damage,
    Speed,
    AttackSpeed,
    Size,
    Mass,
    Balance,
    Targeting,
    DeployDelay,
    TowersAcrossBridge,
}
