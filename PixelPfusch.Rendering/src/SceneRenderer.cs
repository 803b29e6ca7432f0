/*
 * Paints one frame of a building-site simulation into a pixel frame buffer. Render stores the
 * simulation, buffer, drawing height and time in fields that every private draw helper reads, so
 * the helpers only work during a Render call. It paints the structure, climbing aids, props,
 * debris, workers, visitors, particles and speech bubbles in a fixed order, and each layer covers
 * the ones before it. Simulation coordinates have y pointing up, and SY flips them into buffer
 * rows. Overload, shake and jumps make the tower sway: SwayAmplitude sets a per-frame amplitude
 * and frequency, and Dx and DxLevel scale that sway by storey. Debris sprites are built once per
 * shape and variant, then cached again per rotation step.
 */
using System;
using System.Collections.Generic;
using PixelPfusch.Core;
using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;
using PixelPfusch.Core.Visitors;
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Rendering;

public sealed partial class SceneRenderer
{
    /// <summary>
    /// S converts a storey count into simulation height (High * S), and it is also the flag pole's
    /// length. B is the pixel width of one bay, used for special parts and for centring signs.
    /// </summary>
    const int S = GridSpec.StoryHeight, B = GridSpec.BayWidth;

    /// <summary>
    /// A sign shows the entry at Variant % 8. For example, variant 10 gives index 2, "BÜRO".
    /// </summary>
    public static readonly string[] SignTexts = { "OK!", "VIP", "BÜRO", "LOFT", "WC", "TOP", "BAR", "SPA" };

    /// <summary>
    /// Render assigns these two fields before anything else runs; until the first Render call they
    /// hold null.
    /// </summary>
    Simulation _sim = null!;
    FrameBuffer _fb = null!;
    /// <summary>
    /// _h is the height of the drawing area above the reserved ground rows. SY maps simulation y =
    /// 0 onto row _h - 1.
    /// </summary>
    int _h, _ground;
    /// <summary>
    /// Simulation time, copied once per frame. Every flicker, wave and bob in this class is a
    /// function of it.
    /// </summary>
    double _t;
    /// <summary>
    /// SwayAmplitude rewrites this value each frame (3.1 or 17), so it must run before any Dx or
    /// DxLevel call.
    /// </summary>
    double _swayFreq = 3.1;

    public void Render(Simulation sim, FrameBuffer fb, int groundRows = 0)
    {
        _sim = sim; _fb = fb;
        // Ground rows are cut off the bottom. For example, a 200-row buffer with 20 ground rows
        // gives _h = 180, so y = 0 lands on row 179 and the ground rows lie below it.
        _h = fb.Height - groundRows;
        _ground = groundRows;
        _t = sim.Time;

        var b = sim.Building;
        // The amplitude is computed once, before any Dx call, because SwayAmplitude also sets the
        // frequency that Dx reads.
        int amp = SwayAmplitude();
        // Walls and windows go first so that columns, braces and floors, drawn afterwards, paint
        // over the panel edges.
        foreach (var p in b.Parts) if (p.Kind is PartKind.Wall or PartKind.Window) DrawPanel(p, Dx(p, amp));
        foreach (var p in b.Parts) if (p.Kind == PartKind.Column) DrawColumn(p, Dx(p, amp));
        foreach (var p in b.Parts) if (p.Kind is PartKind.Brace or PartKind.Strut) DrawBrace(p, Dx(p, amp));
        // Foundations take no sway offset, because they sit on the ground.
        foreach (var p in b.Parts) if (p.Kind == PartKind.Foundation) DrawFoundation(p);
        foreach (var p in b.Parts) if (p.Kind == PartKind.Floor) DrawFloor(p, Dx(p, amp));
        foreach (var p in b.Parts) if (p.Kind == PartKind.Ladder) DrawLadder(p, Dx(p, amp));
        // Special parts come after floors and ladders so that they stand on top of the slab they
        // belong to.
        foreach (var p in b.Parts) if (p.Kind is PartKind.Tank or PartKind.Garden or PartKind.Windmill or PartKind.Pool or
                                                     PartKind.Sign or PartKind.Flag or PartKind.Ramp or PartKind.Slide)
            DrawSpecial(p, Dx(p, amp));

        // Visible installations
        foreach (var r in sim.Ropes) DrawRope(r);
        // Ropes and scaffolds are drawn over the structure but under props, debris and workers.
        foreach (var s in sim.Scaffolds) DrawScaffold(s);

        // Props
        DrawDepot(sim.DepotX, sim.DepotStock);
        DrawContainer(sim.ContainerX);
        if (sim.SignX is { } sx) DrawAccidentSign(sx);

        // Resting debris goes behind the workers; flying debris is drawn after them so it passes
        // in front.
        foreach (var d in sim.Debris.Pieces) if (d.Resting) DrawDebris(d);
        foreach (var w in sim.Workers)
            if (!w.OnLadder) DrawWorker(w, amp);
        // Workers on ladders are drawn in a second pass, so a climber appears in front of anyone
        // walking past.
        foreach (var w in sim.Workers)
            if (w.OnLadder) DrawWorker(w, amp);
        foreach (var d in sim.Debris.Pieces) if (!d.Resting) DrawDebris(d);

        DrawVisitors();
        DrawParticles();
        // Speech bubbles are drawn last so that no sprite, visitor or particle can cover them.
        foreach (var w in sim.Workers) DrawEmote(w, amp);
    }

    // ---- coordinates -----------------------------------------------------
    int SY(double y) => _h - 1 - (int)Math.Round(y);
    /// <summary>
    /// SY flips an upward simulation height into a downward row, so y = 0 is row _h - 1 and y = 10
    /// is row _h - 11. SX just rounds.
    /// </summary>
    int SX(double x) => (int)Math.Round(x);

    /// <summary>
    /// This is shorthand for the current simulation's grid, so it is only usable after Render has
    /// set _sim.
    /// </summary>
    GridSpec G => _sim.Grid;

    // Overload sways the tower: nothing below a ratio of 0.85, up to two pixels as it climbs,
    // and full sway while the round is collapsing. A strong shake overrides it with a fast
    // hum (17 rad/s instead of the slow 3.1).
    int SwayAmplitude()
    {
        // When the round is not collapsing, sway grows with the highest load ratio. For example,
        // 0.9 gives 0.2, which rounds to 0; 1.1 gives 1.0; 1.35 and above clamp to 2.
        double a = _sim.Phase == Core.RoundPhase.Collapse ? 2.0 : Math.Clamp((_sim.MaxRatio - 0.85) * 4.0, 0, 2);
        // Jumps sway the frame while the jump lasts.
        if (_sim.Phase == Core.RoundPhase.FinaleCeremony && _sim.JumpIntensity > 0)
            a = Math.Max(a, Math.Min(2.0, _sim.JumpIntensity / 3.0));
        // The frequency is reset every frame so the hum stops as soon as the shake no longer wins.
        _swayFreq = 3.1;
        // Shake takes over only above 0.06 and only when Shake * 4 beats the load sway. For
        // example, Shake 0.2 on a calm frame gives 0.8 > 0, which is lifted to 1.0, so amp becomes
        // 1 at 17 rad/s.
        if (_sim.Shake > 0.06 && _sim.Shake * 4 > a)
        {
            a = Math.Min(2.0, Math.Max(1.0, _sim.Shake * 4));
            _swayFreq = 17.0; // the hum
        }
        // Math.Round rounds halves to even by default, so 0.5 becomes 0 and 1.5 becomes 2.
        return (int)Math.Round(a);
    }

    int Dx(Part p, int amp)
    {
        int r = 0;
        // An overloaded part twitches a pixel left or right, flickering with time.
        if (p.Ratio > 1.0)
        {
            // The slot advances 12 times per time unit, and the part's Id offsets it. On even
            // slots an even-Id part moves +1 and an odd-Id part moves -1; on odd slots it stays
            // put. For example, at _t = 0.5, Id 4 gives slot 10, so it moves +1, while Id 3 gives
            // slot 9, so it does not move.
            int slot = (int)(_t * 12) + p.Id;
            if (slot % 2 == 0) r = (p.Id % 2 == 0) ? 1 : -1;
        }
        // With no sway, only the overload twitch is applied.
        if (amp == 0) return r;
        // The part's higher level, as a fraction of the top level, scales the sway: ground parts
        // stay still and top parts get the full amplitude. Math.Max(1, …) guards against a
        // MaxLevel of 0. For example, amp 2, J2 = 3 and MaxLevel 6 give 0.5, which at a sine peak
        // is an offset of 1.
        double lvl = (double)Math.Max(p.J, p.J2) / Math.Max(1, G.MaxLevel);
        return (int)Math.Round(amp * lvl * Math.Sin(_t * _swayFreq)) + r;
    }

