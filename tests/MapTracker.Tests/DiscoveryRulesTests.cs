/*
 * Tests three discovery rules: which records DiscoveryRoster keeps and in what order, how
 * DiscoveryNotificationFeed shows one card at a time and times it, and when
 * DiscoveryNotification.Allowed lets a record raise a card. Record builds each record so that its
 * type and its CatalogEntry key both equal its id. The roster and the feed receive these same
 * objects, which is why the assertions can compare by reference with Same.
 */
using System.Linq;
using MapTracker;
using Xunit;

public class DiscoveryRulesTests
{
    static MarkerRecord Record(string id, string category = "Ore", bool dungeon = false, bool creature = false) =>
        new MarkerRecord { id = id, type = id, entry = new CatalogEntry { key = id, category = category, dungeon = dungeon, creature = creature } };

    [Fact]
    public void RosterHoldsOnlyOwnTrackableStaticRecords()
    {
        var roster = new DiscoveryRoster();
        MarkerRecord ore = Record("ore"), dynamic = Record("wolf", "Creatures", creature: true), shared = Record("shared"),
            technical = Record("tech"), unknown = new MarkerRecord { id = "none" };
        dynamic.dynamic = true; shared.shared = true; technical.entry.technical = true;
        // ore is passed twice and kept once. The dynamic, shared and technical records are
        // refused, and so is the record with no entry.
        foreach (var record in new[] { ore, ore, dynamic, shared, technical, unknown }) roster.Update(record);
        Assert.Equal(new[] { ore }, roster.ToArray());
        // A record that stops qualifying leaves on its next update; Remove and Clear drop the rest.
        ore.shared = true;
        roster.Update(ore);
        Assert.Empty(roster);
        shared.shared = false;
        roster.Update(shared); roster.Update(technical);
        roster.Remove(shared);
        Assert.Empty(roster);
        roster.Update(shared);
        roster.Clear();
        Assert.Empty(roster);
    }

    [Fact]
    public void RosterListsDungeonsAndPortalsFirst()
    {
        var roster = new DiscoveryRoster();
        MarkerRecord ore = Record("ore"), crypt = Record("crypt", "Dungeons", dungeon: true), tree = Record("tree", "Trees"),
            portal = Record("portal", "Portals"), cave = Record("cave", "Dungeons", dungeon: true);
        foreach (var record in new[] { ore, crypt, tree, portal, cave }) roster.Update(record);
        Assert.Equal(5, roster.Count);
        // SetEquals checks only which records make up the first three, not their order among
        // themselves.
        Assert.True(roster.Take(3).ToHashSet().SetEquals(new[] { crypt, portal, cave }));
        // Removing from either part keeps the order rule and every other member.
        roster.Remove(crypt); roster.Remove(ore);
        Assert.True(roster.Take(2).ToHashSet().SetEquals(new[] { cave, portal }));
        // After the removals, tree sits right behind the two front members that remain.
        Assert.Same(tree, roster[2]);
        // An entry that becomes a portal moves ahead.
        tree.entry.category = "Portals";
        roster.Update(tree);
        Assert.True(roster.ToHashSet().SetEquals(new[] { cave, portal, tree }));
    }

    [Fact]
    public void FeedShowsCardsInOrderOncePerIdentity()
    {
        var feed = new DiscoveryNotificationFeed();
        MarkerRecord a = Record("a"), b = Record("b"), c = Record("c");
        // a is queued twice but is shown only once.
        feed.Enqueue(a); feed.Enqueue(b); feed.Enqueue(a); feed.Enqueue(c);
        feed.Tick(0f, true);
        Assert.Same(a, feed.Current);
        feed.Enqueue(a);
        // Removing null is ignored. Removing the queued b and the current a, which was queued
        // again just before, leaves c as the card shown at 0.1 s.
        feed.Remove(null);
        feed.Remove(b);
        feed.Remove(a);
        feed.Tick(0.1f, true);
        Assert.Same(c, feed.Current);
        // c started at 0.1 s; by 10 s its showing time has run out and nothing else is waiting.
        feed.Tick(10f, true);
        Assert.Null(feed.Current);
        feed.Enqueue(b);
        feed.Clear();
        // Clear drops the waiting b, so no card appears.
        feed.Tick(11f, true);
        Assert.Null(feed.Current);
    }

    [Fact]
    public void FeedCountsOnlyVisibleTime()
    {
        var feed = new DiscoveryNotificationFeed();
        MarkerRecord a = Record("a"), b = Record("b");
        feed.Enqueue(a); feed.Enqueue(b);
        feed.Tick(0f, true);
        feed.Tick(DiscoveryNotificationFeed.Seconds - 1f, true);
        // Hidden time doesn't count, however long.
        feed.Tick(100f, false);
        feed.Tick(200f, false);
        // Visible time reached Seconds - 1 at the second tick, and the two ticks that end hidden
        // added nothing.
        Assert.Same(a, feed.Current);
        feed.Tick(200.5f, true);
        Assert.Same(a, feed.Current);
        feed.Tick(201f, true);
        // For b to take over here, the steps ending at 200.5 and 201 must each add their half
        // second, bringing a's visible time to Seconds. So a step counts when the tick that ends
        // it is visible.
        Assert.Same(b, feed.Current);
    }

    [Fact]
    public void NotificationAllowedForNewDungeonsAndNotifyTypesOnly()
    {
        MarkerRecord dungeon = Record("crypt", "Dungeons", dungeon: true), ore = Record("ore"),
            creature = Record("wolf", "Creatures", creature: true), drop = Record("coins", "Dropped items"), shared = Record("shared", "Dungeons", dungeon: true);
        shared.shared = true;
        // A dungeon is allowed by the second flag alone, any other type by the third. Creatures,
        // dropped items and shared records are refused even with both flags set.
        Assert.True(DiscoveryNotification.Allowed(dungeon, true, false));
        Assert.False(DiscoveryNotification.Allowed(dungeon, false, false));
        Assert.True(DiscoveryNotification.Allowed(ore, false, true));
        Assert.False(DiscoveryNotification.Allowed(ore, true, false));
        Assert.False(DiscoveryNotification.Allowed(creature, true, true));
        Assert.False(DiscoveryNotification.Allowed(drop, true, true));
        Assert.False(DiscoveryNotification.Allowed(shared, true, true));
    }
}
