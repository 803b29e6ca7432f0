using PixelPfusch.Core.Common;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Effects;

/// <summary>A landing during one simulation step; <c>Floor</c> is null on the ground.</summary>
public readonly record struct DebrisImpact(Debris Piece, Part? Floor, double Speed, double X, double Y);

/// <summary>Rubble system: cast-off parts, knocked-loose girders, roof slabs and finale shards with simple physics — gravity, building floors and the ground pile, no piece-to-piece contact. Capped.</summary>
public sealed class DebrisSystem
{
    /// <summary>
    /// Chunks and shards are capped separately, and the shard cap is also used when a chunk is
    /// downgraded to a shard.
    /// </summary>
    public const int MaxChunks = 220;
    public const int MaxShards = 260;
    public const double Gravity = 300;

    private readonly List<Debris> _pieces = [];
    private int _nextId = 1;

    public IReadOnlyList<Debris> Pieces => _pieces;
    public int ChunkCount { get; private set; }
    public int ShardCount { get; private set; }
    public int FlyingCount { get; private set; }

    /// <summary>Ground level: how high the rubble has piled up per world column. A settled piece stamps its top edge over its horizontal extent; later pieces land on it. Ground that is not yet piled has height 0.</summary>
    private double[] _pile = Array.Empty<double>();
    /// <summary>
    /// Set when a ground-resting chunk leaves the pile; the pile is rebuilt lazily at the start of
    /// Update.
    /// </summary>
    private bool _pileDirty;

    public void Resize(int width)
    {
        // At least one column, so PileHeight and StampPile always have a valid index range.
        _pile = new double[Math.Max(1, width)];
        _pileDirty = true;
    }

    /// <summary>Height of the rubble at a world column (0 = bare ground).</summary>
    public double PileHeight(double x)
    {
        int c = (int)x;
        // The unsigned comparison rejects negative columns as well as columns past the end;
        // outside the world the ground is 0.
        return (uint)c < (uint)_pile.Length ? _pile[c] : 0;
    }

    /// <summary>Creates a piece and enforces caps: shards over the cap are dropped; at the chunk cap the first settled, unreserved ground chunk is recycled, and if there is none a shard is spawned instead. Optional <paramref name="vx"/>/<paramref name="vy"/> override random scatter.</summary>
    public Debris? Spawn(DebrisShape shape, double x, double y, double halfW, double halfH, double angle,
        double mass, Rng rng, int variant = 0, bool fromPoke = false, double vx = double.NaN, double vy = double.NaN)
    {
        bool shard = shape == DebrisShape.Shard;
        if (shard && ShardCount >= MaxShards) return null;
        if (!shard && ChunkCount >= MaxChunks)
        {
            // Pieces are appended in spawn order, so the first match is the oldest eligible chunk.
            var oldest = _pieces.FirstOrDefault(p => !p.IsShard && p.Resting && p.RestingOn == null && p.ReservedBy < 0);
            // The fallback shard may itself return null when the shard cap is also full.
            if (oldest is null) return Spawn(DebrisShape.Shard, x, y, 1, 1, angle, 1, rng, 0);
            Remove(oldest);
        }

        var d = new Debris
        {
            Id = _nextId++, Shape = shape, Variant = variant, X = x, Y = y,
            HalfW = halfW, HalfH = halfH, Mass = mass, Angle = angle,
            IsShard = shard, FromPoke = fromPoke,
            Vx = double.IsNaN(vx) ? rng.Range(-18, 18) : vx,
            Vy = double.IsNaN(vy) ? rng.Range(-5, 25) : vy,
            AngVel = rng.Range(-3, 3) * (shard ? 3 : 1),
        };
        _pieces.Add(d);
        if (shard) ShardCount++; else ChunkCount++;
        return d;
    }

    public void Remove(Debris d)
    {
        if (!_pieces.Remove(d)) return;
        if (d.IsShard) ShardCount--; else ChunkCount--;

        // A vanished ground piece dirties the pile; it is rebuilt on the next update.
        if (d.Resting && d.RestingOn is null) _pileDirty = true;
    }

    public void Clear()
    {
        _pieces.Clear();
        ChunkCount = ShardCount = 0;
        // The pile is zeroed directly here, so no rebuild is needed.
        Array.Clear(_pile);
    }

