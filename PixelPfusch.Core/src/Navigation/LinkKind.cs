/*
 * The kinds of link a route between places can use.
 */
namespace PixelPfusch.Core.Navigation;

public enum LinkKind { Ladder, Rope, Scaffold }
