namespace PixelPfusch.Core.Structure;

/// <summary>A worker standing on a floor, for the load rule's overload input.</summary>
public readonly record struct PointLoad(Part Support, double X, double Weight);
