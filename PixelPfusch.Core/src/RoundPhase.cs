/*
 * The round phases, declared from Building through the finale and collapse to Intermission.
 */
namespace PixelPfusch.Core;

public enum RoundPhase
{
    Building,
    FinaleAscent,
    FinaleCeremony,
    Collapse,
    Dust,
    Cleanup,
    Sign,
    Intermission,
}
