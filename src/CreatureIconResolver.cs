/*
 * Picks the map icon sprite for a creature prefab. It tries the trophy items in the creature's
 * drop table, item prefabs looked up by name, and custom icons, in an order that depends on the
 * prefab name. The training dummy uses its build-piece icon instead. Each step returns null when
 * it finds nothing, so the `??` chains fall through to the next source, and the result is null
 * only when every source fails.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MapTracker;

internal static class CreatureIconResolver {
	internal static Sprite Resolve(GameObject creature, string prefab) {
		// The creature object may be null, for example when only the prefab name is known. In that
		// case the prefab is fetched from ZNetScene, and its Piece icon is used because a dummy
		// has no trophy.
		if (prefab == "piece_TrainingDummy") {
			GameObject dummy = creature ?? ZNetScene.instance?.GetPrefab(prefab);
			return dummy ? dummy.GetComponent<Piece>()?.m_icon : null;
		}
		// An explicit item mapping wins over everything, including the creature's own drops.
		string item = ExplicitItemPrefab(prefab);
		if (item != null) return TrophyItem(item);
		switch (prefab) {
			// A Greyling's own trophy comes first. If it has none, the Greydwarf trophy item and
			// then the Greydwarf prefab's drops are used.
			case "Greyling":
				return TrophyItem("TrophyGreyling") ?? Trophy(creature) ?? TrophyItem("TrophyGreydwarf")
					?? Trophy(ZNetScene.instance?.GetPrefab("Greydwarf"));
			case "Boar_piggy": return child("Boar");
			case "Wolf_cub": return child("Wolf");
			case "Asksvin_hatchling": return child("Asksvin");
			case "Lox_Calf": return child("Lox");
			// Example for "Troll": the creature's trophy drop, then an item named "TrophyTroll",
			// then a custom icon, then the RelatedItemPrefab mapping, which is null for unmapped
			// names and so yields null.
			default: return Trophy(creature) ?? TrophyItem("Trophy" + prefab) ?? CustomCreatureIcons.For(prefab)
					?? TrophyItem(RelatedItemPrefab(prefab));
		}
		// Young variants prefer a custom icon, then the parent prefab's trophy drop, then a
		// "Trophy"+parent item. The young creature's own drops come last.
		Sprite child(string parent) {
			return CustomCreatureIcons.For(prefab) ?? Trophy(ZNetScene.instance?.GetPrefab(parent))
				?? TrophyItem("Trophy" + parent) ?? Trophy(creature);
		}
	}

	internal static string ExplicitItemPrefab(string prefab) {
		return prefab is "Charred_Twitcher" or "Charred_Twitcher_Summoned" ? "Charredskull" : null;
	}

	/// <summary>
	/// Maps variant or related prefabs to the trophy item of a base creature. Unlisted names return
	/// null, which TrophyItem turns into no icon.
	/// </summary>
	internal static string RelatedItemPrefab(string prefab) {
		return prefab switch {
			"Aspect_Bonemass" => "TrophyBonemass", "Aspect_Eikthyr" => "TrophyEikthyr", "Aspect_Elder" => "TrophyTheElder",
			"Aspect_Fader" => "TrophyFader", "Aspect_Moder" => "TrophyDragonQueen", "Aspect_SeekerQueen" => "TrophySeekerQueen",
			"Aspect_Yagluth" => "TrophyGoblinKing", "Bjorn_spiritcaller" => "TrophyBjorn", "Boar_spiritcaller" => "TrophyBoar",
			"Moose_spiritcaller" or "Moose_calf" => "TrophyMoose", "Wolf_spiritcaller" => "TrophyWolf",
			"BlobMorkMini" => "TrophyBlob_Morkhalla", "Charred_Archer_Fader" => "TrophyCharredArcher",
			"Charred_Melee_Dyrnwyn" or "Charred_Melee_Fader" => "TrophyCharredMelee", "Ghost_Void" or "Ghost_old" => "TrophyGhost",
			"GoblinDeepNorth" or "Goblin_Gem" => "TrophyGoblin", "GoblinBrute_Hildir" => "TrophyGoblinBruteBrosBrute",
			"Seal_Pup" => "TrophySeal", "SeekerBrood" => "TrophySeeker", "Skeleton_Friendly" => "TrophySkeleton",
			"Troll_Summoned" or "TrollFrost" => "TrophyFrostTroll", _ => null,
		};
	}

	private static Sprite TrophyItem(string prefab) {
		// A null or empty name returns null before any lookup.
		if (string.IsNullOrEmpty(prefab)) return null;
		// ObjectDB is checked first, and ZNetScene is used only when ObjectDB has no item of that
		// name.
		GameObject item = ObjectDB.instance?.GetItemPrefab(prefab) ?? ZNetScene.instance?.GetPrefab(prefab);
		return item ? item.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
	}

	private static Sprite Trophy(GameObject creature) {
		CharacterDrop drops = creature ? creature.GetComponent<CharacterDrop>() : null;
		if (!drops) return null;
		// Drops with no prefab are skipped. The first drop in table order whose name starts with
		// "Trophy" in any case and has an icon is returned.
		foreach (CharacterDrop.Drop drop in drops.m_drops.Where(d => d.m_prefab
			&& d.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))) {
			Sprite icon = drop.m_prefab.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
			if (icon) return icon;
		}
		return null;
	}
}