    /// <summary>Advances one fixed step. Floor surfaces come from the building; landings are appended to <paramref name="impacts"/>.</summary>
    public void Update(double dt, Building b, int worldWidth, List<DebrisImpact> impacts)
    {
        if (_pileDirty) RebuildPile();

        int flying = 0;

        // Iterates backwards so that Remove inside the loop does not skip the next piece.
        for (int i = _pieces.Count - 1; i >= 0; i--)
        {
            var d = _pieces[i];
            d.Age += dt;
            if (d.Resting)
            {
                if (d.IsShard)
                {
                    d.Life -= dt;
                    if (d.Life <= 0)
                    {
                        Remove(d);
                        continue;
                    }
                }

                // The floor this piece lay on is gone: let it fall again.
                if (d.RestingOn == null || b.Parts.Contains(d.RestingOn)) continue;
                d.Resting = false;
                d.RestingOn = null;
                d.Vy = 0;
            }

            flying++;
            // The bottom is taken before moving, so a fast piece that passes several floor tops in
            // one step still hits the highest one.
            double prevBottom = d.Y - d.VerticalExtent;
            d.Vy -= Gravity * dt;
            d.X += d.Vx * dt;
            d.Y += d.Vy * dt;
            d.Angle += d.AngVel * dt;

            // Walls only at the world edges.
            double ext = d.HorizontalExtent;
            if (d.X < ext) { d.X = ext; d.Vx = Math.Abs(d.Vx) * 0.4; }
            if (d.X > worldWidth - ext) { d.X = worldWidth - ext; d.Vx = -Math.Abs(d.Vx) * 0.4; }

            double bottom = d.Y - d.VerticalExtent;

            // falling: collide with floor tops it crosses this step
            if (d.Vy < 0)
            {
                // Floors are 24 units apart. For example, a bottom moving from 50 to 20 checks
                // level 2 (48) and stops at level 1 (24).
                int topFloor = (int)Math.Floor(prevBottom / GridSpec.StoryHeight);
                int bottomFloor = (int)Math.Ceiling(bottom / GridSpec.StoryHeight);
                bool stopped = false;
                for (int level = Math.Min(topFloor, b.Grid.MaxLevel); level >= Math.Max(1, bottomFloor) && !stopped; level--)
                {
                    double surface = level * GridSpec.StoryHeight;
                    if (surface > prevBottom + 0.01 || surface < bottom - 0.01) continue;
                    var part = b.FloorAt(b.Grid.BayAt(d.X), level);
                    if (part == null) continue;
                    impacts.Add(new DebrisImpact(d, part, -d.Vy, d.X, surface));
                    // Shards are destroyed as soon as they touch a floor rather than bouncing.
                    if (d.IsShard) { d.Life = 0; stopped = true; Remove(d); break; }
                    Bounce(d, surface, part);
                    stopped = true;
                }

                if (stopped) continue;
            }

            // Ground or rubble pile
            double pileTop = PileHeight(d.X);
            // The pile check also runs for rising pieces, so a piece below the pile top is pushed
            // up onto it.
            if (bottom <= pileTop)
            {
                impacts.Add(new DebrisImpact(d, null, -d.Vy, d.X, pileTop));
                Bounce(d, pileTop, null);
            }
        }

        FlyingCount = flying;
    }

    private void Bounce(Debris d, double surface, Part? onFloor)
    {
        d.Y = surface + d.VerticalExtent;
        // Impacts slower than 45 settle. A faster impact bounces with 28% of its speed, so a piece
        // at 100 rebounds at 28 and settles on the next landing.
        if (Math.Abs(d.Vy) < 45 || d.IsShard)
        {

            // Settles: snap to the nearest square angle so pieces read as frames/blocks.
            double snap = d.HalfW > d.HalfH * 1.5 ? Math.PI : Math.PI / 2;
            d.Angle = Math.Round(d.Angle / snap) * snap;
            d.Y = surface + d.VerticalExtent;
            d.Vx = d.Vy = d.AngVel = 0;
            d.Resting = true;
            d.RestingOn = onFloor;
            // The Id spreads shard lifetimes between 2.5 and 4.9 seconds, so shards landing
            // together do not all vanish in the same frame.
            if (d.IsShard) d.Life = 2.5 + (d.Id % 7) * 0.4;
            if (onFloor == null && !d.IsShard) StampPile(d);
        }
        else
        {
            d.Vy = -d.Vy * 0.28;
            d.Vx *= 0.6;
            d.AngVel *= 0.5;
        }
    }

    private void StampPile(Debris d)
    {
        double half = d.HorizontalExtent;
        double top = d.Y + d.VerticalExtent;
        // Trimming one unit from each side keeps neighbouring columns from being raised by a
        // piece's edge.
        int from = Math.Max(0, (int)(d.X - half + 1));
        int to = Math.Min(_pile.Length - 1, (int)(d.X + half - 1));
        // Pile height is capped at 14, so rubble never builds up higher than that.
        for (int c = from; c <= to; c++) _pile[c] = Math.Max(_pile[c], Math.Min(top, 14));
    }

    private void RebuildPile()
    {
        Array.Clear(_pile);
        foreach (var d in _pieces)
            if (d.Resting && d.RestingOn == null && !d.IsShard) StampPile(d);
        _pileDirty = false;
    }

    /// <summary>Pushes nearby loose pieces away from a point. Reserved pieces are left alone.</summary>
    public void Kick(double x, double y, double radius, double speed, Rng rng)
    {
        foreach (var d in _pieces)
        {
            double dx = d.X - x, dy = d.Y - y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Pieces exactly at the radius still get k = 0 and are woken with only the base 20
            // upward speed.
            if (dist > radius || d.ReservedBy >= 0) continue;
            double k = 1 - dist / radius;
            // The pile must be rebuilt before this chunk stops counting toward it.
            if (d.Resting && d.RestingOn == null && !d.IsShard) _pileDirty = true;

            d.Resting = false;
            d.RestingOn = null;
            // At the kick point the direction is undefined, so a random horizontal sign is used
            // instead.
            d.Vx += (dist > 0.1 ? dx / dist : rng.Sign()) * speed * k;
            d.Vy += speed * k * 0.8 + 20;
            d.AngVel += rng.Range(-6, 6) * k;
        }
    }

    /// <summary>Lets a piece sitting on a now-removed part fall again.</summary>
    public void WakeOn(Part floor)
    {
        // Reference comparison ties pieces to a specific Part instance, regardless of any equality
        // override.
        foreach (var d in _pieces)
            if (ReferenceEquals(d.RestingOn, floor))
            {
                d.Resting = false;
                d.RestingOn = null;
            }
    }
}
