/*
 * Names the kinds of part a building can be made of.
 */
namespace PixelPfusch.Core.Structure;

public enum PartKind
{
    Foundation, Column, Floor, Brace, Strut, Wall,
    Window, Ladder, Tank, Garden, Windmill, Pool, Sign, Flag, Ramp, Slide,
}
