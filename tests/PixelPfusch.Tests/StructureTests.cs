using PixelPfusch.Core.Structure;

namespace PixelPfusch.Tests.Core;

/// <summary>Load rule: StructureSolver.Solve as Simulation and Planner call it.</summary>
public class StructureSolverTests
{
    // 200x130 world: 12 nodes (11 bays), MaxLevel 4.
    private static Building Build(params PartSpec[] specs)
    {
        var b = new Building(new GridSpec(200, 130));
        foreach (var s in specs)
        {
            Assert.True(b.CanPlace(s), $"test setup: {s} is not placeable");
            b.Add(s);
        }
        return b;
    }

    // A floor on two columns on two foundations.
    private static Building Portal() => Build(
        PartSpec.Foundation(2), PartSpec.Foundation(3),
        PartSpec.Column(2, 0), PartSpec.Column(3, 0),
        PartSpec.Floor(2, 1));

    // The portal with two more floor bays sticking out to the right of column 3.
    private static Building Cantilever() => Build(
        PartSpec.Foundation(2), PartSpec.Foundation(3),
        PartSpec.Column(2, 0), PartSpec.Column(3, 0),
        PartSpec.Floor(2, 1), PartSpec.Floor(3, 1), PartSpec.Floor(4, 1));

    [Fact]
    public void FloorOnTwoColumnsStaysBelowRatioOneAndPassesAllLoadToGround()
    {
        var b = Portal();
        var floor = b.FloorAt(2, 1)!;
        var r = StructureSolver.Solve(b, [new PointLoad(floor, 50, 3.0)]);

        Assert.InRange(r.MaxRatio, 0.01, 0.999);
        // 4 + 4 + 6 own weight plus the worker's 3.
        Assert.Equal(17, r.TotalLoad, 6);
        Assert.Equal(r.TotalLoad, r.GroundLoad, 6);
    }

    [Fact]
    public void PointLoadOnAColumnGoesDownThroughTheColumn()
    {
        var b = Portal();
        var column = b.ColumnAt(2, 0)!;
        double bare = StructureSolver.Solve(b, []).Ratio[column];
        var r = StructureSolver.Solve(b, [new PointLoad(column, 32, 3.0)]);

        // The load sits on the column's upper end, so the column carries it.
        Assert.True(r.Ratio[column] > bare, $"{r.Ratio[column]} <= {bare}");
        Assert.Equal(17, r.TotalLoad, 6);
    }

    [Fact]
    public void HeavyFixtureOnLongCantileverGoesPastOne()
    {
        var bare = StructureSolver.Solve(Cantilever(), []);
        Assert.True(bare.MaxRatio < 1, $"bare cantilever {bare.MaxRatio}");

        var b = Cantilever();
        var tank = PartSpec.Fixture(PartKind.Tank, 4, 1);
        Assert.True(b.CanPlace(tank));
        b.Add(tank);
        var loaded = StructureSolver.Solve(b, []);

        Assert.True(loaded.MaxRatio > 1, $"tank on cantilever {loaded.MaxRatio}");
        Assert.Equal(PartKind.Floor, loaded.Critical!.Kind);
    }

    [Fact]
    public void PlannedPartGivesTheSameResultAsBuiltOneAndLeavesBuildingAlone()
    {
        // The Planner's precheck passes a planned part as `extra`.
        var tank = PartSpec.Fixture(PartKind.Tank, 4, 1);
        var built = Cantilever();
        built.Add(tank);
        var expected = StructureSolver.Solve(built, []).MaxRatio;

        var b = Cantilever();
        int parts = b.Parts.Count, version = b.Version;
        var planned = StructureSolver.Solve(b, [], 1.0, tank);

        Assert.Equal(expected, planned.MaxRatio, 9);
        Assert.Equal(parts, b.Parts.Count);
        Assert.Equal(version, b.Version);

        // A planned member is solved like a built one.
        var noFloor = Build(
            PartSpec.Foundation(2), PartSpec.Foundation(3),
            PartSpec.Column(2, 0), PartSpec.Column(3, 0),
            PartSpec.Floor(2, 1), PartSpec.Floor(3, 1));
        var withFloor = StructureSolver.Solve(noFloor, [], 1.0, PartSpec.Floor(4, 1));
        Assert.Equal(StructureSolver.Solve(Cantilever(), []).MaxRatio, withFloor.MaxRatio, 9);
    }

    [Theory]
    [InlineData(0.5, 1.0, 1 / 0.75)] // damage takes up to half the capacity
    [InlineData(0.0, 0.5, 2.0)]      // capacityFactor (collapse, shaking) scales all capacities
    public void DamageAndCapacityFactorLowerCapacity(double damage, double capacityFactor, double ratioGrowth)
    {
        var b = Portal();
        var column = b.ColumnAt(2, 0)!;
        double before = StructureSolver.Solve(b, []).Ratio[column];

        column.Damage = damage;
        double after = StructureSolver.Solve(b, [], capacityFactor).Ratio[column];

        Assert.Equal(before * ratioGrowth, after, 9);
    }

    [Fact]
    public void ColumnWithNeitherEndHeldSideways()
    {
        // Two stacked columns: the upper one has no floor or brace at either end.
        var b = Build(PartSpec.Foundation(2), PartSpec.Column(2, 0), PartSpec.Column(2, 1));
        var r = StructureSolver.Solve(b, []);
        Assert.True(r.MaxRatio >= 1.3, $"{r.MaxRatio}");
        Assert.Same(b.ColumnAt(2, 1), r.Critical);

        // A floor at the joint holds it.
        b.Add(PartSpec.Floor(2, 1));
        Assert.True(StructureSolver.Solve(b, []).MaxRatio < 1);
    }