    /// <summary>
    /// This is the same sway as Dx, but for a bare level number and without the twitch. Workers and
    /// bubbles use it so they move with the floor they stand on.
    /// </summary>
    int DxLevel(int level, int amp)
        => amp == 0 ? 0 : (int)Math.Round(amp * (double)level / Math.Max(1, G.MaxLevel) * Math.Sin(_t * _swayFreq));

    /// <summary>
    /// An unchecked integer mix of two ints; overflow wraps. The same (a, b) always gives the same
    /// value, so hashed pixel positions stay fixed from frame to frame instead of flickering.
    /// </summary>
    static uint Hash(int a, int b) { unchecked { uint h = (uint)(a * 73856093) ^ (uint)(b * 19349663); h = (h ^ (h >> 13)) * 1540483477u; return h ^ (h >> 15); } }

    // ---- flagged damage -----------------------------------------------------
    void Cracks(Part p, int x0, int y0, int w, int h)
    {
        // Parts below 0.15 damage show no cracks.
        if (p.Damage < 0.15) return;
        // The number of marks grows with damage: 0.5 gives 4 and 1.0 gives 7.
        int n = (int)(p.Damage * 6) + 1;
        for (int i = 0; i < n; i++)
        {
            uint hh = Hash(p.Id, i);
            // The low hash bits pick x within the width and bits from 8 up pick y within the
            // height. Math.Max(1, …) keeps a zero-sized area from causing a modulo by zero.
            int x = x0 + (int)(hh % (uint)Math.Max(1, w));
            int y = y0 + (int)((hh >> 8) % (uint)Math.Max(1, h));
            _fb.Set(x, y, Pal.Crack);
            // Bit 16 chooses whether the second pixel steps down or up, which makes a short
            // diagonal.
            _fb.Set(x + 1, y + ((hh >> 16 & 1) == 0 ? 1 : -1), Pal.Crack);
            // Above 0.5 damage, each mark gets a third pixel.
            if (p.Damage > 0.5) _fb.Set(x - 1, y + 1, Pal.Crack);
        }
    }

    // ---- drawing -----------------------------------------------------
    void DrawFoundation(Part p)
    {
        // A 12×5 pad centred on the column line. Its top row is SY(4), so its bottom row, four
        // rows lower, is SY(0), the ground line.
        int x = SX(G.X(p.I)) - 6, y = SY(4);
        _fb.FillRect(x, y, 12, 5, Pal.Concrete);
        _fb.HLine(x, x + 11, y, Pal.ConcreteLight);
        _fb.HLine(x, x + 11, y + 4, Pal.ConcreteDark);
        _fb.VLine(x, y, y + 4, Pal.ConcreteDark);
        _fb.VLine(x + 11, y, y + 4, Pal.ConcreteDark);
        _fb.Set(x + 3, y + 2, Pal.ConcreteDark);
        _fb.Set(x + 8, y + 3, Pal.ConcreteDark);
    }

    void DrawColumn(Part p, int dx)
    {
        // Variant % 4 == 3 gives wood. Other variants are primer if even and steel if odd, so 7 is
        // wood, 6 primer and 5 steel.
        bool wood = p.Variant % 4 == 3;
        int x = SX(G.X(p.I)) - 2 + dx;
        // The top starts 4 rows below the upper level line, inside the band (rows +0 to +5) that a
        // floor at that level covers. Floors are drawn later, so they hide the joint.
        int top = SY(G.Y(p.J2)) + 4, bot = SY(G.Y(p.J));
        int w = p.Reinforced ? 6 : 4;
        // A reinforced column widens to 6 pixels and shifts one pixel left, which keeps it centred
        // on the same line.
        if (p.Reinforced) x--;
        uint c = wood ? Pal.Wood : (p.Variant % 2 == 0 ? Pal.Primer : Pal.Steel);
        uint light = wood ? Pal.WoodLight : (p.Variant % 2 == 0 ? Pal.PrimerLight : Pal.SteelLight);
        uint dark = wood ? Pal.WoodDark : (p.Variant % 2 == 0 ? Pal.PrimerDark : Pal.SteelDark);
        // Rows run from top to bot inclusive, hence the +1.
        _fb.FillRect(x, top, w, bot - top + 1, c);
        _fb.VLine(x, top, bot, Pal.Outline);
        _fb.VLine(x + w - 1, top, bot, Pal.Outline);
        _fb.VLine(x + 1, top, bot, light);
        // Only the 6-pixel reinforced column gets the inner dark stripe.
        if (w > 4) _fb.VLine(x + 3, top, bot, dark);

        if (wood)
        {
            // Wood gets a grain mark every 7 rows; steel and primer get a rivet every 6 rows near
            // the right edge.
            for (int yy = top + 3; yy < bot; yy += 7)
                _fb.Set(x + 2, yy, dark);
        }
        else
        {
            for (int yy = top + 2; yy < bot; yy += 6) _fb.Set(x + w - 2, yy, Pal.Rivet);
        }
        if (p.Patched)
        {
            // The tape is 3 rows tall at the column's midpoint and overhangs one pixel on each
            // side.
            int my = (top + bot) / 2;
            _fb.FillRect(x - 1, my, w + 2, 3, Pal.Tape);
            _fb.HLine(x - 1, x + w, my + 1, Pal.TapeDark);
        }
        Cracks(p, x, top, w, bot - top);
    }

    void DrawBrace(Part p, int dx)
    {
        // The lower end sits one row above the lower level line and the upper end four rows below
        // the upper level line, so the member fits between the slabs.
        int x1 = SX(G.X(p.I)) + dx, y1 = SY(G.Y(p.J)) - 1;
        int x2 = SX(G.X(p.I2)) + dx, y2 = SY(G.Y(p.J2)) + 4;
        // A strut whose two ends share a column index is drawn as an upright post instead of a
        // diagonal.
        if (p.Kind == PartKind.Strut && p.I == p.I2)
        {
            // A vertical lintel: an upright wooden post with a taped middle.
            int lx = x1 - 1;
            // A 4-wide outline behind a 2-wide wood core gives a one-pixel border on each side.
            _fb.FillRect(lx - 1, y2, 4, y1 - y2 + 1, Pal.Outline);
            _fb.FillRect(lx, y2, 2, y1 - y2 + 1, Pal.Wood);
            _fb.VLine(lx, y2, y1, Pal.WoodLight);
            // A dark foot block spans the bottom two rows.
            _fb.FillRect(lx - 2, y1 - 1, 6, 2, Pal.WoodDark);
            _fb.FillRect(lx - 1, (y1 + y2) / 2, 4, 2, Pal.Tape);
            Cracks(p, lx, y2, 2, y1 - y2);
            return;
        }
        bool wood = p.Kind == PartKind.Strut;
        var c = wood ? Pal.Wood : Pal.Steel;
        var light = wood ? Pal.WoodLight : Pal.SteelLight;
        // thick diagonal-ish member (two parallel lines offset, for thickness)
        _fb.Line(x1 - 1, y1, x2 - 1, y2, Pal.Outline, 1);
        _fb.Line(x1 + 1, y1, x2 + 1, y2, Pal.Outline, 1);
        _fb.Line(x1, y1, x2, y2, c, 1);
        _fb.Line(x1, y1 - 1, x2, y2 - 1, light, 1);
        if (wood) { int mx = (x1 + x2) / 2, my = (y1 + y2) / 2; _fb.FillRect(mx - 1, my - 1, 3, 3, Pal.Tape); }
        // Braces skip Cracks; past 0.3 damage only their midpoint is marked.
        if (p.Damage > 0.3) _fb.Set((x1 + x2) / 2, (y1 + y2) / 2, Pal.Crack);
    }

