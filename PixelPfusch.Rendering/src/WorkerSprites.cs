using System;
using System.Collections.Concurrent;
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Rendering;

/// <summary>
/// Composes the worker sprites pixel by pixel: one cached frame per look,
/// animation, frame and carried item.
/// </summary>
public static class WorkerSprites
{
    /// <summary>
    /// Canvas size for every pose but Tumble, whose rotated sprite takes its own width, height and
    /// pivot.
    /// </summary>
    public const int W = 20;
    public const int H = 24;

    // Pivot: the feet.
    public const int PivotX = 10;
    /// <summary>
    /// Boots bottom out at row 22 with two-pixel-tall boots, leaving row 23 under them; the Outline
    /// pass runs last on the whole canvas.
    /// </summary>
    public const int PivotY = 22;

    private const int Cx = 10;

    /// <summary>
    /// Keyed by normalised look index, animation, frame and carry. Grows by at most one entry per
    /// combination and is never cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<(int, WorkerAnim, int, CarryKind), Sprite> Cache = new();

    public static readonly WorkerLook[] Looks =
    {
        Look(0xF5C542, 0xC99A22, 0xEE7A22, 0xB85A14, 0x3B6DB0, 0x334576, 0xF2C6A0, 0xD39A76, 0x5A3A22, false, false),
        Look(0xF08A24, 0xB8641A, 0xC9D93A, 0x93A322, 0xE9E4D6, 0x5B4632, 0xC98E66, 0xA36D4A, 0x241A18, true, false),
        Look(0xF2F0E8, 0xC4C0B4, 0xEE7A22, 0xB85A14, 0x6C8A3C, 0x3D4A5C, 0x8F5C3C, 0x6E432A, 0x1C1414, false, true),
        Look(0xD9483B, 0x9E2F27, 0xF2C230, 0xC4931C, 0x3B6DB0, 0x2F3A52, 0xF0C09A, 0xCF946E, 0xA86A2A, true, false),
        Look(0x3B7DD8, 0x285AA0, 0xEE7A22, 0xB85A14, 0xD8D0BC, 0x4A3A2C, 0xE5B48C, 0xC08860, 0x6A4A2A, false, false),
        Look(0x59B04A, 0x3B8034, 0xF2C230, 0xC4931C, 0xA8473A, 0x34405A, 0x6E4430, 0x553220, 0x141010, true, true),
        Look(0xF5C542, 0xC99A22, 0xC9D93A, 0x93A322, 0x8A5AA8, 0x3A3A46, 0xF4D2B0, 0xD8AA86, 0xD8A040, false, false),
        Look(0xF08A24, 0xB8641A, 0xEE7A22, 0xB85A14, 0x3E8A8A, 0x5A4030, 0xB07A52, 0x8C5A38, 0x2A1C14, false, true),
    };

    private enum FrontMood
    {
        Neutral,
        Happy,
        Angry,
        Laugh,
        Dazed,
    }

    private static WorkerLook Look(uint helmet, uint helmetShade, uint vest, uint vestShade, uint shirt,
        uint pants, uint skin, uint skinShade, uint hair, bool mustache, bool glasses) =>
        new WorkerLook(Pal.Rgb(helmet), Pal.Rgb(helmetShade), Pal.Rgb(vest), Pal.Rgb(vestShade),
            Pal.Rgb(shirt), Pal.Rgb(pants), Pal.Rgb(skin), Pal.Rgb(skinShade), Pal.Rgb(hair),
            mustache, glasses);

    /// <summary>
    /// Every animation not listed, Jump included, has one frame. Compose's switch reads f only
    /// within 0..FrameCount-1, so a new multi-frame animation needs both this table and its pose to
    /// agree.
    /// </summary>
    public static int FrameCount(WorkerAnim a) => a switch
    {
        WorkerAnim.Walk or WorkerAnim.Carry or WorkerAnim.Flee => 4,
        WorkerAnim.Tumble => 4,
        WorkerAnim.Idle or WorkerAnim.IdleScratch or WorkerAnim.IdleCoffee or WorkerAnim.IdleLook
            or WorkerAnim.Pick or WorkerAnim.Hammer or WorkerAnim.Climb or WorkerAnim.Stumble
            or WorkerAnim.Angry or WorkerAnim.Laugh or WorkerAnim.Cheer or WorkerAnim.Dazed
            or WorkerAnim.PlantFlag or WorkerAnim.Wait => 2,
        _ => 1,
    };

    /// <summary>
    /// Unlisted animations fall back to 4, which also covers single-frame ones where the rate has
    /// no visible effect.
    /// </summary>
    public static double FramesPerSecond(WorkerAnim a) => a switch
    {
        WorkerAnim.Walk or WorkerAnim.Carry => 7,
        WorkerAnim.Flee => 11,
        WorkerAnim.Tumble => 10,
        WorkerAnim.Hammer => 4, WorkerAnim.Climb => 5, WorkerAnim.Stumble => 8,
        WorkerAnim.Angry => 7, WorkerAnim.Laugh => 6, WorkerAnim.Cheer => 5,
        WorkerAnim.Idle => 0.6, WorkerAnim.Wait => 1.5, WorkerAnim.Dazed => 2,
        WorkerAnim.IdleLook => 0.8, WorkerAnim.IdleCoffee => 0.7,
        WorkerAnim.IdleScratch => 4, WorkerAnim.PlantFlag => 2, WorkerAnim.Pick => 3,
        _ => 4,
    };