    [Fact]
    public void PartsCutOffFromTheFoundationCarryNothing()
    {
        var b = Portal();
        // A floor and column placed without any link to the frame (as left after a break).
        b.Add(PartSpec.Column(7, 1));
        b.Add(PartSpec.Floor(7, 2));
        var r = StructureSolver.Solve(b, [new PointLoad(b.FloorAt(7, 2)!, 120, 3.0)]);

        Assert.Equal(14, r.TotalLoad, 6);
        Assert.Equal(14, r.GroundLoad, 6);
        Assert.False(r.Ratio.ContainsKey(b.FloorAt(7, 2)!));
    }
}

/// <summary>Validity rule and support search of Building.</summary>
public class BuildingTests
{
    // Frame used by CanPlace: foundations 2 and 3, columns on both, floor over bay 2 at level 1,
    // a column (2,1)-(2,2) and a windmill on the level-1 floor of bay 2.
    private static Building Frame()
    {
        var b = new Building(new GridSpec(200, 130));
        foreach (var s in new[]
                 {
                     PartSpec.Foundation(2), PartSpec.Foundation(3),
                     PartSpec.Column(2, 0), PartSpec.Column(3, 0),
                     PartSpec.Floor(2, 1), PartSpec.Column(2, 1),
                     PartSpec.Fixture(PartKind.Windmill, 2, 1),
                 })
        {
            Assert.True(b.CanPlace(s), $"test setup: {s}");
            b.Add(s);
        }
        return b;
    }

    [Theory]
    [InlineData(PartKind.Foundation, 4, 0, 4, 0, 1, true)]
    [InlineData(PartKind.Foundation, 2, 0, 2, 0, 1, false)]   // already there
    [InlineData(PartKind.Foundation, 12, 0, 12, 0, 1, false)] // past the last node
    [InlineData(PartKind.Column, 3, 1, 3, 2, 1, true)]        // on top of a column
    [InlineData(PartKind.Column, 2, 0, 2, 1, 1, false)]       // duplicate
    [InlineData(PartKind.Column, 4, 0, 4, 1, 1, false)]       // no foundation
    [InlineData(PartKind.Column, 4, 1, 4, 2, 1, false)]       // nothing at its foot
    [InlineData(PartKind.Floor, 3, 1, 4, 1, 1, true)]         // cantilever from node (3,1)
    [InlineData(PartKind.Floor, 1, 1, 2, 1, 1, true)]         // cantilever from node (2,1)
    [InlineData(PartKind.Floor, 4, 1, 5, 1, 1, false)]        // no member at either end
    [InlineData(PartKind.Floor, 2, 1, 3, 1, 1, false)]        // duplicate
    [InlineData(PartKind.Floor, 2, 0, 3, 0, 1, false)]        // no floors on the ground
    [InlineData(PartKind.Floor, 2, 2, 3, 2, 1, false)]        // would close the windmill's headroom
    [InlineData(PartKind.Floor, 1, 2, 2, 2, 1, true)]         // same node, bay without windmill
    [InlineData(PartKind.Brace, 3, 0, 2, 1, 1, true)]
    [InlineData(PartKind.Brace, 4, 0, 3, 1, 1, false)]        // low end without foundation
    [InlineData(PartKind.Strut, 3, 1, 2, 2, 1, true)]
    [InlineData(PartKind.Strut, 3, 1, 4, 2, 1, false)]        // high end touches nothing
    [InlineData(PartKind.Ladder, 2, 0, 2, 0, 1, true)]        // ground up to the floor
    [InlineData(PartKind.Ladder, 3, 0, 3, 0, 1, false)]       // no floor above
    [InlineData(PartKind.Tank, 2, 1, 2, 1, 1, false)]         // bay taken by the windmill
    [InlineData(PartKind.Tank, 1, 1, 1, 1, 1, false)]         // no floor under it
    [InlineData(PartKind.Garden, 4, 0, 4, 0, 2, true)]        // ground needs no floor
    [InlineData(PartKind.Pool, 10, 0, 10, 0, 2, false)]       // second bay outside the grid
    public void CanPlaceRules(PartKind kind, int i, int j, int i2, int j2, int span, bool expected)
    {
        Assert.Equal(expected, Frame().CanPlace(new PartSpec(kind, i, j, i2, j2, span)));
    }

    [Fact]
    public void FindUnsupportedTakesWholeCutOffBay()
    {
        var b = new Building(new GridSpec(200, 130));
        Part Add(PartSpec s)
        {
            Assert.True(b.CanPlace(s), $"test setup: {s}");
            return b.Add(s);
        }
        Add(PartSpec.Foundation(2)); Add(PartSpec.Foundation(3));
        Add(PartSpec.Column(2, 0)); Add(PartSpec.Column(3, 0));
        Add(PartSpec.Floor(2, 1));
        var link = Add(PartSpec.Floor(3, 1));                 // bay 3 hangs on this floor only
        var col = Add(PartSpec.Column(4, 1));
        var upper = Add(PartSpec.Floor(3, 2));
        var wall = Add(PartSpec.Fixture(PartKind.Wall, 3, 1));
        var ladder = Add(PartSpec.Fixture(PartKind.Ladder, 3, 1));
        var flag = Add(PartSpec.Fixture(PartKind.Flag, 3, 2));
        Assert.Empty(b.FindUnsupported());

        b.Remove(link);

        var loose = b.FindUnsupported();
        Assert.Equal(new[] { col, upper, wall, ladder, flag }.Select(p => p.Id).Order(),
                     loose.Select(p => p.Id).Order());
    }
}