    void DrawFloor(Part p, int dx)
    {
        // A floor always covers exactly one bay, starting at the smaller of its two indices.
        int from = Math.Min(p.I, p.I2), to = from + 1;
        int x1 = SX(G.X(from)) + dx, x2 = SX(G.X(to)) + dx;
        int y = SY(G.Y(p.J)) + 1;
        // Sag grows with load. A ratio of 0.9 gives 1 pixel, 1.1 or more clamps to 2, and 0.7 or
        // less gives none.
        double deflect = Math.Clamp((p.Ratio - 0.7) * 5.0, 0.0, 2.0);
        int material = p.Variant % 3;
        uint topC   = material == 1 ? Pal.WoodLight : material == 2 ? Pal.SteelLight : Pal.ConcreteLight;
        uint mainC  = material == 1 ? Pal.Wood      : material == 2 ? Pal.Steel      : Pal.Concrete;
        uint darkC  = material == 1 ? Pal.WoodDark  : material == 2 ? Pal.SteelDark  : Pal.ConcreteDark;
        // The loop runs one pixel past each end, so the slabs of neighbouring bays overlap and
        // leave no gap.
        for (int x = x1 - 1; x <= x2 + 1; x++)
        {
            // fr goes from 0 to 1 across the span and is clamped outside it. The sine therefore
            // peaks mid-span and is zero at and beyond the ends. With a sag of 2, the middle dips
            // 2 and a quarter point dips round(1.41) = 1.
            double fr = (double)(x - x1) / Math.Max(1, x2 - x1);
            int dip = (int)Math.Round(deflect * Math.Sin(Math.PI * Math.Clamp(fr, 0, 1)));
            int yy = y + dip;
            _fb.Set(x, yy - 1, Pal.Outline);
            _fb.Set(x, yy, topC);
            _fb.Set(x, yy + 1, mainC);
            // Wood gets a dark plank joint every 6 pixels, offset by Id so neighbouring slabs do
            // not line up.
            int band = material == 1 && ((x + p.Id) % 6 == 0) ? 1 : 0;
            _fb.Set(x, yy + 2, band == 1 ? darkC : mainC);
            _fb.Set(x, yy + 3, darkC);
            _fb.Set(x, yy + 4, Pal.Outline); // the slab's lower seam
            // Steel overwrites row +2 with a dark rib every third pixel.
            if (material == 2 && (x - x1) % 3 == 0) _fb.Set(x, yy + 2, Pal.SteelDark); // opening rib
        }
        // Warning band above a floor whose end has neither a neighbouring floor nor a column below.
        bool infillA = _sim.Building.FloorAt(from - 1, p.J) == null && _sim.Building.ColumnAt(from, p.J - 1) == null;
        bool infillB = _sim.Building.FloorAt(to, p.J) == null && _sim.Building.ColumnAt(to, p.J - 1) == null;
        if (infillA || infillB)
        {
            // The band sits 5 rows above the slab line, with a post every 5 pixels down to the
            // slab.
            int by = y - 5;
            _fb.HLine(x1, x2, by, Pal.SignYellow);
            for (int x = x1; x <= x2; x += 5) _fb.VLine(x, by, y - 1, Pal.SignYellowDark);
        }
        if (p.Patched)
        {
            int mx = (x1 + x2) / 2;
            _fb.FillRect(mx - 2, y, 5, 4, Pal.Tape);
        }
        // Cracks are confined to the slab's width and its 4-row body.
        Cracks(p, x1, y, x2 - x1, 4);
    }

    void DrawPanel(Part p, int dx)
    {
        // The panel is inset 2 pixels from each column line. Vertically it runs from one row above
        // its own level line to 6 rows below the next, so it fits between the floor slabs.
        int x1 = SX(G.X(p.I)) + 2 + dx, x2 = SX(G.X(p.I + 1)) - 2 + dx;
        int y2 = SY(G.Y(p.J)) - 1, y1 = SY(G.Y(p.J + 1)) + 6;
        int w = x2 - x1 + 1, h = y2 - y1 + 1;
        // Variants 5 and up are plaster; lower variants are brick.
        bool plaster = p.Variant >= 5;
        if (plaster)
        {
            _fb.FillRect(x1, y1, w, h, Pal.Plaster);
            // Four speckles at hashed positions, keyed off Id and i + 9, stay in the same place
            // every frame.
            for (int i = 0; i < 4; i++) { var hh = Hash(p.Id, i + 9); _fb.Set(x1 + (int)(hh % (uint)w), y1 + (int)((hh >> 8) % (uint)h), Pal.PlasterDark); }
        }
        else
        {
            // Plain wall: brick band with mortar rows (offset every second row).
            _fb.FillRect(x1, y1, w, h, Pal.Brick);
            // Brick comes in courses of 3 rows, and every third row is a full mortar line. The
            // other rows get a joint every 6 pixels, shifted 3 on alternate courses, and the first
            // row of each course gets a highlight just right of each joint. For example, row 0 has
            // joints at x1 and x1 + 6, and row 3 at x1 + 3.
            for (int yy = y1; yy <= y2; yy++)
            {
                int ly = yy - y1;
                if (ly % 3 == 2) { _fb.HLine(x1, x2, yy, Pal.Mortar); continue; }
                int off = ly / 3 % 2 == 0 ? 0 : 3;
                for (int x = x1 + off; x <= x2; x += 6) _fb.Set(x, yy, Pal.Mortar);
                if (ly % 3 == 0) for (int x = x1 + off + 1; x <= x2; x += 6) _fb.Set(x, yy, Pal.BrickLight);
            }
        }

        if (p.Kind == PartKind.Window)
        {
            // window: a glass unit, centred, with a mullion cross
            int gw = 8, gh = 9;
            // An 8×9 pane is centred horizontally, three rows below the panel top.
            int wx = x1 + (w - gw) / 2, wy = y1 + 3;
            _fb.FillRect(wx - 1, wy - 1, gw + 2, gh + 2, Pal.Frame);
            // Variant % 4 == 1 uses the night glass colour.
            bool lit = p.Variant % 4 == 1;
            _fb.FillRect(wx, wy, gw, gh, lit ? Pal.GlassNight : Pal.Glass);
            _fb.VLine(wx + gw / 2, wy, wy + gh - 1, Pal.Frame);
            _fb.HLine(wx, wx + gw - 1, wy + 4, Pal.Frame);
            _fb.Set(wx + 1, wy + 1, Pal.GlassLight);
            _fb.Set(wx + 2, wy + 1, Pal.GlassLight);
            _fb.Set(wx + 1, wy + 2, Pal.GlassLight);
            // Decoration depends on Variant % 8; the other remainders add none. For example,
            // variant 2 is brick with curtains and variant 6 is plaster with a silhouette.
            switch (p.Variant % 8)
            {
                case 2: // curtains
                    _fb.VLine(wx, wy, wy + gh - 1, Pal.FlowerRed);
                    _fb.VLine(wx + gw - 1, wy, wy + gh - 1, Pal.FlowerRed);
                    break;
                case 3: // planter
                    _fb.FillRect(wx + 2, wy + gh, 3, 2, Pal.Soil);
                    _fb.Set(wx + 3, wy + gh - 1, Pal.Leaf); _fb.Set(wx + 2, wy + gh - 2, Pal.FlowerRed); _fb.Set(wx + 4, wy + gh - 2, Pal.FlowerYellow);
                    break;
                case 6: // silhouette
                    _fb.FillRect(wx + 5, wy + 6, 2, 2, Pal.Black);
                    _fb.Set(wx + 5, wy + 5, Pal.Black); _fb.Set(wx + 6, wy + 5, Pal.Black); _fb.Set(wx + 4, wy + 7, Pal.Black);
                    break;
            }
            // The sill runs two pixels past the frame on each side.
            _fb.HLine(wx - 2, wx + gw + 1, wy + gh + 1, Pal.ConcreteLight);
        }
        // Only the top and sides get an outline. The bottom edge meets the row where the floor
        // slab of that level begins.
        _fb.HLine(x1 - 1, x2 + 1, y1 - 1, Pal.Outline);
        _fb.VLine(x1 - 1, y1, y2, Pal.Outline);
        _fb.VLine(x2 + 1, y1, y2, Pal.Outline);
    }

    void DrawLadder(Part p, int dx)
    {
        // The ladder is centred in bay I. Its rails run from the level J line up to 3 rows above
        // the level J+1 line, so it pokes through the upper slab.
        int x = SX(G.BayCenter(p.I)) + dx;
        int yTop = SY(G.Y(p.J)), yBot = SY(G.Y(p.J + 1)) - 3;
        int w = 3;
        _fb.VLine(x - w - 1, yBot, yTop, Pal.Outline);
        _fb.VLine(x + w + 1, yBot, yTop, Pal.Outline);
        _fb.VLine(x - w, yBot, yTop, Pal.Wood);
        _fb.VLine(x + w, yBot, yTop, Pal.Wood);
        // Rungs come every 4 rows from just above the bottom, each a light row over a dark row.
        for (int yy = yTop - 2; yy > yBot; yy -= 4)
        {
            _fb.HLine(x - w + 1, x + w - 1, yy, Pal.WoodLight);
            _fb.HLine(x - w + 1, x + w - 1, yy + 1, Pal.WoodDark);
        }
    }