    /// <param name="carry">What the worker holds, if anything.</param>
    public static Sprite Get(int lookIndex, WorkerAnim anim, int frame, CarryKind carry)
    {
        // Wraps any int, negative included, into 0..Looks.Length-1; -1 gives the last look, since
        // C# % keeps the dividend's sign and adding Length once lifts it into range.
        int li = ((lookIndex % Looks.Length) + Looks.Length) % Looks.Length;
        int n = FrameCount(anim);
        // Same wrap for the frame, against this animation's own count: frame 5 of a 4-frame walk
        // is frame 1, frame -1 is frame 3. Animations with one frame always collapse to frame 0.
        frame = ((frame % n) + n) % n;
        // The key holds the normalised look and frame, so out-of-range inputs share a cached entry
        // with their in-range equivalents.
        var key = (li, anim, frame, carry);
        // Two threads may miss at once and both compose; the later write wins. A sprite for one
        // key is built from the same inputs each time, so either result serves.
        if (Cache.TryGetValue(key, out var s)) return s;
        s = Compose(Looks[li], anim, frame, carry);
        Cache[key] = s;
        return s;
    }

    private static Sprite Compose(WorkerLook k, WorkerAnim anim, int f, CarryKind carry)
    {
        var c = new SpriteCanvas(W, H);

        switch (anim)
        {
            case WorkerAnim.Walk:
                WalkPose(c, k, f, carry, flee: false);
                break;
            case WorkerAnim.Carry:
                // Carry with nothing in hand still shows a beam, so the pose never has the holding
                // arm empty.
                WalkPose(c, k, f, carry == CarryKind.None ? CarryKind.Beam : carry, flee: false);
                break;
            case WorkerAnim.Flee:
                // Fleeing drops whatever is carried; both arms go up instead.
                WalkPose(c, k, f, CarryKind.None, flee: true);
                break;

            // Idle blinks on its second frame, Wait taps its foot.
            case WorkerAnim.Idle:
            case WorkerAnim.Wait:
                SideStand(c, k, carry, blink: f == 1 && anim == WorkerAnim.Idle,
                    tapFoot: anim == WorkerAnim.Wait && f == 1);
                break;

            case WorkerAnim.IdleScratch:
                Scratch(c, k, f);
                break;
            case WorkerAnim.IdleCoffee:
                Coffee(c, k, f);
                break;

            case WorkerAnim.IdleLook:
                // Looks left on frame 0 and right on frame 1 by shifting both eyes one pixel.
                Front(c, k, FrontMood.Neutral, false, f, lookSide: f == 0 ? -1 : 1);
                break;

            case WorkerAnim.Pick:
                Pick(c, k, f, carry);
                break;
            case WorkerAnim.Hammer:
                Hammer(c, k, f, flag: false);
                break;
            case WorkerAnim.PlantFlag:
                Hammer(c, k, f, flag: true);
                break;
            case WorkerAnim.Climb:
                Climb(c, k, f, carry);
                break;
            case WorkerAnim.Stumble:
                Stumble(c, k, f);
                break;

            case WorkerAnim.Angry:
                Front(c, k, FrontMood.Angry, armsUp: true, f, lookSide: 0);
                break;
            case WorkerAnim.Laugh:
                Front(c, k, FrontMood.Laugh, false, f, lookSide: 0);
                break;
            case WorkerAnim.Cheer:
                Front(c, k, FrontMood.Happy, armsUp: true, f, lookSide: 0);
                break;
            case WorkerAnim.Jump:
                // Frame is forced to 0: Jump is single-frame, and the raised-arm sway would
                // otherwise read f.
                Front(c, k, FrontMood.Happy, armsUp: true, 0, lookSide: 0, tucked: true);
                break;

            case WorkerAnim.Dazed:
                Dazed(c, k, f);
                break;

            // The ball is turned a quarter per frame, pivoting on its middle.
            case WorkerAnim.Tumble:
            {
                Ball(c, k);
                // Outlined before rotating, since the rotated sprite returns here and skips the
                // common outline below.
                c.Outline(Pal.Outline, false);
                // Rotate90(f) turns by f quarter turns, so frames 0-3 make a full roll.
                Sprite rolled = c.ToSprite(PivotX, PivotY).Rotate90(f);
                // Pivot goes to the horizontal middle and 9 below the vertical middle; with the
                // 20x24 canvas unrotated that is (10, 21), near the feet pivot so the ball sits on
                // the ground in every rotation.
                return new Sprite(rolled.Width, rolled.Height, rolled.Pixels,
                    rolled.Width / 2, rolled.Height / 2 + 9);
            }

            default:
                SideStand(c, k, carry, false, false);
                break;
        }

        // Outline last, after every other pass.
        c.Outline(Pal.Outline, false);
        // All side and front poses share the feet pivot (10, 22).
        return c.ToSprite(PivotX, PivotY);
    }

