/*
 * The vocabularies for worker state: the carried item, the emote, the job step, the animation and
 * the overall mode. For the first three, None is the zero value.
 */
namespace PixelPfusch.Core.Workers;

public enum CarryKind { None, Beam, Panel, Ladder, Crate, Debris, Flag, Sign }

public enum Emote { None, Exclaim, Question, Curse, Note, Heart, Sweat, Idea, Zzz }

public enum JobStep { None, ToDepot, Picking, ToSite, Working, ToDump, Dumping, Returning }

public enum WorkerAnim
{
    Idle, IdleScratch, IdleCoffee, IdleLook, Walk, Carry, Pick, Hammer, Climb, Stumble,
    Angry, Laugh, Cheer, Jump, Tumble, Dazed, Flee, PlantFlag, Wait,
}

public enum WorkerMode { Normal, Falling, Reacting, Fleeing, Finale, Spectating }