    // A climbable rope: a wavy line from the high floor down to the ground, with a knot at
    // the top and knots along it.
    void DrawRope(ClimbLink r)
    {
        int x = SX(r.X);
        // The top ends 2 rows above the floor High storeys up, and the bottom is the ground row.
        int top = SY(r.High * S) - 2, bottom = SY(0);
        for (int yy = top; yy <= bottom; yy++)
        {
            // Every 3 rows the line shifts one pixel right and back, which makes it wavy.
            int off = (yy / 3) % 2 != 0 ? 1 : 0;
            _fb.Set(x + off, yy, Pal.Rope);
        }
        // The knot block at the top is followed by smaller knots every 9 rows.
        _fb.FillRect(x - 2, top - 2, 5, 3, Pal.WoodDark);
        for (int yy = top + 6; yy < bottom; yy += 9)
            _fb.FillRect(x - 1, yy, 3, 2, Pal.Rope);
    }

    // A scaffold: two rails and rungs from the ground to the high floor they reach.
    void DrawScaffold(ClimbLink s)
    {
        int x = SX(s.X);
        // Rails reach 4 rows above the highest floor served.
        int top = SY(s.High * S) - 4, bottom = SY(0);
        int w = 5;
        int left = x - w, right = x + w;
        _fb.VLine(left, top, bottom, Pal.SteelLight);
        _fb.VLine(right, top, bottom, Pal.SteelLight);
        _fb.VLine(left - 1, top, bottom, Pal.Outline);
        _fb.VLine(right + 1, top, bottom, Pal.Outline);
        // Each storey gets one diagonal brace and, at its upper line, a wooden deck rung.
        for (int lvl = 0; lvl < s.High; lvl++)
        {
            int y = SY(lvl * S), y2 = SY((lvl + 1) * S);
            // diagonal cross-brace, then the rung
            _fb.Line(left, y, right, y2 + 1, Pal.SteelDark, 1);
            _fb.FillRect(left - 1, y2, right - left + 3, 2, Pal.Wood);
            _fb.HLine(left - 1, right + 1, y2, Pal.WoodLight);
        }
        // Thin steel rungs every 4 rows fill the space between the rails.
        for (int yy = bottom - 3; yy > top; yy -= 4)
            _fb.HLine(left + 1, right - 1, yy, Pal.SteelLight);
    }

    void DrawSpecial(Part p, int dx)
    {
        int x = SX(G.X(p.I)) + dx;
        int w = p.Span * B;
        int by = SY(G.Y(p.J)) - 1;

        switch (p.Kind)
        {
            case PartKind.Tank:
            {
                // A 12×13 tank stands on two legs, 3 rows above the floor.
                int ex = x + 2, ew = 12, eh = 13;
                int ey = by - 3 - eh;
                _fb.VLine(ex + 1, ey + eh, by, Pal.SteelDark);
                _fb.VLine(ex + ew - 2, ey + eh, by, Pal.SteelDark);
                _fb.FillRect(ex - 1, ey - 1, ew + 2, eh + 2, Pal.Outline);
                _fb.FillRect(ex, ey, ew, eh, Pal.TankBlue);
                _fb.VLine(ex + 1, ey, ey + eh - 1, Pal.TankBlueLight);
                _fb.VLine(ex + ew - 2, ey, ey + eh - 1, Pal.TankBlueDark);
                _fb.HLine(ex, ex + ew - 1, ey + 3, Pal.TankBlueDark);
                _fb.HLine(ex, ex + ew - 1, ey + eh - 4, Pal.TankBlueDark);
                PixelFont.Draw(_fb, "H2O", ex + 1, ey + 5, Pal.White);
                _fb.FillRect(ex + 4, ey - 3, 4, 2, Pal.SteelDark);
                // Even variants show a drip for half of every 2 time units, when (int)(_t * 2) % 4
                // is 0.
                if (p.Variant % 2 == 0 && ((int)(_t * 2) % 4) == 0) _fb.Set(ex + ew - 1, ey + eh + 1, Pal.WaterLight);
                break;
            }
            case PartKind.Garden:
            {
                int px = x + 1, pw = 14;
                _fb.FillRect(px - 1, by - 5, pw + 2, 6, Pal.Outline);
                _fb.FillRect(px, by - 4, pw, 5, Pal.Wood);
                _fb.HLine(px, px + pw - 1, by - 4, Pal.Soil);
                _fb.HLine(px, px + pw - 1, by - 3, Pal.WoodLight);
                for (int i = 0; i < 4; i++)
                {
                    // Each plant rises 0 to 2 extra rows by hash, so its height is fixed per part.
                    int tx = px + 1 + i * 3, ty = by - 7 - (int)(Hash(p.Id, i) % 3);
                    _fb.FillRect(tx, ty, 3, 3, i % 2 == 0 ? Pal.Leaf : Pal.LeafDark);
                    _fb.Set(tx + 1, ty - 1, Pal.LeafLight);
                    if (i % 2 == 1) _fb.Set(tx + 1, ty, i == 1 ? Pal.FlowerRed : Pal.FlowerYellow);
                }
                // Every variant divisible by 3 also gets a small tree.
                if (p.Variant % 3 == 0)
                {
                    _fb.VLine(px + 10, by - 14, by - 5, Pal.WoodDark);
                    _fb.FillRect(px + 7, by - 19, 7, 6, Pal.Leaf);
                    _fb.FillRect(px + 8, by - 20, 5, 1, Pal.LeafLight);
                }
                break;
            }
            case PartKind.Windmill:
            {
                // The hub sits 20 rows above the floor, on a plaster tower.
                int cx = x + 8, top = by - 20;
                _fb.FillRect(cx - 2, top, 5, by - top + 1, Pal.Outline);
                _fb.FillRect(cx - 1, top + 1, 3, by - top, Pal.Plaster);
                _fb.VLine(cx - 1, top + 1, by, Pal.PlasterDark);
                // The wheel turns in steps of pi/8.
                double wheel = (_t * 2.2 + p.Id) % (Math.PI * 2);
                wheel = Math.Round(wheel / (Math.PI / 8)) * (Math.PI / 8);
                for (int i = 0; i < 4; i++)
                {
                    // Four blades 90° apart each reach radius 10, with a paddle at radius 7.
                    double ang = wheel + i * Math.PI / 2;
                    int sx = cx + (int)Math.Round(Math.Cos(ang) * 10), sy = top + (int)Math.Round(Math.Sin(ang) * 10);
                    _fb.Line(cx, top, sx, sy, Pal.WoodDark, 1);
                    int hx = cx + (int)Math.Round(Math.Cos(ang) * 7), hy = top + (int)Math.Round(Math.Sin(ang) * 7); // paddle tips
                    _fb.FillRect(hx - 1, hy - 1, 2, 2, Pal.White);
                }
                _fb.FillRect(cx - 1, top - 1, 3, 3, Pal.FlagRed); // the hub
                break;
            }
            case PartKind.Pool:
            {
                // The pool fills the span less a one-pixel margin on each side and is 8 rows deep.
                int px = x + 1, pw = w - 2, ph = 8;
                int py = by - ph;
                _fb.FillRect(px - 1, py - 1, pw + 2, ph + 2, Pal.Outline);
                _fb.FillRect(px, py, pw, ph, Pal.White);
                _fb.FillRect(px + 1, py + 1, pw - 2, ph - 2, Pal.Water);
                // A highlight every 5 pixels drifts 6 pixels per time unit.
                for (int xx = px + 1; xx < px + pw - 1; xx++)
                    if ((xx + (int)(_t * 6)) % 5 == 0) _fb.Set(xx, py + 1, Pal.WaterLight);
                _fb.HLine(px + 1, px + pw - 2, py + ph - 2, Pal.WaterDark);
                // The sine, shifted into 0..2, moves the duck between px + 4 and px + 4 + (pw -
                // 12). It bobs one row, switching every third of a time unit.
                int duckX = px + 4 + (int)((Math.Sin(_t * 0.7 + p.Id) + 1) * (pw - 12) / 2), duckY = py - 1 + (int)(_t * 3) % 2;
                _fb.FillRect(duckX, duckY, 3, 2, Pal.Duck);
                _fb.Set(duckX + 2, duckY - 1, Pal.Duck); _fb.Set(duckX + 3, duckY - 1, Pal.DuckBeak);
                _fb.VLine(px + pw - 3, py - 4, py + 2, Pal.SteelLight);
                _fb.VLine(px + pw - 1, py - 4, py + 2, Pal.SteelLight);
                break;
            }
            case PartKind.Ramp:
            {
                // A wooden wedge rising to the right across the bay, with a plank edge on top.
                int rw = w - 2, rh = 9;
                // Each column rises xx * 9 / rw rows in integer steps. For example, with rw = 14,
                // column 7 is 4 rows up, and the last column stays just under 9.
                for (int xx = 0; xx < rw; xx++)
                {
                    int top = by - 1 - xx * rh / rw;
                    _fb.VLine(x + 1 + xx, top, by, xx % 4 == 0 ? Pal.WoodDark : Pal.Wood);
                    _fb.Set(x + 1 + xx, top - 1, Pal.Outline);
                    _fb.Set(x + 1 + xx, top, Pal.WoodLight);
                }
                // The outline closes the tall right end and overwrites the wedge's last column.
                _fb.VLine(x + rw, by - rh - 1, by, Pal.Outline);
                break;
            }
            case PartKind.Slide:
            {
                // A little slide: a ladder on the left, the red chute curving down to the right.
                int top = by - 14;
                _fb.VLine(x + 2, top, by, Pal.SteelDark);
                _fb.VLine(x + 5, top, by, Pal.SteelDark);
                for (int yy = top + 2; yy < by; yy += 3) _fb.HLine(x + 2, x + 5, yy, Pal.SteelLight);
                _fb.FillRect(x + 2, top - 1, 5, 2, Pal.Outline);
                for (int xx = 0; xx < 9; xx++)
                {
                    // A parabola: at column xx the chute is xx² · 13 / 81 rows below the top,
                    // falling from 0 to 10 rows (832 / 81 truncated) over nine columns.
                    int cy = top + xx * xx * 13 / 81;
                    _fb.Set(x + 6 + xx, cy - 1, Pal.Outline);
                    _fb.Set(x + 6 + xx, cy, Pal.FlagRed);
                    _fb.Set(x + 6 + xx, cy + 1, Pal.Outline);
                }
                break;
            }
            case PartKind.Sign:
            {
                string text = SignTexts[p.Variant % SignTexts.Length];
                // The board is the text width plus 4, but at least 11, and is centred within one
                // bay width B whatever the Span.
                int sw = Math.Max(11, PixelFont.Measure(text) + 4), sx = x + (B - sw) / 2;
                int sy = by - 15;
                _fb.VLine(x + 7, sy + 5, by, Pal.WoodDark);
                _fb.VLine(x + 8, sy + 5, by, Pal.Wood);
                // Even variants drop the right half of the board by a pixel; odd variants raise
                // it.
                int tilt = p.Variant % 2 == 0 ? 1 : -1;
                for (int yy = 0; yy < 9; yy++)
                    for (int xx = 0; xx < sw; xx++)
                    {
                        bool border = yy == 0 || yy == 8 || xx == 0 || xx == sw - 1;
                        int t = xx > sw / 2 ? tilt : 0;
                        _fb.Set(sx + xx, sy + yy + t, border ? Pal.Outline : Pal.SignYellow);
                    }
                PixelFont.Draw(_fb, text, sx + 2, sy + 2, Pal.HazardBlack);
                break;
            }
            case PartKind.Flag:
                // The pole stands 8 pixels right of the bay's left line.
                DrawFlagPole(x + 8, by);
                break;
        }
    }