    // --- building blocks -------------------------------------------------

    // Side poses face screen right. Head and torso span x 8-12 around the
    // centre column; the back arm and leg are drawn first, the near ones last.

    private static void HeadSide(SpriteCanvas c, WorkerLook k, int dx, int dy,
        bool blink = false, bool openMouth = false)
    {
        // dx and dy shift the whole head; the face points right, so +x is the face side and -x the
        // back of the head.
        int ax = Cx + dx, ay = dy;
        c.Rect(ax - 2, ay + 7, 5, 3, k.Skin);
        c.Rect(ax - 1, ay + 10, 4, 1, k.Skin);
        c.Set(ax + 3, ay + 9, k.Skin);           // jaw corner, near cheek
        c.Set(ax - 2, ay + 9, k.SkinShade);      // far cheek
        c.Set(ax - 2, ay + 8, k.Hair);
        c.Set(ax - 2, ay + 7, k.Hair);

        if (blink) c.Set(ax + 1, ay + 8, k.SkinShade);
        else { c.Set(ax + 1, ay + 8, Pal.Eye); }
        // Glasses repaint the eye pixel, so a blink never shows through them.
        if (k.Glasses) { c.Set(ax + 1, ay + 8, Pal.Eye); c.Set(ax + 2, ay + 8, Pal.Eye); c.Set(ax, ay + 8, Pal.SteelDark); }
        // The mouth sits on the face side.
        if (k.Mustache) { c.Set(ax + 1, ay + 10, k.Hair); c.Set(ax + 2, ay + 10, k.Hair); c.Set(ax + 2, ay + 9, k.Hair); }
        else c.Set(ax + 2, ay + 10, openMouth ? Pal.Mouth : k.SkinShade);
        // With a mustache covering row 10, the open mouth goes one row lower.
        if (openMouth && k.Mustache) c.Set(ax + 1, ay + 11, Pal.Mouth);

        // Helmet drawn after the face so its brim overwrites the top of the hair and skin.
        c.Rect(ax - 1, ay + 4, 4, 1, k.Helmet);
        c.Rect(ax - 2, ay + 5, 6, 1, k.Helmet);
        c.Rect(ax - 3, ay + 6, 8, 1, k.Helmet);
        c.Set(ax + 4, ay + 6, k.HelmetShade);
        c.Set(ax - 3, ay + 6, k.HelmetShade);
        c.Set(ax, ay + 4, Pal.White);            // hat logo stays on the face side
        c.Set(ax + 1, ay + 5, k.HelmetShade);
    }

    private static void TorsoSide(SpriteCanvas c, WorkerLook k, int dx, int dy)
    {
        int ax = Cx + dx, ay = dy;
        c.Rect(ax - 2, ay + 11, 5, 5, k.Vest);
        c.Rect(ax - 2, ay + 11, 1, 5, k.VestShade);   // back side
        c.Rect(ax - 1, ay + 13, 4, 1, Pal.Rgb(0xF4F1C0)); // reflective band
        c.Set(ax + 2, ay + 11, k.Shirt);               // collar at the near edge
        c.Rect(ax - 2, ay + 16, 5, 1, Pal.Rgb(0x4A3020)); // belt
        c.Set(ax + 1, ay + 16, Pal.Rgb(0xD8B040));       // buckle
    }

    // One leg, hip to foot, with a chunky boot toe pointing right.
    private static void Leg(SpriteCanvas c, WorkerLook k, int hipX, int hipY,
        int footX, int footY, bool back)
    {
        // Back limbs take a darkened colour so they read as farther away.
        var thigh = back ? Darken(k.Pants) : k.Pants;
        c.Line(hipX, hipY, footX, footY - 2, thigh, 2);
        var boot = back ? Pal.Rgb(0x3E2A1E) : Pal.Rgb(0x5B3A26);
        c.Rect(footX, footY - 1, 3, 2, boot);
        c.Set(footX + 2, footY - 1, back ? boot : Pal.Rgb(0x7A5236));
    }

    private static void Arm(SpriteCanvas c, WorkerLook k, int sx, int sy,
        int handX, int handY, bool back)
    {
        var sleeve = back ? Darken(k.Shirt) : k.Shirt;
        c.Line(sx, sy, handX, handY, sleeve, 1);
        // Second line, one pixel right, makes the sleeve two pixels wide; when the hand swings
        // back left it shifts one pixel so the two lines stay parallel.
        c.Line(sx + 1, sy, handX + (handX < sx ? 1 : 0), handY, sleeve, 1);
        c.Rect(handX, handY, 2, 2, back ? k.SkinShade : k.Skin);
    }

