namespace PixelPfusch.Rendering;

/// <summary>
/// Rendering-side equipment colors for a single worker, handed to the drawing code as a single
/// resolved value.
///
/// Lives in Rendering (not Core) because it's a rendering-only data shape.
/// </summary>
public readonly record struct WorkerLook(
    uint Helmet,
    uint HelmetShade,
    uint Vest,
    uint VestShade,
    uint Shirt,
    uint Pants,
    uint Skin,
    uint SkinShade,
    uint Hair,
    bool Mustache,
    bool Glasses);