    void DrawFlagPole(int x, int yFloor)
    {
        // The pole is exactly one storey tall.
        int top = yFloor - S;
        _fb.VLine(x, top, yFloor, Pal.SteelLight);
        _fb.Set(x, top - 1, Pal.SignYellow);
        // waving flag: columns in blocks of three, shifted a pixel in alternation
        int phase = (int)(_t * 4) % 2;
        for (int row = 0; row < 6; row++)
        {
            for (int col = 0; col < 9; col++)
            {
                int off = (col / 3 + phase) % 2;
                int y = top + 1 + row + off;
                // Rows 2 and 3 form the white band across the red cloth.
                var c = row is >= 2 and <= 3 ? Pal.FlagWhite : Pal.FlagRed;
                _fb.Set(x + 1 + col, y, c);
            }
        }
        // hazard dot
        _fb.Set(x + 5, top + 4, Pal.SignYellow);
        _fb.Set(x + 6, top + 4, Pal.SignYellow);
    }

    void DrawDepot(double x, int stock)
    {
        // The depot stands on the ground row at its simulation x.
        int px = SX(x);
        int by = SY(0);
        // pallet
        _fb.FillRect(px - 10, by - 2, 21, 3, Pal.WoodDark);
        for (int i = -9; i <= 9; i += 4) _fb.FillRect(px + i, by - 3, 3, 1, Pal.WoodLight);
        // boxes
        int n = Math.Clamp(stock, 0, 6);
        for (int i = 0; i < n; i++)
        {
            // Each box is 2 rows tall, so the stack climbs 2 rows per item.
            int y = by - 5 - i * 2;
            _fb.HLine(px - 9, px + 9, y, i % 2 == 0 ? Pal.Primer : Pal.Steel);
            _fb.HLine(px - 9, px + 9, y - 1, i % 2 == 0 ? Pal.PrimerLight : Pal.SteelLight);
            _fb.Set(px - 10, y, Pal.Outline); _fb.Set(px + 10, y, Pal.Outline);
        }
        // loose brick on top
        int ly = by - 5 - n * 2;
        _fb.FillRect(px - 4, ly - 4, 7, 4, Pal.Brick);
        _fb.HLine(px - 4, px + 2, ly - 2, Pal.Mortar);
        // sign on a post
        _fb.VLine(px + 13, by - 14, by, Pal.WoodDark);
        // The sign board is 23×9 and offset to the right of the pallet, on its post.
        _fb.FillRect(px + 6, by - 21, 23, 9, Pal.Outline);
        _fb.FillRect(px + 7, by - 20, 21, 7, Pal.White);
        PixelFont.Draw(_fb, "LAGER", px + 8, by - 19, Pal.HazardBlack);
    }

    void DrawContainer(double x)
    {
        int px = SX(x);
        int by = SY(0);
        int w = 28, h = 11;
        // side-on: trapezoid body, narrower at top
        for (int r = 0; r < h; r++)
        {
            // r counts up from the ground row. Each side of row r is pushed out by (11 - r) / 5
            // pixels: 2 for rows 0 to 1, 1 for rows 2 to 6, 0 above. So the body widens toward the
            // bottom, and the top row is pulled in by 2 and drawn as outline.
            int shrink = (h - r) / 5;
            int half = w / 2;
            int lx = px - half + (r == h - 1 ? 2 : 0) - shrink, rx = px + half - (r == h - 1 ? 2 : 0) + shrink;
            _fb.HLine(lx, rx, by - r, r == h - 1 ? Pal.Outline : Pal.ContainerYellow);
            _fb.Set(lx, by - r, Pal.Outline); _fb.Set(rx, by - r, Pal.Outline);
        }
        // A rim two rows deep overhangs the body.
        _fb.HLine(px - w / 2 - 2, px + w / 2 + 2, by - h + 1, Pal.Outline);
        _fb.HLine(px - w / 2 - 1, px + w / 2 + 1, by - h + 2, Pal.ContainerDark);
        // Vertical ribs sit every 5 pixels from -10 to +10 around the centre.
        for (int i = -10; i <= 10; i += 5)
            _fb.VLine(px + i, by - h + 3, by - 1, Pal.ContainerDark);
        // hazard stripes
        for (int i = 0; i < 6; i++) _fb.Set(px - 6 + i * 2, by - 4, Pal.HazardBlack);
    }

    void DrawAccidentSign(double x)
    {
        int px = SX(x);
        int by = SY(0);
        string line1 = "UNFALLFREIE", line2 = "TAGE: 0";
        // The first line's measured width sets the board width; the second line is centred on the
        // post position instead.
        int w = PixelFont.Measure(line1) + 6;
        int h = 15;
        int x1 = px - w / 2, y1 = by - 26;
        _fb.VLine(px - 6, y1 + h, by, Pal.WoodDark);
        _fb.VLine(px + 6, y1 + h, by, Pal.WoodDark);
        _fb.FillRect(x1, y1, w, h, Pal.Outline);
        _fb.FillRect(x1 + 1, y1 + 1, w - 2, h - 2, Pal.White);
        // A red band runs just under the top border.
        _fb.HLine(x1 + 1, x1 + w - 2, y1 + 1, Pal.FlagRed);
        PixelFont.Draw(_fb, line1, x1 + 3, y1 + 3, Pal.HazardBlack);
        PixelFont.Draw(_fb, line2, px - PixelFont.Measure(line2) / 2, y1 + 9, Pal.FlagRed);
    }

