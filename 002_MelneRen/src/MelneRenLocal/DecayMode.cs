/*
 * Decay modes; Damaging aliases PercentMaxHealth, so both equal zero.
 */
namespace MelneRenLocal
{
    internal enum DecayMode
    {
        PercentMaxHealth,
        FixedHealth,
        Damaging = PercentMaxHealth,
    }
}