    private static uint Darken(uint c)
    {
        // Scales each channel to three quarters with integer rounding down: 0xF0 (240) becomes
        // 0xB4 (180). Alpha is forced opaque whatever the input held.
        uint r = ((c >> 16) & 0xFF) * 3 / 4, g = ((c >> 8) & 0xFF) * 3 / 4, b = (c & 0xFF) * 3 / 4;
        return 0xFF000000 | (r << 16) | (g << 8) | b;
    }

    // The default idle pose: standing, facing screen right. Everything else in
    // the sheet should read as a variation of this.
    private static void SideStand(SpriteCanvas c, WorkerLook k, CarryKind carry,
        bool blink, bool tapFoot)
    {
        // Arm first: torso and head paint over its shoulder, so it reads as dangling
        // from the back of the vest rather than floating in front of the body.
        Arm(c, k, 9, 12, 8, 15, back: true);
        Leg(c, k, 8, 17, 8, PivotY, back: true);
        // Foot tap lifts the near boot one row and one pixel forward.
        Leg(c, k, 10, 17, tapFoot ? 11 : 10, tapFoot ? 21 : PivotY, back: false);
        TorsoSide(c, k, 0, 0);
        HeadSide(c, k, 0, 0, blink);
        // A carried item is held out at the waist, with the arm painted over it.
        if (carry != CarryKind.None) { CarryItem(c, carry, 0, 0); Arm(c, k, 10, 12, 13, 12, false); }
        // Otherwise the near arm hangs, fist at (11,15) over the pants.
        else Arm(c, k, 10, 12, 11, 15, back: false);
    }

    // 4-frame walk: two stride frames with the feet apart, two passing frames
    // with the body bobbed up a pixel and the lifted foot off the ground.
    private static void WalkPose(SpriteCanvas c, WorkerLook k, int f, CarryKind carry, bool flee)
    {
        // Fleeing takes longer strides.
        int spread = flee ? 4 : 3;
        // Stride offsets per frame; frames 1 and 3 have both feet under the body. frontStride and
        // backStride mirror each other so the legs swap every two frames.
        int[] frontStride = { spread, 0, -2, 0 };
        int[] backStride = { -2, 0, spread, 0 };
        // Odd frames are passing frames, raised one pixel; those same frames lift the feet to row
        // 21.
        int bob = (f % 2 == 1) ? -1 : 0;
        // Fleeing leans the head and torso one pixel forward.
        int swing = flee ? 1 : 0;

        if (flee)
            // The back arm flung up behind.
            Arm(c, k, 9, 12 + bob, 6, 6 + bob + (f % 2), back: true);
        else if (carry == CarryKind.None)
            // Back arm swings against the stride.
            Arm(c, k, 9, 12 + bob, 9 - System.Math.Sign(backStride[f]) * 2, 15 + bob, back: true);

        // The back leg follows backStride[], the front leg frontStride[], so the legs move opposite
        // to the arms that use the same arrays.
        int farX = 8 + backStride[f], nearX = 10 + frontStride[f];
        Leg(c, k, 8, 17 + bob, farX, f % 2 == 1 ? 21 : PivotY, back: true);
        Leg(c, k, 10, 17 + bob, nearX - 1, f % 2 == 1 ? 21 : PivotY, back: false);
        TorsoSide(c, k, swing, bob);
        HeadSide(c, k, swing, bob, false, openMouth: flee);

        if (flee)
        {
            // The near arm flung up in front.
            Arm(c, k, 10 + swing, 12 + bob, 13, 5 + bob - (f % 2), back: false);
        }
        // Carried item paints under the arm that holds it.
        else if (carry != CarryKind.None)
        {
            // Item bobs with the body; dx stays 0 so it never follows the flee lean, which never
            // applies here.
            CarryItem(c, carry, 0, bob);
            Arm(c, k, 10, 12 + bob, 13, 12 + bob, back: false);
        }
        else Arm(c, k, 10, 12 + bob, 10 + System.Math.Sign(frontStride[f]) * 2, 15 + bob, back: false);
    }