    // ---- debris -----------------------------------------------------
    readonly Dictionary<(DebrisShape, int, int), Sprite> _debrisCache = new();
    /// <summary>
    /// _debrisBase holds unrotated sprites keyed by shape and variant % 4. _debrisCache adds a
    /// rotation step from 0 to 15. Neither is cleared, and both stay bounded by the number of
    /// shapes × 4 × 16.
    /// </summary>
    readonly Dictionary<(DebrisShape, int), Sprite> _debrisBase = new();

    Sprite DebrisBase(DebrisShape shape, int variant)
    {
        // Only four variants per shape are cached. The first variant with a given remainder builds
        // the entry.
        var key = (shape, variant % 4);
        if (_debrisBase.TryGetValue(key, out var s)) return s;
        SpriteCanvas c;
        switch (shape)
        {
            case DebrisShape.Beam:
                // a length of pipe
                c = new SpriteCanvas(22, 4);
                // Variant parity picks primer or steel, the same scheme columns use.
                c.Rect(0, 1, 22, 2, variant % 2 == 0 ? Pal.Primer : Pal.Steel);
                c.Rect(0, 1, 22, 1, variant % 2 == 0 ? Pal.PrimerLight : Pal.SteelLight);
                c.Set(21, 0, Pal.Primer);
                break;
            case DebrisShape.Foundation:
                c = new SpriteCanvas(16, 5);
                c.Rect(0, 1, 16, 3, Pal.Concrete);
                c.Rect(0, 1, 16, 1, Pal.ConcreteLight);
                c.Set(5, 2, Pal.ConcreteDark); c.Set(12, 3, Pal.ConcreteDark);
                c.Set(15, 0, Pal.SteelDark); // rebar stub
                break;
            case DebrisShape.Panel:
                c = new SpriteCanvas(12, 16);
                c.Rect(1, 1, 10, 14, Pal.Brick);
                for (int y = 3; y < 15; y += 3) c.Rect(1, y, 10, 1, Pal.Mortar);
                // This writes 0u, the same value the jitter step uses to cut notches.
                c.Set(0, 5, 0u);
                break;
            case DebrisShape.Window:
                c = new SpriteCanvas(12, 16);
                c.Rect(1, 1, 10, 14, Pal.Brick);
                c.Rect(3, 3, 6, 7, Pal.Frame);
                c.Rect(4, 4, 4, 5, Pal.Glass);
                c.Set(5, 5, Pal.GlassLight);
                break;
            case DebrisShape.Ladder:
                c = new SpriteCanvas(18, 7);
                c.Rect(0, 1, 18, 1, Pal.Wood); c.Rect(0, 5, 18, 1, Pal.Wood);
                for (int x = 1; x < 18; x += 4) c.Rect(x, 2, 1, 3, Pal.WoodDark);
                break;
            case DebrisShape.Tank:
                c = new SpriteCanvas(13, 14);
                c.Rect(1, 1, 11, 12, Pal.TankBlue);
                c.Rect(2, 1, 1, 12, Pal.TankBlueLight);
                c.Rect(1, 4, 11, 1, Pal.TankBlueDark);
                c.Rect(1, 9, 11, 1, Pal.TankBlueDark);
                break;
            case DebrisShape.Garden:
                c = new SpriteCanvas(14, 8);
                c.Rect(0, 4, 14, 4, Pal.Wood);
                c.Rect(1, 1, 3, 3, Pal.Leaf); c.Rect(6, 0, 3, 4, Pal.LeafDark); c.Set(7, 1, Pal.FlowerRed);
                c.Rect(10, 2, 3, 2, Pal.Leaf);
                break;
            case DebrisShape.Windmill:
                c = new SpriteCanvas(9, 20);
                c.Rect(3, 3, 3, 17, Pal.Plaster);
                c.Rect(0, 0, 9, 1, Pal.WoodDark); c.Rect(4, 0, 1, 6, Pal.WoodDark);
                c.Rect(3, 2, 3, 3, Pal.FlagRed);
                break;
            case DebrisShape.Pool:
                c = new SpriteCanvas(30, 8);
                c.Rect(0, 0, 30, 8, Pal.White);
                c.Rect(1, 1, 28, 5, Pal.WaterDark);
                c.Rect(10, 0, 3, 2, Pal.Duck);
                break;
            case DebrisShape.Sign:
                c = new SpriteCanvas(13, 8);
                c.Rect(0, 0, 13, 7, Pal.SignYellow);
                c.Rect(2, 3, 9, 1, Pal.HazardBlack);
                c.Rect(6, 7, 1, 1, Pal.WoodDark);
                break;
            case DebrisShape.Flag:
                c = new SpriteCanvas(8, 20);
                c.Rect(0, 0, 1, 20, Pal.SteelLight);
                c.Rect(1, 0, 6, 4, Pal.FlagRed);
                c.Rect(1, 2, 6, 1, Pal.FlagWhite);
                break;
            case DebrisShape.Floor:
                // a floor slab: wide, flat, seen edge-on
                c = new SpriteCanvas(13, 6);
                c.Rect(0, 0, 13, 6, Pal.Concrete);
                c.Rect(0, 0, 13, 1, Pal.ConcreteLight);
                c.Set(4, 3, Pal.ConcreteDark);
                break;
            case DebrisShape.Rock:
                // The radius is 2 to 5 by variant and the canvas is 2r + 1 square. For example,
                // variant 1 gives r = 3 on a 7×7 canvas.
                int rr = 2 + variant % 4;
                int sz = 2 * rr + 1;
                c = new SpriteCanvas(sz, sz);
                for (int yy = 0; yy < sz; yy++)
                    for (int xx = 0; xx < sz; xx++)
                    {
                        int dx = xx - rr, dy = yy - rr;
                        // r / 2 of slack on the disc test rounds the edge. The diagonal dx + dy
                        // shades the upper-left light and the lower-right dark.
                        if (dx * dx + dy * dy <= rr * rr + rr / 2)
                            c.Set(xx, yy, dx + dy < -rr / 2 ? Pal.RockLight : dx + dy > rr / 2 ? Pal.RockDark : Pal.Rock);
                    }
                c.Set(rr - 1, rr, Pal.RockDark);
                c.Set(rr + 1, rr - 1, Pal.RockDark);
                c.Outline(Pal.Outline, false);
                // Rocks return here, skipping the notch step, and use their own anchor; every
                // other shape is anchored at its centre below.
                return _debrisBase[key] = c.ToSprite(rr + 1, rr + 1);
            default:
                c = new SpriteCanvas(8, 8);
                c.Rect(0, 0, 8, 8, Pal.Wood); c.Rect(0, 0, 8, 1, Pal.WoodLight); c.Set(3, 3, Pal.WoodDark); c.Set(4, 4, Pal.WoodDark);
                break;
        }
        // jitter: a notch or two per variant, so a pile of bricks is not a pile of clones
        uint h = Hash((int)shape, variant);
        // Three notches come from hash bits: x from shifts 0, 4 and 8, y from shifts 12, 15 and
        // 18, each wrapped to the canvas size.
        for (int i = 0; i < 3; i++) c.Set((int)((h >> (i * 4)) % (uint)c.Width), (int)((h >> (i * 3 + 12)) % (uint)c.Height), 0u);
        c.Outline(Pal.Outline, false);
        s = c.ToSprite(c.Width / 2, c.Height / 2);
        _debrisBase[key] = s;
        return s;
    }

