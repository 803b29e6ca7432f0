using PixelPfusch.Core.Common;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Effects;

/// <summary>What a debris piece looks like; <see cref="Shard"/> also marks a short-lived splinter.</summary>
public enum DebrisShape
{
    Beam, Floor, Panel, Window, Ladder, Tank, Garden, Windmill, Pool, Sign, Flag, Foundation, Crate, Shard, Rock,
}

/// <summary>A movable piece: a cast-off ring, a knocked-loose girder, a slab of the roof.</summary>
public sealed class Debris
{
    public int Id { get; init; }

    public DebrisShape Shape { get; init; }
    public int Variant { get; init; }

    public double X;
    public double Y;          // pivot
    public double Vx;
    public double Vy;
    public double Angle;      // radians
    public double AngVel;

    public double HalfW { get; init; }
    public double HalfH { get; init; }
    public double Mass { get; init; }

    /// <summary>Tiny pieces: short life once landed, never part of the ground pile.</summary>
    public bool IsShard { get; init; }

    /// <summary>Spawned by a pointer poke.</summary>
    public bool FromPoke { get; init; }

    /// <summary>Seconds since spawn.</summary>
    public double Age;

    /// <summary>True once settled (on a part or on the ground pile).</summary>
    public bool Resting;
    public Part? RestingOn;   // null = ground or pile

    /// <summary>Shards count down to removal after landing.</summary>
    public double Life = double.PositiveInfinity;

    /// <summary>
    /// Half-height of the rotated box. At angle 0 this is HalfH, and at a right angle it is HalfW.
    /// </summary>
    public double VerticalExtent => Math.Abs(HalfW * Math.Sin(Angle)) + Math.Abs(HalfH * Math.Cos(Angle));
    public double HorizontalExtent => Math.Abs(HalfW * Math.Cos(Angle)) + Math.Abs(HalfH * Math.Sin(Angle));

    /// <summary>The unit with a job reserved for this piece, or -1. Reserved pieces are never
    /// recycled or kicked.</summary>
    public int ReservedBy = -1;
}
