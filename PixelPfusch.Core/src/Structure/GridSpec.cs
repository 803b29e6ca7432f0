namespace PixelPfusch.Core.Structure;

/// <summary>
/// Coordinates are integers. A bay between columns <c>i</c> and <c>i+1</c> is <c>BayWidth</c>
/// pixels wide; a level is <c>StoryHeight</c> pixels tall. Node <c>(i,0)</c> is ground level,
/// and +y is up.
/// </summary>
public sealed class GridSpec
{
    public const int BayWidth = 16;
    public const int StoryHeight = 24;
    public const int TopReserve = 34;

    public int WorldWidth { get; }
    public int WorldHeight { get; }
    public int X0 { get; }
    public int NodeCount { get; }
    public int MaxLevel { get; }

    public GridSpec(int worldWidth, int worldHeight)
    {
        WorldWidth = worldWidth;
        WorldHeight = worldHeight;
        int margin = 10;
        // Keeps at least four bays even on narrow worlds. With width 200: (200-20)/16 = 11 bays,
        // 12 nodes.
        int bays = Math.Max(4, (worldWidth - 2 * margin) / BayWidth);
        NodeCount = bays + 1;
        // Centers the grid: with width 200 and 11 bays, X0 = (200-176)/2 = 12.
        X0 = (worldWidth - bays * BayWidth) / 2;
        // TopReserve keeps headroom above the top level; height 130 gives (130-34)/24 = 4 levels,
        // never below 2.
        MaxLevel = Math.Max(2, (worldHeight - TopReserve) / StoryHeight);
    }

    public int Bays => NodeCount - 1;
    public double X(int i) => X0 + i * BayWidth;
    public double Y(int j) => j * StoryHeight;
    public double BayCenter(int i) => X0 + i * BayWidth + BayWidth / 2.0;

    public bool ValidNode(int i, int j) => i >= 0 && i < NodeCount && j >= 0 && j <= MaxLevel;
    /// <summary>
    /// A bay lies between nodes i and i+1, so its index must stay below NodeCount - 1.
    /// </summary>
    public bool ValidBay(int i, int j) => i >= 0 && i < Bays && j >= 0 && j <= MaxLevel;

    /// <summary>The bay under a worker's x position.</summary>
    public int BayAt(double x) => (int)Math.Floor((x - X0) / BayWidth);
    public int NearestNode(double x) => (int)Math.Round((x - X0) / BayWidth);
}
