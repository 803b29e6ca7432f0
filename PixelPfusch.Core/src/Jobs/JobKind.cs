/*
 * The kinds of work a job can be, from building to placing signs.
 */
namespace PixelPfusch.Core.Jobs;

public enum JobKind { Build, Repair, Reinforce, Cleanup, PlaceSign, Scaffold }
