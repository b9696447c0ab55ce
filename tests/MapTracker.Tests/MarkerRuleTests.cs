/*
 * Checks, by direct calls with hand-built MarkerRecord values, the small rules behind map markers.
 * These cover when a creature head or nearby name may show, how dungeon completion toggles and
 * merges between copies of a record, and when the fortress counts as visited. They also cover
 * which portal ids are valid, how retired portals are held, and when a discovery stays visible. No
 * session is needed. The only shared helper, Fortress, returns a fresh record on every call, so
 * changes made by one check never reach the next.
 */
using System;
using MapTracker;
using Xunit;

// The rules the map hooks rest on: creature display, dungeon completion, the fortress visit, portal ids and discovery visibility.
public class MarkerRuleTests
{
    /// <summary>
    /// Every field set here is one that Mark checks or must reset: shared, sourcePeer 7 and
    /// nameCache "x" have to be cleared on success, and type and entry.dungeon must match for Mark
    /// to act.
    /// </summary>
    static MarkerRecord Fortress() => new MarkerRecord { id = "1:12", type = FortressVisit.Type, shared = true, sourcePeer = 7L, nameCache = "x",
        entry = new CatalogEntry { key = FortressVisit.Type, category = "Dungeons", dungeon = true } };

    [Fact]
    public void LargeMapHeadsAlsoWaitForALowerNativeThresholdAndNearbyNamesIncludeTheirLimit()
    {
        // Large map: zoom at most min(native threshold, 2.5 x minimum zoom), here the native one.
        Assert.False(CreatureDisplay.ShowHead(true, 0f, 0.024f, 0.01f, 0.02f));
        // The default nearby-name limit is 30 and inclusive: 30 passes and 30.01 fails. An
        // explicit limit of 60 likewise accepts exactly 60.
        Assert.True(CreatureDisplay.ShowNearbyName(30f) && !CreatureDisplay.ShowNearbyName(30.01f) && CreatureDisplay.ShowNearbyName(60f, 60f));
    }

    [Fact]
    public void CompletionTogglesWithARevisionAndMergesByRevisionThenAuthor()
    {
        var crypt = new MarkerRecord { completionRevision = -3, nameCache = "old" };
        // A record starting at revision -3 comes out at revision 1, not -2, and the toggle also
        // drops nameCache.
        DungeonProgress.Toggle(crypt, 42L);
        Assert.True(crypt.completed && crypt.completionRevision == 1 && crypt.completionAuthor == 42L && crypt.nameCache == null);
        // After this second toggle the record sits at revision 2 with author 9. The merges below
        // rely on that: revision 1 is older, revision 2 from author 5 loses the tie, and revision
        // 2 from author 10 wins it.
        DungeonProgress.Toggle(crypt, 9L);
        // Incrementing past long.MaxValue is expected to throw OverflowException instead of
        // wrapping around.
        Assert.Throws<OverflowException>(() => DungeonProgress.Toggle(new MarkerRecord { completionRevision = long.MaxValue }, 1L));
        // An older or equal-and-lower-author revision can't change it; a newer one or a higher author wins.
        Assert.False(DungeonProgress.Merge(crypt, new MarkerRecord { completed = true, completionRevision = 1, completionAuthor = 99L }));
        Assert.False(DungeonProgress.Merge(crypt, new MarkerRecord { completed = true, completionRevision = 2, completionAuthor = 5L }));
        Assert.True(DungeonProgress.Merge(crypt, new MarkerRecord { completed = true, completionRevision = 2, completionAuthor = 10L }));
        Assert.True(crypt.completed && crypt.completionAuthor == 10L);
        // Once revisions are in play, a newer revision also carries an uncompletion, so completed
        // is not simply ORed.
        Assert.True(DungeonProgress.Merge(crypt, new MarkerRecord { completed = false, completionRevision = 3, completionAuthor = 1L }));
        Assert.False(crypt.completed);
        // Visits only spread; records without revisions OR their completion.
        Assert.True(DungeonProgress.Merge(crypt, new MarkerRecord { visited = true }));
        // A false visited neither changes the record nor reports a change.
        Assert.False(DungeonProgress.Merge(crypt, new MarkerRecord { visited = false }));
        Assert.True(crypt.visited);
        // A new record has revision 0, the case the OR rule applies to.
        var old = new MarkerRecord();
        Assert.True(DungeonProgress.Merge(old, new MarkerRecord { completed = true }));
        Assert.False(DungeonProgress.Merge(old, new MarkerRecord { completed = false }));
        Assert.True(old.completed);
    }

