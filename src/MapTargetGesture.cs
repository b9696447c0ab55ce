/*
 * Turns raw input into navigation actions using only its arguments. BindingAction decides whether
 * a pressed button is a share or a select. Matches checks a shortcut's main key and modifiers
 * through the pressed callback, which lets tests supply key states. Resolve maps the click context
 * to one action.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MapTracker;

// Resolves target requests without touching Minimap or Unity state, so behavior is testable without the game.
internal static class MapTargetGesture
{
    internal static NavigationBindingAction BindingAction(KeyboardShortcut select,
        KeyboardShortcut share, KeyCode button, Func<KeyCode, bool> pressed, bool sharing)
    {
        // Share is checked first, so it wins over select on the same key, but only while sharing.
        if (sharing && Matches(share, button, pressed)) return NavigationBindingAction.Share;
        return Matches(select, button, pressed) ? NavigationBindingAction.Select : NavigationBindingAction.None;
    }

    // Either Alt key satisfies an Alt modifier.
    internal static bool Matches(KeyboardShortcut shortcut, KeyCode button, Func<KeyCode, bool> pressed)
    {
        if (shortcut.MainKey == KeyCode.None || shortcut.MainKey != button) return false;
        foreach (var key in shortcut.Modifiers)
        {
            var matched = pressed(key);
            // An Alt modifier accepts either Alt key.
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
                matched |= pressed(KeyCode.LeftAlt) || pressed(KeyCode.RightAlt);
            if (!matched) return false;
        }
        return true;
    }

    /// <summary>
    /// Checks run in order: no navigation means nothing happens, a non-select click is consumed,
    /// clicking the current target clears it, empty space places a target, and a hit expands a
    /// collapsed group or selects the marker.
    /// </summary>
    internal static MapTargetAction Resolve(bool navigation, bool selectClick, bool hit, bool sameTarget, bool collapsedGroup)
    {
        if (!navigation) return MapTargetAction.None;
        if (!selectClick) return MapTargetAction.Consume;
        if (sameTarget) return MapTargetAction.Clear;
        if (!hit) return MapTargetAction.Place;
        return collapsedGroup ? MapTargetAction.Expand : MapTargetAction.Select;
    }
}