    // What a worker holds, drawn at the level of the arm that holds it.
    // `dx`/`dy` shift the whole item.
    private static void CarryItem(SpriteCanvas c, CarryKind carry, int dx, int dy)
    {
        switch (carry)
        {
            case CarryKind.Beam:
                // A primed steel beam held flat, with rivets near the ends.
                c.Rect(1 + dx, 9 + dy, 18, 2, Pal.Primer);
                c.Rect(1 + dx, 9 + dy, 18, 1, Pal.PrimerLight);
                c.Set(3 + dx, 10 + dy, Pal.Rivet); c.Set(16 + dx, 10 + dy, Pal.Rivet);
                break;

            case CarryKind.Panel:
                // A stack of bricks with mortar lines.
                c.Rect(12 + dx, 8 + dy, 7, 9, Pal.Brick);
                // Mortar every second row across the nine rows: 0, 2, 4, 6, 8.
                for (int r = 0; r < 9; r += 2) c.Rect(12 + dx, 8 + r + dy, 7, 1, Pal.Mortar);
                c.Set(15 + dx, 9 + dy, Pal.Mortar); c.Set(13 + dx, 11 + dy, Pal.Mortar);
                c.Set(16 + dx, 13 + dy, Pal.Mortar);
                break;

            case CarryKind.Ladder:
                // A long plank across the body, two pixels thick, with grain.
                c.Line(0 + dx, 13 + dy, 19 + dx, 7 + dy, Pal.Wood, 1);
                c.Line(0 + dx, 15 + dy, 19 + dx, 9 + dy, Pal.Wood, 1); // thickness
                for (int i = 2; i < 19; i += 4)
                    c.Line(i + dx, 14 + dy - i * 6 / 19, i + dx, 12 + dy - i * 6 / 19 + 2, Pal.WoodDark, 1); // grain
                break;

            case CarryKind.Crate:
                // A wooden crate with a lit top edge and cross bracing.
                c.Rect(12 + dx, 9 + dy, 7, 7, Pal.Wood);
                c.Rect(12 + dx, 9 + dy, 7, 1, Pal.WoodLight);
                c.Line(12 + dx, 9 + dy, 18 + dx, 15 + dy, Pal.WoodDark, 1);
                c.Line(18 + dx, 9 + dy, 12 + dx, 15 + dy, Pal.WoodDark, 1);
                break;

            case CarryKind.Debris:
                // A bag of cement with its tie.
                c.Rect(12 + dx, 10 + dy, 6, 5, Pal.ConcreteDark);
                c.Rect(13 + dx, 10 + dy, 4, 2, Pal.Concrete);
                // Only Panel, Ladder and Crate-like kinds have cases; an unlisted kind draws
                // nothing.
                c.Set(17 + dx, 9 + dy, Pal.Brick); // the tie
                c.Set(12 + dx, 9 + dy, Pal.Primer);
                break;

            case CarryKind.Flag:
                // A pole with a red and white flag at the top.
                c.Rect(13 + dx, 0 + dy, 1, 16, Pal.SteelLight);
                c.Rect(14 + dx, 0 + dy, 5, 3, Pal.FlagRed);
                c.Rect(14 + dx, 1 + dy, 5, 1, Pal.FlagWhite);
                break;

            case CarryKind.Sign:
                // A yellow placard with a dark stripe, on a short post.
                c.Rect(12 + dx, 6 + dy, 8, 6, Pal.SignYellow);
                c.Rect(13 + dx, 8 + dy, 6, 1, Pal.HazardBlack);
                c.Rect(15 + dx, 12 + dy, 1, 5, Pal.WoodDark);
                break;
        }
    }

    // Scratching the head — near arm up, back arm hanging.
    private static void Scratch(SpriteCanvas c, WorkerLook k, int f)
    {
        Arm(c, k, 9, 12, 8, 15, back: true);
        Leg(c, k, 8, 17, 8, PivotY, back: true);
        Leg(c, k, 10, 17, 10, PivotY, back: false);
        TorsoSide(c, k, 0, 0);
        HeadSide(c, k, 0, 0, blink: f == 1);
        // Hand climbs to row 5 or 6, the helmet brim, and drops one row on frame 1.
        Arm(c, k, 11, 12, 12, 5 + f, back: false);
    }

    // Drinking coffee — the cup is lowered on one frame and raised to the face
    // on the other.
    private static void Coffee(SpriteCanvas c, WorkerLook k, int f)
    {
        Arm(c, k, 9, 12, 8, 15, back: true);
        Leg(c, k, 8, 17, 8, PivotY, back: true);
        Leg(c, k, 10, 17, 10, PivotY, back: false);
        TorsoSide(c, k, 0, 0);
        HeadSide(c, k, 0, 0, blink: f == 1);
        // Rows 13 and 10: frame 1 raises the cup to the mouth row.
        int handY = f == 0 ? 13 : 10;
        Arm(c, k, 10, 12, 13, handY, back: false);
        c.Rect(14, handY - 1, 3, 3, Pal.White);
        c.Set(17, handY, Pal.White);                        // outer handle
        c.Set(15, handY - 1, Pal.Rgb(0x6A3E1E));            // coffee in the cup
        // Steam while the cup is lowered.
        if (f == 0) { c.Set(15, handY - 3, Pal.Rgb(0xE8E4DC)); c.Set(16, handY - 4, Pal.Rgb(0xE8E4DC)); }
    }

    // Picking something up — torso dips, the near arm reaches down to the ground.
    private static void Pick(SpriteCanvas c, WorkerLook k, int f, CarryKind carry)
    {
        // Torso dips 2 then 3 rows, so the reach deepens on frame 1; the head sits one row lower
        // than the torso shift and one pixel further forward.
        int dip = 2 + f, lean = 1;
        Leg(c, k, 8, 17, 7, PivotY, back: true);
        Leg(c, k, 10, 17, 11, PivotY, back: false);
        TorsoSide(c, k, lean, dip - 1);
        HeadSide(c, k, lean + 1, dip);
        Arm(c, k, 11, 12 + dip, 14, 19, back: false);  // at the ground
        // The item only shows on the second frame, in hand.
        if (carry != CarryKind.None && f == 1) CarryItem(c, carry, lean, 6);
    }

