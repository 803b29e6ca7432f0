using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Tests.Core;

public class NavGraphTests
{
    // 200x130 world: X0 = 12, bays 16 px wide. Two separate level-1 platforms:
    // A over bay 2 (x 44..60) with a ladder from the ground at x 52,
    // B over bay 5 (x 92..108) with no way up.
    private const double LadderX = 52, OnA = 58, OnB = 100;

    private static (Building b, Part ladder) Site()
    {
        var b = new Building(new GridSpec(200, 130));
        Part? ladder = null;
        foreach (var s in new[]
                 {
                     PartSpec.Foundation(2), PartSpec.Foundation(3), PartSpec.Column(2, 0), PartSpec.Column(3, 0),
                     PartSpec.Floor(2, 1),
                     PartSpec.Foundation(5), PartSpec.Foundation(6), PartSpec.Column(5, 0), PartSpec.Column(6, 0),
                     PartSpec.Floor(5, 1),
                     PartSpec.Fixture(PartKind.Ladder, 2, 0),
                 })
        {
            Assert.True(b.CanPlace(s), $"test setup: {s}");
            var p = b.Add(s);
            if (p.Kind == PartKind.Ladder) ladder = p;
        }
        return (b, ladder!);
    }

    [Fact]
    public void PathClimbsTheLadder()
    {
        var (b, ladder) = Site();
        var path = new NavGraph(b, []).FindPath(0, 20, 1, OnA);

        Assert.NotNull(path);
        Assert.Collection(path,
            s => { Assert.False(s.IsClimb); Assert.Equal(0, s.Level); Assert.Equal(LadderX, s.X); },
            s => { Assert.Same(ladder, s.Climb!.Ladder); Assert.Equal(0, s.Level); Assert.Equal(1, s.ToLevel); },
            s => { Assert.False(s.IsClimb); Assert.Equal(1, s.Level); Assert.Equal(OnA, s.X); });
    }

    [Theory]
    [InlineData(1, OnB)]  // platform B: no ladder, no rope
    [InlineData(1, 80)]   // the gap between A and B: on no platform at all
    public void NoPathWhereNothingLeadsUp(int level, double x)
    {
        var (b, _) = Site();
        Assert.Null(new NavGraph(b, []).FindPath(0, 20, level, x));
    }

    [Fact]
    public void RopeLeadsUpOnlyWhenBothEndsStandOnAPlatform()
    {
        var (b, _) = Site();
        var rope = new ClimbLink { Id = 9000, X = OnB, Low = 0, High = 1, Kind = LinkKind.Rope };
        var dangling = new ClimbLink { Id = 9001, X = 150, Low = 0, High = 1, Kind = LinkKind.Rope };
        var nav = new NavGraph(b, [rope, dangling]);

        Assert.Contains(rope, nav.Links);
        Assert.DoesNotContain(dangling, nav.Links);
        var path = nav.FindPath(0, 20, 1, OnB);
        Assert.NotNull(path);
        Assert.Contains(path, s => s.Climb == rope);
        Assert.Equal(new[] { (0, 0), (1, 0), (1, 1) }, nav.ReachableFromGround().Order());
    }

    [Fact]
    public void ReachableFromGroundSkipsPlatformsWithoutAWayUp()
    {
        var (b, _) = Site();
        // Level 1 has spans A (index 0) and B (index 1); only A has a ladder.
        Assert.Equal(new[] { (0, 0), (1, 0) }, new NavGraph(b, []).ReachableFromGround().Order());
    }

    [Fact]
    public void RouteSurvivesRebuildButNotLosingTheLadderTop()
    {
        // Simulation.Nav rebuilds the graph on every building change, handing over the old
        // ladder links so routes that hold them stay valid.
        var (b, _) = Site();
        var nav = new NavGraph(b, []);
        var route = nav.FindPath(0, 20, 1, OnA)!;

        b.Add(PartSpec.Foundation(8));
        var rebuilt = new NavGraph(b, [], nav.LadderLinksByPart());
        Assert.True(rebuilt.IsValid(0, 20, route, 0));

        b.Remove(b.FloorAt(2, 1)!);
        var broken = new NavGraph(b, [], rebuilt.LadderLinksByPart());
        Assert.Empty(broken.Links);
        Assert.False(broken.IsValid(0, 20, route, 0));
    }

    [Fact]
    public void HoleInAFloorSplitsTheLevel()
    {
        var b = new Building(new GridSpec(200, 130));
        foreach (var s in new[]
                 {
                     PartSpec.Foundation(2), PartSpec.Column(2, 0),
                     PartSpec.Floor(1, 1), PartSpec.Floor(2, 1), PartSpec.Floor(3, 1),
                 })
            b.Add(s);
        var nav = new NavGraph(b, []);
        Assert.Equal(new[] { (28.0, 76.0) }, nav.Spans(1));
        Assert.Single(nav.FindPath(1, 30, 1, 74)!);

        b.Remove(b.FloorAt(2, 1)!);
        nav = new NavGraph(b, []);
        Assert.Equal(new[] { (28.0, 44.0), (60.0, 76.0) }, nav.Spans(1));
        Assert.Null(nav.FindPath(1, 30, 1, 74));
    }
}