    void DrawDebris(Debris d)
    {
        int x = SX(d.X), y = SY(d.Y);
        if (d.IsShard)
        {
            uint c = (d.Variant % 4) switch { 0 => Pal.ConcreteDark, 1 => Pal.Brick, 2 => Pal.Glass, _ => Pal.SteelDark };
            _fb.Set(x, y, c);
            if (d.Variant % 3 == 0) _fb.Set(x + 1, y, c);
            return;
        }
        // The angle is snapped to 16 steps of π/8. C# % keeps the sign, so negatives are wrapped:
        // -0.5 rad is -1.27 steps, which rounds to -1 and becomes 15.
        int turn = (int)Math.Round(d.Angle / (Math.PI / 8)) % 16;
        if (turn < 0) turn += 16;
        var key = (d.Shape, d.Variant % 4, turn);
        if (!_debrisCache.TryGetValue(key, out var s))
        {
            var b = DebrisBase(d.Shape, d.Variant);
            // Multiples of four steps are exact quarter turns; other steps use nearest-neighbour
            // rotation by -turn · π/8. Each result is cached, so rotation runs once per key.
            s = turn % 4 == 0 ? b.Rotate90(turn / 4) : b.RotateNearest(-turn * Math.PI / 8);
            _debrisCache[key] = s;
        }
        _fb.Draw(s, x, y, false);
        // A fresh rock glows: ember dots for its first seconds, dimmer after the third.
        if (d.Shape == DebrisShape.Rock && d.Age < 8)
        {
            // This is the same radius formula as the rock sprite in DebrisBase.
            int r = 2 + d.Variant % 4;
            var ember = d.Age < 3 ? Pal.Ember : Pal.EmberDim;
            for (int i = 0; i < 4 + r; i++)
            {
                // The hash key changes three times per time unit, so embers jump. (h & 3) != 0
                // drops about one in four of the 4 + r candidates.
                uint h = Hash(d.Id, i + (int)(_t * 3));
                if ((h & 3) != 0) _fb.Set(x - r + (int)(h % (uint)(2 * r + 1)), y - r + (int)((h >> 8) % (uint)(2 * r + 1)), ember);
            }
        }
    }

    // ---- workers -----------------------------------------------------
    void DrawWorker(Worker w, int amp)
    {
        var anim = w.Anim;
        int f = (int)(w.AnimTime * WorkerSprites.FramesPerSecond(anim));
        // On a ladder the frame advances every 4 units of height and freezes when the climber
        // stops.
        if (anim == WorkerAnim.Climb && w.OnLadder) f = (int)(w.Y / 4); // on a ladder the frame follows the climb
        var carry = w.Carry;
        // Cheering or tumbling hides the carried item, and walking with an item switches to the
        // carry animation.
        if (anim is WorkerAnim.Cheer or WorkerAnim.Tumble) carry = CarryKind.None;
        if (anim == WorkerAnim.Walk && carry != CarryKind.None) anim = WorkerAnim.Carry;

        var sprite = WorkerSprites.Get(w.Look, anim, f, carry);
        // A worker standing on an upper floor sways with it.
        int lvlDx = w.Level > 0 && !w.Airborne ? DxLevel(w.Level, amp) : 0;
        int x = SX(w.X) + lvlDx, y = SY(w.Y + w.JumpOffset);
        // Sprites are mirrored for left-facing workers except when climbing.
        bool mirror = w.Facing < 0 && anim != WorkerAnim.Climb; // ladder poses face the camera
        _fb.Draw(sprite, x, y, mirror);
        if (anim == WorkerAnim.Cheer)
        {
            // tiny victory stars orbiting above the head
            for (int i = 0; i < 3; i++)
            {
                // Three stars 2.1 rad apart circle on a 5×2 ellipse, 18 rows above the feet.
                double ang = _t * 4 + i * 2.1;
                int sx = x + (int)Math.Round(Math.Cos(ang) * 5), sy = y - 18 + (int)Math.Round(Math.Sin(ang) * 2);
                _fb.Set(sx, sy, Pal.Star); _fb.Set(sx - 1, sy, Pal.Star); _fb.Set(sx + 1, sy, Pal.Star); _fb.Set(sx, sy - 1, Pal.Star); _fb.Set(sx, sy + 1, Pal.Star);
            }
        }
        // This checks w.Carry rather than the local carry, together with the carry animation. The
        // bundle appears only when more than one piece is held.
        if (w.Carry == CarryKind.Debris && anim == WorkerAnim.Carry)
        {
            if (w.CarriedDebris is { Count: > 1 })
            {
                // a bundle held in front, with one brick on it
                _fb.FillRect(x + (mirror ? -8 : 2), y - 15, 6, 3, Pal.ConcreteDark);
                _fb.Set(x + (mirror ? -6 : 4), y - 16, Pal.Brick);
            }
        }
    }

    // ---- speech bubbles -----------------------------------------------------
    void DrawEmote(Worker w, int amp)
    {
        if (w.Emote == Emote.None) return;
        // The bubble follows the same level sway as its worker's floor.
        int lvlDx = w.Level > 0 ? DxLevel(w.Level, amp) : 0;
        int x = SX(w.X) + lvlDx;
        // The bubble's lower edge sits 27 rows above the feet, jump included.
        int by = SY(w.Y + w.JumpOffset) - 27;
        _fb.FillRect(x - 4, by - 7, 9, 7, Pal.Outline);
        _fb.FillRect(x - 3, by - 6, 7, 5, Pal.Bubble);
        // Clearing the four corners to 0u rounds off the box.
        _fb.Set(x - 4, by - 7, 0u); _fb.Set(x + 4, by - 7, 0u);
        _fb.Set(x - 4, by - 1, 0u); _fb.Set(x + 4, by - 1, 0u);
        // A one-pixel tail below the bubble points down at the worker.
        _fb.Set(x, by, Pal.Outline); _fb.Set(x, by - 1, Pal.Bubble);
        // Each emote is a small glyph drawn inside the 7×5 interior.
        switch (w.Emote)
        {
            case Emote.Exclaim:
                _fb.VLine(x, by - 6, by - 4, Pal.FlagRed);
                _fb.Set(x, by - 2, Pal.FlagRed);
                break;
            case Emote.Question:
                _fb.HLine(x - 1, x, by - 6, Pal.HazardBlack);
                _fb.Set(x + 1, by - 5, Pal.HazardBlack);
                _fb.Set(x, by - 4, Pal.HazardBlack);
                _fb.Set(x, by - 2, Pal.HazardBlack);
                break;
            case Emote.Curse:
                _fb.Set(x - 2, by - 5, Pal.FlagRed); _fb.Set(x - 2, by - 3, Pal.FlagRed); _fb.Set(x - 1, by - 4, Pal.FlagRed);
                _fb.Set(x + 1, by - 6, Pal.HazardBlack); _fb.Set(x + 2, by - 5, Pal.HazardBlack); _fb.Set(x + 1, by - 4, Pal.HazardBlack); _fb.Set(x + 2, by - 3, Pal.HazardBlack);
                _fb.Set(x, by - 2, Pal.SignYellow);
                break;
            case Emote.Note:
                _fb.VLine(x + 1, by - 6, by - 3, Pal.HazardBlack);
                _fb.FillRect(x - 1, by - 3, 2, 2, Pal.HazardBlack);
                _fb.Set(x + 2, by - 6, Pal.HazardBlack);
                break;
            case Emote.Heart:
                _fb.Set(x - 1, by - 5, Pal.FlagRed); _fb.Set(x + 1, by - 5, Pal.FlagRed);
                _fb.HLine(x - 2, x + 2, by - 4, Pal.FlagRed);
                _fb.HLine(x - 1, x + 1, by - 3, Pal.FlagRed);
                _fb.Set(x, by - 2, Pal.FlagRed);
                break;
            case Emote.Sweat:
                _fb.Set(x, by - 6, Pal.Water);
                _fb.HLine(x - 1, x + 1, by - 5, Pal.Water);
                _fb.HLine(x - 1, x + 1, by - 4, Pal.Water);
                _fb.Set(x, by - 3, Pal.WaterDark);
                break;
            case Emote.Idea:
                _fb.FillRect(x - 1, by - 6, 3, 3, Pal.SignYellow);
                _fb.Set(x, by - 3, Pal.SteelDark);
                _fb.Set(x, by - 2, Pal.SteelDark);
                break;
            case Emote.Zzz:
                _fb.HLine(x - 2, x, by - 6, Pal.HazardBlack);
                _fb.Set(x - 1, by - 5, Pal.HazardBlack);
                _fb.HLine(x - 2, x, by - 4, Pal.HazardBlack);
                break;
        }
    }

    // ---- hit boxes -----------------------------------------------------
    public static IEnumerable<(int x, int y, int w, int h)> HitBoxes(Simulation sim, int fbHeight)
    {
        foreach (var w in sim.Workers)
        {
            // This is static and reads nothing set by Render. It flips with fbHeight - 1, so y = 0
            // lands on the bottom row of the height passed in, and it adds no sway. For example,
            // with top 20, no jump and fbHeight 100, y0 is 79.
            var (left, bottom, right, top) = Simulation.HitBox(w);
            int y0 = fbHeight - 1 - (int)Math.Round(top + w.JumpOffset), y1 = fbHeight - 1 - (int)Math.Round(bottom + w.JumpOffset);
            // x is floored, and the width is the ceiling of right - left; the height is inclusive
            // of both rows.
            yield return ((int)Math.Floor(left), y0, (int)Math.Ceiling(right - left), y1 - y0 + 1);
        }
    }