    // Hammer raised and struck: a wooden handle with a steel head. With `flag`
    // set the worker plants a flag pole instead.
    private static void Hammer(SpriteCanvas c, WorkerLook k, int f, bool flag)
    {
        Arm(c, k, 9, 12, 8, 15, back: true);
        Leg(c, k, 8, 17, 6, PivotY, back: true);
        Leg(c, k, 10, 17, 12, PivotY, back: false);
        TorsoSide(c, k, 0, f);          // the whole body comes down on the second frame
        HeadSide(c, k, 0, f);
        if (flag)
        {
            // The pole, upright in both frames; it drops on the second.
            int top = f == 0 ? -1 : 2;
            c.Rect(14, top, 1, 18, Pal.SteelLight);
            c.Rect(15, top, 5, 3, Pal.FlagRed);
            c.Rect(15, top + 1, 5, 1, Pal.FlagWhite);
            // Hand on the pole.
            Arm(c, k, 10, 12 + f, 13, 9 + f * 2, back: false);
            return;
        }
        if (f == 0)
        {
            // Raised: arm up, hammer cocked with its head above the hat.
            Arm(c, k, 10, 12, 12, 6, back: false);
            c.Rect(12, 2, 1, 4, Pal.WoodDark);            // handle
            c.Rect(11, 1, 4, 2, Pal.SteelDark);           // steel head
            c.Set(11, 1, Pal.SteelLight);
        }
        else
        {
            // Struck: the grip lands forward at (14,14), the head at the work point.
            Arm(c, k, 10, 13, 14, 14, back: false);
            c.Rect(16, 14, 3, 1, Pal.WoodDark);           // handle
            c.Rect(18, 12, 2, 4, Pal.SteelDark);          // head
            c.Set(18, 12, Pal.SteelLight);
        }
    }

    // Climbing, seen from behind: the hands reach up alternately and the legs
    // lift opposite. Frame 0 lifts the right side, frame 1 the left. A carried
    // load rides on the back.
    private static void Climb(SpriteCanvas c, WorkerLook k, int f, CarryKind carry)
    {
        int hx = Cx;
        // Lifts of 0 or 2 rows alternate between the sides, so the legs and hands on a side move
        // together.
        int leftLift = f == 0 ? 0 : 2, rightLift = f == 0 ? 2 : 0;
        c.Line(hx - 2, 17, hx - 2, 20 - leftLift, k.Pants, 2);
        c.Rect(hx - 3, 21 - leftLift, 3, 2, Pal.Rgb(0x5B3A26));
        c.Line(hx + 1, 17, hx + 1, 20 - rightLift, k.Pants, 2);
        c.Rect(hx + 1, 21 - rightLift, 3, 2, Pal.Rgb(0x5B3A26));
        c.Rect(hx - 2, 11, 5, 5, k.Vest);
        c.Line(hx - 2, 11, hx + 2, 15, Pal.Rgb(0xF4F1C0), 1); // crossed bands
        c.Line(hx + 2, 11, hx - 2, 15, Pal.Rgb(0xF4F1C0), 1);
        c.Rect(hx - 2, 16, 5, 1, Pal.Rgb(0x4A3020));
        c.Line(hx - 3, 12, hx - 4, 6 + leftLift, k.Shirt, 1);
        c.Rect(hx - 5, 5 + leftLift, 2, 2, k.Skin);
        c.Line(hx + 3, 12, hx + 4, 6 + rightLift, k.Shirt, 1);
        c.Rect(hx + 4, 5 + rightLift, 2, 2, k.Skin);
        c.Rect(hx - 2, 7, 5, 3, k.Hair);
        c.Rect(hx - 1, 10, 3, 1, k.Skin);
        c.Set(hx - 3, 8, k.Skin); c.Set(hx + 3, 8, k.Skin); // ears past the head
        c.Rect(hx - 1, 4, 3, 1, k.Helmet);
        c.Rect(hx - 2, 5, 5, 1, k.Helmet);
        c.Rect(hx - 3, 6, 7, 1, k.Helmet);
        c.Set(hx - 3, 6, k.HelmetShade); c.Set(hx + 3, 6, k.HelmetShade);
        c.Set(hx, 4, Pal.White);
        // What's carried rides on the back: long loads upright, the rest as a block.
        if (carry == CarryKind.Beam || carry == CarryKind.Ladder)
            c.Rect(hx - 1, 12, 2, 10, Pal.Primer);
        else if (carry != CarryKind.None)
            c.Rect(hx - 2, 12, 5, 4, carry == CarryKind.Panel ? Pal.Brick : Pal.Wood);
    }

    // Stumbling back — body thrown back, mouth open, arms flung out, one foot
    // lifted.
    private static void Stumble(SpriteCanvas c, WorkerLook k, int f)
    {
        int lean = 2;
        Arm(c, k, 9, 12, 5, 7 - f, back: true);
        Leg(c, k, 8, 17, 4, 20 + f, back: true);
        Leg(c, k, 10, 17, 13, PivotY, back: false);
        TorsoSide(c, k, lean - 1, 1);
        HeadSide(c, k, lean, 1 + f, openMouth: true);
        Arm(c, k, 11, 13, 15, 8 + f * 3, back: false);   // near arm flung forward
    }

