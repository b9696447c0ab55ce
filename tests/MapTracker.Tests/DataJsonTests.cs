/*
 * Round-trips DataJson's two formats. A saved marker file is written through
 * SavedMarkerFile.WriteTo, read back as a MarkerFile, then rewritten with DataJson.WriteTo, and
 * the second text must match the first. A SharingPacket goes through WriteNetwork and Read; its
 * text must be a single line, with vectors as x/y/z objects and the absent dungeonOrigin left out.
 * Malformed or incomplete JSON must throw a JsonException or a subclass of it.
 */
using System.Collections.Generic;
using System.IO;
using MapTracker;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class DataJsonTests
{
    [Fact]
    public void SavedWorldFileReadsBackAndWritesTheSameShape()
    {
        var saved = new SavedMarkerFile
        {
            world = "w", character = "c",
            markers = new[]
            {
                new SavedMarkerSnapshot { id = "a", type = "location:Crypt2", position = new Vector3(1.5f, -2f, 3.25f), completed = true,
                    completionRevision = 7, sourcePeer = 42, dungeonOrigin = new Vector3(4f, 5f, 6f), dungeonAliases = new[] { "b" } },
                new SavedMarkerSnapshot { id = "p", type = "portal_wood", position = new Vector3(10f, 0f, -10f), portalTag = "home", favorite = true }
            },
            removedPortals = new List<PortalDeletion> { new PortalDeletion { id = "old", type = "portal_wood", position = new Vector3(7f, 8f, 9f) } },
            locallyHiddenPortals = new List<string> { "hidden" }
        };
        var text = new StringWriter();
        saved.WriteTo(text);

        // The file is written from snapshot types and read as MarkerFile and MarkerRecord, so the
        // test also checks that both sides agree on field names and layout.
        MarkerFile file = DataJson.ReadFrom<MarkerFile>(new StringReader(text.ToString()));
        Assert.Equal(("w", "c", 2), (file.world, file.character, file.markers.Count));
        MarkerRecord dungeon = file.markers[0], portal = file.markers[1];
        Assert.Equal((1.5f, -2f, 3.25f), (dungeon.position.x, dungeon.position.y, dungeon.position.z));
        Assert.Equal((true, 7L, 42L, "b"), (dungeon.completed, dungeon.completionRevision, dungeon.sourcePeer, dungeon.dungeonAliases[0]));
        Assert.Equal(6f, dungeon.dungeonOrigin.Value.z);
        // The portal snapshot set no dungeonOrigin, and it reads back as null rather than as a
        // zero vector.
        Assert.Null(portal.dungeonOrigin);
        Assert.Equal(("home", true), (portal.portalTag, portal.favorite));
        Assert.Equal(9f, file.removedPortals[0].position.z);
        Assert.Equal("hidden", file.locallyHiddenPortals[0]);

        // DataJson's own writer gives the hand-written text back, byte for byte.
        var again = new StringWriter();
        DataJson.WriteTo(again, file);
        Assert.Equal(text.ToString(), again.ToString());
    }

    [Fact]
    public void PacketTravelsCompactAndReadsBack()
    {
        var packet = new SharingPacket
        {
            sequence = 3, world = "w", kind = "discoveries", session = "s",
            markers = new List<MarkerRecord> { new MarkerRecord { id = "a", type = "t", position = new Vector3(1f, 2f, 3f) } },
            target = new NavigationShare { world = "w", name = "Camp", position = new Vector3(-1f, 0.5f, 2f) }
        };
        string json = DataJson.WriteNetwork(packet);
        Assert.DoesNotContain("\n", json);
        // Whole-number coordinates are written with a decimal point, so 1f becomes 1.0, not 1.
        Assert.Contains("\"position\":{\"x\":1.0,\"y\":2.0,\"z\":3.0}", json);
        Assert.DoesNotContain("dungeonOrigin", json);

        SharingPacket read = DataJson.Read<SharingPacket>(json);
        // The packet never sets schema, yet it reads back as 2.
        Assert.Equal((2, 3, "w", "s"), (read.schema, read.sequence, read.world, read.session));
        Assert.Equal(3f, read.markers[0].position.z);
        Assert.Equal(("Camp", 0.5f), (read.target.name, read.target.position.y));
    }

    [Fact]
    public void MalformedInputThrowsJsonException()
    {
        Assert.ThrowsAny<JsonException>(() => DataJson.Read<SharingPacket>("{\"schema\":2,"));
        // A position given as an array instead of an x/y/z object is refused, and so is a
        // coordinate given as a string on the next line.
        Assert.ThrowsAny<JsonException>(() => DataJson.Read<SharingPacket>("{\"markers\":[{\"position\":[1,2,3]}]}"));
        Assert.ThrowsAny<JsonException>(() => DataJson.ReadFrom<MarkerFile>(new StringReader("{\"markers\":[{\"position\":{\"x\":\"far\"}}]}")));
        // NavigationShare requires its name.
        Assert.ThrowsAny<JsonException>(() => DataJson.Read<SharingPacket>(
            "{\"target\":{\"schema\":1,\"world\":\"w\",\"position\":{\"x\":0,\"y\":0,\"z\":0}}}"));
    }
}
