/*
 * A fixed pool of 700 particles used as a ring. Emit overwrites the slot at the cursor even if
 * that particle is still alive, so the oldest emissions are replaced once the pool wraps. Burst
 * fans Emit calls out in random directions. Update ages and moves each live slot with per-kind
 * motion and counts the survivors. All exposes the whole array, dead slots included, so readers
 * must check Alive.
 */
using PixelPfusch.Core.Common;

namespace PixelPfusch.Core.Effects;

/// <summary>Particle flavours; each has its own motion. Particles never affect gameplay.</summary>
public enum ParticleKind { Dust, Smoke, Spark, Chip, Splash, Leaf, Star, Note }

public struct Particle
{
    public ParticleKind Kind;
    public double X, Y;
    public double Vx, Vy;
    public double Life, MaxLife;
    public int Size;
    /// <summary>
    /// A random value from 0 to 999 that offsets the sway phase of Leaf and Note particles.
    /// </summary>
    public int Seed;
    public bool Alive => Life > 0;
}

/// <summary>Tiny decorative-effects system: dust, smoke, sparks, chips, splashes, leaves, stars and notes. Ring buffer, no side effects.</summary>
public sealed class ParticleSystem
{
    public const int Capacity = 700;

    private readonly Particle[] _particles = new Particle[Capacity];
    private int _next;
    public int ActiveCount { get; private set; }

    public ReadOnlySpan<Particle> All => _particles;

    public void Emit(ParticleKind kind, double x, double y, double vx, double vy, double life, int size, Rng rng)
    {
        // The slot is edited by reference; a copy of the struct would leave the array unchanged.
        ref var p = ref _particles[_next];
        p.Kind = kind;
        p.X = x;
        p.Y = y;
        p.Vx = vx;
        p.Vy = vy;
        p.Life = life;
        p.MaxLife = life;
        p.Size = size;
        p.Seed = rng.Next(1000);
        _next = (_next + 1) % Capacity;
    }

    /// <summary>A radial scatter from one point (impacts, dust bursts, confetti bursts).</summary>
    public void Burst(ParticleKind kind, double x, double y, int count, double speed, double life, Rng rng, double up = 0)
    {
        for (int i = 0; i < count; i++)
        {
            double a = rng.Range(0, Math.PI * 2);
            // Speed is scaled by 0.3 to 1.0, so a burst fills a disc rather than a thin ring.
            double s = rng.Range(0.3, 1.0) * speed;
            Emit(kind, x + rng.Range(-2, 2), y + rng.Range(-2, 2),
                Math.Cos(a) * s, Math.Sin(a) * s + up,
                life * rng.Range(0.6, 1.2), kind == ParticleKind.Smoke ? rng.Range(2, 4) : 1, rng);
        }
    }

    public void Update(double dt)
    {
        int active = 0;
        for (int i = 0; i < Capacity; i++)
        {
            ref var p = ref _particles[i];
            // Slots never emitted keep Life 0 from array defaults and are skipped like expired
            // ones.
            if (p.Life <= 0) continue;
            p.Life -= dt;
            switch (p.Kind)
            {
                case ParticleKind.Dust or ParticleKind.Smoke:
                    p.Vx *= 1 - 1.5 * dt;
                    // Drag of about 1.5 per second on both axes, plus a small upward drift of 4
                    // per second squared.
                    p.Vy = p.Vy * (1 - 1.5 * dt) + 4 * dt;
                    break;
                case ParticleKind.Leaf:
                    p.Vy -= 20 * dt;
                    // Vx is replaced rather than accumulated, so leaves sway around their fall
                    // line as Life runs down.
                    p.Vx = Math.Sin(p.Life * 6 + p.Seed) * 10;
                    break;
                case ParticleKind.Note:
                    // Notes have no gravity and only sway sideways.
                    p.Vx = Math.Sin(p.Life * 5 + p.Seed) * 8;
                    break;
                case ParticleKind.Star:
                    break;
                default:
                    // Spark, Chip and Splash fall at 240 per second squared.
                    p.Vy -= 240 * dt;
                    break;
            }

            p.X += p.Vx * dt;
            p.Y += p.Vy * dt;
            // Only these three kinds stop at y = 0, keeping half their sideways speed. Other kinds
            // can move below zero.
            if (p.Y < 0 && p.Kind is ParticleKind.Spark or ParticleKind.Chip or ParticleKind.Splash)
            {
                p.Y = 0;
                p.Vy = 0;
                p.Vx *= 0.5;
            }

            // Counted after the decrement, so a particle that expires this step is not counted.
            if (p.Life > 0) active++;
        }

        ActiveCount = active;
    }

    public void Clear()
    {
        Array.Clear(_particles);
        ActiveCount = 0;
    }
}