    // Facing the camera. Laugh bounces the body; raised arms pump (Angry) or
    // wave (Happy); `tucked` draws shorter legs.
    private static void Front(SpriteCanvas c, WorkerLook k, FrontMood mood, bool armsUp, int f,
        int lookSide, bool tucked = false)
    {
        int cx = Cx;
        // Only Laugh bounces: the whole body drops f rows while the boots stay fixed, so the legs
        // shorten to keep the pants meeting the boots.
        int bounce = mood == FrontMood.Laugh ? f : 0;
        var boot = Pal.Rgb(0x5B3A26);
        if (tucked)
        {
            c.Rect(cx - 3, 17, 2, 3, k.Pants);
            c.Rect(cx + 1, 17, 2, 3, k.Pants);
            c.Rect(cx - 4, 19, 3, 2, boot);
            c.Rect(cx + 1, 19, 3, 2, boot);
        }
        else
        {
            c.Rect(cx - 3, 17 + bounce, 2, 4 - bounce, k.Pants);
            c.Rect(cx + 1, 17 + bounce, 2, 4 - bounce, k.Pants);
            c.Rect(cx - 4, 21, 3, 2, boot);
            c.Rect(cx + 1, 21, 3, 2, boot);
        }

        c.Rect(cx - 3, 11 + bounce, 6, 5, k.Vest);
        c.Rect(cx - 1, 11 + bounce, 2, 2, k.Shirt);
        c.Rect(cx - 3, 13 + bounce, 6, 1, Pal.Rgb(0xF4F1C0)); // reflective band
        c.Rect(cx - 3, 16 + bounce, 6, 1, Pal.Rgb(0x4A3020)); // belt
        c.Set(cx - 1, 16 + bounce, Pal.Rgb(0xD8B040));        // buckle

        if (armsUp)
        {
            if (mood == FrontMood.Angry)
            {
                // Fists shaken up and down, out of step.
                int shake = f != 0 ? 1 : 0;
                c.Line(cx - 4, 12, cx - 6, 8 + shake, k.Shirt, 1);
                c.Rect(cx - 7, 6 + shake, 2, 2, k.Skin);
                c.Line(cx + 3, 12, cx + 5, 9 - shake, k.Shirt, 1);
                c.Rect(cx + 5, 7 - shake, 2, 2, k.Skin);
            }
            else
            {
                // Both hands high, swaying side to side.
                c.Line(cx - 4, 12, cx - 6 - f, 5, k.Shirt, 1);
                c.Rect(cx - 7 - f, 3, 2, 2, k.Skin);
                c.Line(cx + 3, 12, cx + 6 - f, 5, k.Shirt, 1);
                c.Rect(cx + 6 - f, 3, 2, 2, k.Skin);
            }
        }
        else if (mood == FrontMood.Laugh)
        {
            // Hands on the belly.
            c.Line(cx - 4, 12 + bounce, cx - 3, 14 + bounce, k.Shirt, 1);
            c.Rect(cx - 2, 14 + bounce, 2, 2, k.Skin);
            c.Line(cx + 3, 12 + bounce, cx + 2, 14 + bounce, k.Shirt, 1);
            c.Rect(cx + 1, 14 + bounce, 2, 2, k.Skin);
        }
        else
        {
            // Arms hanging.
            c.Rect(cx - 4, 12, 1, 3, k.Shirt);
            c.Rect(cx - 5, 15, 2, 2, k.Skin);
            c.Rect(cx + 3, 12, 1, 3, k.Shirt);
            c.Rect(cx + 3, 15, 2, 2, k.Skin);
        }

        // An angry worker goes red in the face.
        var face = mood == FrontMood.Angry ? Pal.Rgb(0xE89A7A) : k.Skin;
        c.Rect(cx - 2, 7 + bounce, 5, 3, face);
        c.Rect(cx - 1, 10 + bounce, 3, 1, face);
        c.Set(cx - 3, 8 + bounce, k.SkinShade);
        c.Set(cx + 3, 8 + bounce, k.SkinShade);

        switch (mood)
        {
            case FrontMood.Happy:
            case FrontMood.Laugh:
                c.Set(cx - 1 + lookSide, 8 + bounce, Pal.Eye);
                c.Set(cx + 1 + lookSide, 8 + bounce, Pal.Eye);
                c.Rect(cx - 1, 10 + bounce, 3, 1, Pal.Mouth);
                if (mood == FrontMood.Laugh) c.Set(cx, 11 + bounce, Pal.Mouth);
                c.Set(cx - 2, 9 + bounce, Pal.Blush);
                c.Set(cx + 2, 9 + bounce, Pal.Blush);
                break;
            case FrontMood.Angry:
                // Eyes with brows pulled down over them.
                c.Set(cx - 1, 8 + bounce, Pal.Eye);
                c.Set(cx + 1, 8 + bounce, Pal.Eye);
                c.Set(cx - 2, 7 + bounce, Pal.Eye);
                c.Set(cx + 2, 7 + bounce, Pal.Eye);
                c.Rect(cx - 1, 10 + bounce, 3, 1, Pal.Mouth);
                break;
            case FrontMood.Dazed:
                c.Set(cx - 1, 8 + bounce, Pal.Eye);
                c.Set(cx + 1, 9 + bounce, Pal.Eye);
                c.Set(cx, 10 + bounce, Pal.Mouth);
                break;
            default:
                c.Set(cx - 1 + lookSide, 8 + bounce, Pal.Eye);
                c.Set(cx + 1 + lookSide, 8 + bounce, Pal.Eye);
                c.Set(cx, 10 + bounce, k.SkinShade);
                break;
        }

        if (k.Mustache)
        {
            c.Set(cx - 1, 9 + bounce, k.Hair);
            c.Set(cx, 9 + bounce, k.Hair);
            c.Set(cx + 1, 9 + bounce, k.Hair);
        }
        if (k.Glasses)
        {
            // Glasses are drawn after the mood's eyes and at the lookSide offset, so an Angry or
            // Dazed face with glasses shows level eyes.
            c.Set(cx - 1 + lookSide, 8 + bounce, Pal.Eye);
            c.Set(cx + 1 + lookSide, 8 + bounce, Pal.Eye);
            c.Set(cx + lookSide, 8 + bounce, Pal.SteelDark);
        }

        c.Rect(cx - 1, 4 + bounce, 3, 1, k.Helmet);
        c.Rect(cx - 2, 5 + bounce, 5, 1, k.Helmet);
        c.Rect(cx - 3, 6 + bounce, 7, 1, k.Helmet);
        c.Set(cx, 5 + bounce, Pal.White);
        c.Set(cx - 3, 6 + bounce, k.HelmetShade);
        c.Set(cx + 3, 6 + bounce, k.HelmetShade);
    }