    [Fact]
    public void FortressIsMarkedOnceOnlyWhenItsChestIsOpened()
    {
        // Mark acts only when the chest is opened, the record is non-null, the type is the
        // fortress type and the entry is a dungeon. Each check below breaks one of these
        // conditions.
        Assert.False(FortressVisit.Mark(Fortress(), false));
        Assert.False(FortressVisit.Mark(null, true));
        var crypt = Fortress(); crypt.type = "location:Crypt2";
        Assert.False(FortressVisit.Mark(crypt, true));
        var notDungeon = Fortress(); notDungeon.entry.dungeon = false;
        Assert.False(FortressVisit.Mark(notDungeon, true));
        var fortress = Fortress();
        // Success marks the record visited and makes it local: shared is off, sourcePeer is 0 and
        // the cached name is dropped.
        Assert.True(FortressVisit.Mark(fortress, true));
        Assert.True(fortress.visited && !fortress.shared && fortress.sourcePeer == 0L && fortress.nameCache == null);
        // A record that is already visited reports no change, so the visit is counted once.
        Assert.False(FortressVisit.Mark(fortress, true));
    }

    [Fact]
    public void PortalRetirementsKeepOneCollectedCopyPerValidId()
    {
        // These are refused: a zero on either side, letters, a negative second part, three parts
        // or only one, and a 66-character id.
        foreach (string id in new[] { null, "", "0:8", "1:0", "a:8", "1:-2", "1:2:3", "18", "1:" + new string('0', 62) + "1" })
            Assert.False(PortalRetirements.ValidId(id), id);
        // These are accepted: a negative first part, a second part of 4294967295, and a
        // 65-character id that is one zero shorter than the refused one.
        Assert.True(PortalRetirements.ValidId("-5:8") && PortalRetirements.ValidId("526006144510:4294967295") &&
            PortalRetirements.ValidId("1:" + new string('0', 61) + "1"));
        var retirements = new PortalRetirements();
        var portal = new MarkerRecord { id = "1:8", type = "prefab:portal_wood", portalTag = "Home" };
        // Add keeps nothing and returns null both for an invalid id with a portal type and for a
        // valid id with no type.
        Assert.Null(retirements.Add(new MarkerRecord { id = "x", type = "prefab:portal_wood" }));
        Assert.Null(retirements.Add(new MarkerRecord { id = "1:9" }));
        var retired = retirements.Add(portal);
        // Add stores a copy, not the given record: collected is set, portalTag is dropped and the
        // id is kept.
        Assert.True(retired != portal && retired.collected && retired.id == "1:8" && retired.portalTag == null);
        // A second Add with the same id returns the stored copy, even with another portal type, so
        // one copy per id remains.
        Assert.Same(retired, retirements.Add(new MarkerRecord { id = "1:8", type = "prefab:portal_stone" }));
        // Current compares instances, so only the stored copy counts, not the original record with
        // the same id. Contains(null) is false.
        Assert.True(retirements.Current(retired) && !retirements.Current(portal) && retirements.Contains("1:8") && !retirements.Contains(null));
        retirements.Remove("1:8");
        Assert.False(retirements.Current(retired) || retirements.Contains("1:8"));
    }

    [Fact]
    public void DiscoveriesShowWhenKeptOrLoadedWithinTheRadius()
    {
        // Dungeons are kept by default when the first flag is set and portals even without it. Ore
        // is not kept.
        Assert.True(DiscoveryVisibility.KeepByDefault(true, "Dungeons") && DiscoveryVisibility.KeepByDefault(false, "Portals"));
        Assert.False(DiscoveryVisibility.KeepByDefault(false, "Ore"));
        Assert.True(DiscoveryVisibility.Show(true, false, true, 10f, 500f));
        Assert.True(DiscoveryVisibility.Show(false, false, true, 10f, 500f, true));
        // A radius of 10 includes a distance of exactly 10. A radius of 0 sets no limit, so a
        // discovery at 1e6 still shows.
        Assert.True(DiscoveryVisibility.Show(false, true, false, 10f, 10f) && DiscoveryVisibility.Show(false, true, false, 0f, 1e6f));
        // Just past the radius, at 10.5, the discovery is hidden.
        Assert.False(DiscoveryVisibility.Show(false, true, false, 10f, 10.5f));
        // Setting the third flag together with the second hides the discovery even at distance 1
        // with an unlimited radius.
        Assert.False(DiscoveryVisibility.Show(false, false, false, 0f, 1f) || DiscoveryVisibility.Show(false, true, true, 0f, 1f));
        Assert.True(DiscoveryVisibility.ShowSight(false, true, false) && DiscoveryVisibility.ShowSight(false, false, true, true));
        Assert.False(DiscoveryVisibility.ShowSight(false, true, true) || DiscoveryVisibility.ShowSight(false, false, false));
    }
}