    // ---- visitors -----------------------------------------------------
    int StreetRow => Math.Min(SY(Simulation.StreetY), _fb.Height - 2);

    /// <summary>
    /// StreetRow is the row for Simulation.StreetY, capped at two rows above the buffer bottom.
    /// Meteors, UFOs and bands have their own painters; every other kind is drawn as a street
    /// vehicle.
    /// </summary>
    void DrawVisitors()
    {
        foreach (var v in _sim.Visitors)
            switch (v.Kind)
            {
                case VisitorKind.Meteor: DrawMeteor(v); break;
                case VisitorKind.Ufo: DrawUfo(v); break;
                case VisitorKind.Band: DrawBand(v); break;
                default: DrawVehicle(v); break;
            }
    }

    void DrawVehicle(Visitor v)
    {
        // The wheel cell steps every 3 pixels of travel, in the range 0 to 3. The +4 %4 keeps
        // negatives in range: X = -4 gives floor -2, so cell 2.
        int cell = ((int)Math.Floor(v.X / 3) % 4 + 4) % 4;
        // While not acting, a vehicle jolts up a row on roughly one beat in three, offset by Id.
        int bump = v.Stage != VisitorStage.Act && ((int)(v.Age * 7) + v.Id) % 3 == 0 ? 1 : 0;
        Sprite s;
        switch (v.Kind)
        {
            case VisitorKind.Truck:
                s = VisitorSprites.Truck(v.Dir, v.Variant, cell);
                break;
            case VisitorKind.Mixer:
                s = VisitorSprites.Mixer(v.Dir, v.Variant, (int)(v.Age * 5));
                break;
            default: // tanks: roll in, fire, roll away
                int cannon = 0;
                // A tank raises its barrel late in its act. A shot overrides that: state 3 for the
                // first 0.15 after firing, then 2 until 2.8. Tanks never jolt.
                if (v.Stage == VisitorStage.Act && v.Timer > 0.6)
                    cannon = 1; // raising the barrel
                if (v.ShotTime is >= 0 and < 0.15) cannon = 3;
                else if (v.ShotTime is >= 0.15 and < 2.8) cannon = 2;
                s = VisitorSprites.Tank(v.Dir, v.Variant, cell, cannon);
                bump = 0;
                break;
        }
        _fb.Draw(s, SX(v.X), StreetRow - bump, false);
    }

    // Musician band on the street: little figures bobbing to a beat.
    void DrawBand(Visitor v)
    {
        // The beat flips twice per time unit and the strum four times; spin cycles through 4 poses
        // six times per unit.
        int beat = (int)(v.Age * 2) % 2;
        int strum = (int)(v.Age * 4) % 2;
        int spin = (int)(v.Age * 6) % 4;
        // Feet stand 5 rows below the ground line, inside the ground rows, but never below the
        // last buffer row.
        int feet = Math.Min(SY(-5), _fb.Height - 1);
        for (int i = 0; i < v.Size; i++)
        {
            // Musicians trail the leader, spaced BandSpacing apart opposite their direction, and
            // are mirrored when moving left.
            double bx = v.X - v.Dir * i * Simulation.BandSpacing;
            // Adding the index to the beat and strum puts neighbours in opposite poses, so they
            // alternate.
            var musician = VisitorSprites.Musician(VisitorSprites.Role(i), i + v.Variant, (beat + (i & 1)) & 1, (strum + i) & 1, spin);
            _fb.Draw(musician, SX(bx), feet - ((beat + i) % 2), v.Dir < 0);
        }
    }

    // The alien ship: a hovering disc with a beam sweeping the building.
    void DrawUfo(Visitor v)
    {
        // The ship hovers by up to round(±1.5), which is ±2 at the peaks because halves round to
        // even.
        int hover = (int)Math.Round(Math.Sin(v.Age * 2.2) * 1.5);
        int x = SX(v.X), y = SY(v.Y) + hover;
        if (v.BeamOn)
        {
            // The beam starts 5 rows below the ship's anchor.
            int bx = SX(v.BeamX), by = SY(v.BeamY), top = y + 5;
            if (v.Tractor)
            {
                // Vacuum beam: a flared cone with bright shimmer edges.
                int bottom = Math.Max(top + 1, by + 6);
                // The cone runs to 6 rows past the target and is always at least two rows tall.
                for (int yy = top; yy <= bottom; yy++)
                {
                    double fr = (double)(yy - top) / Math.Max(1, bottom - top);
                    // The centre slides from the ship to the target while the half-width grows
                    // from 4 to 10.
                    int px = (int)Math.Round(x + (bx - x) * fr), half = (int)Math.Round(4 + 6 * fr);
                    _fb.HLine(px - half, px + half, yy, Pal.TractorBeam);
                    _fb.Set(px - half - 1, yy, Pal.TractorEdge);
                    _fb.Set(px + half + 1, yy, Pal.TractorEdge);
                    // A shimmer line every 6 rows scrolls at 20 rows per time unit.
                    if ((yy + (int)(v.Age * 20)) % 6 == 0) _fb.HLine(px - half + 1, px + half - 1, yy, Pal.TractorEdge); // shimmer
                }
            }
            else
            {
                // The laser is two outer lines one pixel to each side plus a core line, ending in
                // a 3×3 spot.
                int ey = y + 5;
                _fb.Line(x - 1, ey, bx - 1, by, Pal.Laser, 1);
                _fb.Line(x + 1, ey, bx + 1, by, Pal.Laser, 1);
                _fb.Line(x, ey, bx, by, Pal.LaserCore, 1);
                _fb.FillRect(bx - 1, by - 1, 3, 3, Pal.LaserCore);
            }
        }
        // Tractor cargo: the thing caught in the beam, drawn before the ship.
        if (v.Cargo is { } cargo)
            _fb.Draw(DebrisBase(cargo, v.CargoVariant), SX(v.CargoX), SY(v.CargoY), false);
        // The ship is drawn last, over its beam and any cargo, which is shown as an unrotated
        // debris sprite.
        _fb.Draw(VisitorSprites.Ufo((int)(v.Age * 6), v.BeamOn), x, y, false);
    }

    void DrawMeteor(Visitor v)
    {
        var len = Math.Sqrt(v.Vx * v.Vx + v.Vy * v.Vy);
        // Below speed 1 nothing is drawn, which also keeps the division that follows away from
        // zero.
        if (len < 1) return;
        double ux = v.Vx / len, uy = v.Vy / len; // unit direction of flight
        // The head radius is 1 + Size; the tail has 10 + 8 · Size puffs, 1.5 units apart along the
        // flight line.
        int radius = 1 + v.Size;
        int tail = 10 + 8 * v.Size;
        // The tail is pale near the stone and orange further back, fading and shrinking with distance.
        for (int i = tail; i >= 1; i--)
        {
            // f is 0 at the far end and near 1 next to the stone. Alpha runs from 40 toward 220,
            // and the colour turns pale past 0.6. For example, with a tail of 18, i = 4 gives f ≈
            // 0.78, which is pale at alpha 180.
            double f = 1.0 - (double)i / tail;
            double sx = v.X - ux * i * 1.5, sy = v.Y - uy * i * 1.5;
            byte a = (byte)(40 + 180 * f);
            uint col = f > 0.6 ? Pal.Rgba(0xFFD070u, a) : Pal.Rgba(0xE06030u, a);
            // Puffs shrink with distance, down to a single pixel.
            int sz = Math.Max(1, (int)Math.Round(radius * f));
            _fb.FillRect(SX(sx) - sz / 2, SY(sy) - sz / 2, sz, sz, col);
        }
        int cx = SX(v.X), cy = SY(v.Y);
        // Three rings: core within (radius - 1)², ember up to radius², and a dim rim up to (radius
        // + 1)².
        int rr = radius * radius, inner = (radius - 1) * (radius - 1);
        for (int yy = -radius - 1; yy <= radius + 1; yy++)
            for (int xx = -radius - 1; xx <= radius + 1; xx++)
            {
                int d = xx * xx + yy * yy;
                if (d > (radius + 1) * (radius + 1)) continue;
                _fb.Set(cx + xx, cy + yy,
                    d <= inner ? Pal.MeteorCore : d <= rr ? Pal.Ember : Pal.EmberDim);
            }
    }
}