    // Sat on the ground dazed: legs splayed, head rocking, helmet knocked askew.
    private static void Dazed(SpriteCanvas c, WorkerLook k, int f)
    {
        int cx = Cx, drop = 4;
        var boot = Pal.Rgb(0x5B3A26);
        c.Rect(cx - 5, 20, 4, 2, k.Pants);
        c.Rect(cx + 1, 20, 4, 2, k.Pants);
        c.Rect(cx - 7, 20, 2, 3, boot);
        c.Rect(cx + 5, 20, 2, 3, boot);
        c.Rect(cx - 3, 11 + drop, 6, 5, k.Vest);
        c.Rect(cx - 3, 13 + drop, 6, 1, Pal.Rgb(0xF4F1C0));
        c.Rect(cx - 4, 12 + drop, 1, 3, k.Shirt);
        c.Rect(cx - 5, 15 + drop, 2, 2, k.Skin);
        c.Rect(cx + 3, 12 + drop, 1, 3, k.Shirt);
        c.Rect(cx + 3, 15 + drop, 2, 2, k.Skin);
        // Head and helmet sway one pixel left on frame 0; body and legs stay put.
        int sway = f == 0 ? -1 : 0;
        c.Rect(cx - 2 + sway, 7 + drop, 5, 3, k.Skin);
        c.Rect(cx - 1 + sway, 10 + drop, 3, 1, k.Skin);
        c.Set(cx - 1 + sway, 8 + drop, Pal.Eye);
        c.Set(cx + 1 + sway, 8 + drop, Pal.Eye);
        c.Set(cx + sway, 10 + drop, Pal.Mouth);
        // Helmet one pixel right of and above where it belongs.
        c.Rect(cx - 1 + sway + 1, 4 + drop - 1, 3, 1, k.Helmet);
        c.Rect(cx - 2 + sway + 1, 5 + drop - 1, 5, 1, k.Helmet);
        c.Rect(cx - 3 + sway + 1, 6 + drop - 1, 7, 1, k.Helmet);
    }

    // Curled into a ball for tumbling; Compose turns it per frame.
    private static void Ball(SpriteCanvas c, WorkerLook k)
    {
        // Drawn inside the 20x24 canvas so a quarter turn of the ball stays inside the rotated
        // sprite.
        c.Rect(7, 12, 6, 6, k.Vest);
        c.Rect(7, 14, 6, 1, Pal.Rgb(0xF4F1C0));
        c.Rect(12, 15, 3, 4, k.Pants);
        c.Rect(13, 19, 3, 2, Pal.Rgb(0x5B3A26));
        c.Rect(8, 8, 5, 4, k.Skin);
        c.Set(11, 9, Pal.Eye);
        c.Set(12, 11, Pal.Mouth);
        c.Rect(8, 5, 5, 1, k.Helmet);
        c.Rect(7, 6, 7, 2, k.Helmet);
        c.Set(9, 6, Pal.White);
        c.Rect(5, 12, 2, 2, k.Skin);
        c.Rect(14, 11, 2, 2, k.Skin);
    }
}
