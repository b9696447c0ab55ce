/*
 * Checks the pure layout rules without a game session: how ClusterMath groups map points and how
 * LabelLayout places labels. Each test feeds hand-built coordinates, so the expected groups and
 * choices can be traced by hand.
 */
using System.Collections.Generic;
using MapTracker;
using Xunit;

public class LayoutRuleTests
{
    /// <summary>
    /// Screen and world positions are set equal, so screen limits and world limits act on the same
    /// numbers; the default half size of 8 makes each icon box 16 wide.
    /// </summary>
    static ClusterPoint Point(float x, float y, string kind = "boar", float half = 8f) =>
        new ClusterPoint { X = x, Y = y, WorldX = x, WorldZ = y, HalfWidth = half, HalfHeight = half, Kind = kind };

    [Fact]
    public void SingleLinkageChainsSameKindOnlyAndDropsSmallGroups()
    {
        // Points 0, 1 and 2 are 9 apart, within the link distance of 10, so they chain into one
        // group even though 0 and 2 are 18 apart. The wolf is close by but of another kind, and
        // the far boar stands alone and falls below the minimum group size of 2.
        var points = new List<ClusterPoint> { Point(0, 0), Point(9, 0), Point(18, 0), Point(9, 1, "wolf"), Point(100, 100) };
        List<List<int>> groups = ClusterMath.Build(points, 10f, 2);
        Assert.Single(groups);
        Assert.Equal(new[] { 0, 1, 2 }, groups[0]);
        // A link distance of zero is rejected.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => ClusterMath.Build(points, 0f, 2));
    }

    [Fact]
    public void OverlappingIconsGroupUntilTheScreenOrWorldDiameterIsReached()
    {
        // Half size 8 and gap 4: touching boxes are within 20 px; the group may span 40 px.
        var row = new List<ClusterPoint> { Point(0, 0), Point(20, 0), Point(40, 0), Point(60, 0) };
        // Neighbours 20 apart touch and link; adding the icon at 60 would stretch the group past
        // its span, so that icon stays out.
        List<List<int>> groups = ClusterMath.BuildOverlapping(row, 4f, 2, 1000f);
        Assert.Equal(new[] { 0, 1, 2 }, groups[0]);
        Assert.Single(groups);
        // A world limit smaller than the spread keeps the icons apart.
        Assert.Empty(ClusterMath.BuildOverlapping(row, 4f, 2, 10f));
        // Boxes further apart than their padded size never group.
        Assert.Empty(ClusterMath.BuildOverlapping(new List<ClusterPoint> { Point(0, 0), Point(21, 0) }, 4f, 2, 1000f));
    }

    [Fact]
    public void LabelsAreChosenGreedilyInListOrder()
    {
        // The first two boxes overlap from 5 to 10 on both axes, and the third starts 20 beyond
        // the first one's right edge.
        var boxes = new[] { new LabelBox(0, 0, 10, 10), new LabelBox(5, 5, 10, 10), new LabelBox(30, 0, 10, 10) };
        // The first box wins, the second collides with it and is dropped, and the third is free.
        Assert.Equal(new[] { true, false, true }, LabelLayout.Choose(boxes, 0f));
        // A gap widens each box, so the far label now collides too.
        Assert.Equal(new[] { true, false, false }, LabelLayout.Choose(boxes, 25f));
    }

    [Fact]
    public void TwoAnchorSelectionFallsBackToTheAlternateAndHidesWhatFitsNowhere()
    {
        var viewport = new LabelBox(0, 0, 100, 100);
        var reserved = new LabelBox(0, 0, 20, 20);
        var preferred = new[] { new LabelBox(10, 10, 10, 10), new LabelBox(50, 50, 10, 10), new LabelBox(95, 95, 10, 10) };
        var alternate = new[] { new LabelBox(30, 0, 10, 10), new LabelBox(0, 0, 5, 5), new LabelBox(96, 96, 10, 10) };
        // Reading each box as position then size: preferred 0 overlaps the reserved corner, so
        // alternate 0 is taken (1); preferred 1 fits (0); both third boxes run past the viewport
        // edge at 100, so that label is hidden (-1).
        Assert.Equal(new[] { 1, 0, -1 }, new LabelLayout.TwoAnchorSelection().Choose(preferred, alternate, viewport, reserved, 0f));
        // A box equal to the viewport counts as inside, so its edges are inclusive.
        Assert.True(LabelLayout.Inside(new LabelBox(0, 0, 100, 100), viewport));
    }
}
