// Stand-in for BepInEx's KeyboardShortcut (BepInEx not available here); reads keys through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        // Any held keyboard key that is not part of the shortcut blocks it (mouse buttons don't), as in BepInEx.
        private static KeyCode[] blockKeys;
        private static KeyCode[] BlockKeys => blockKeys ??= Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>()
            .Where(k => k != KeyCode.None && !k.ToString().StartsWith("Mouse")).Distinct().ToArray();

        private readonly KeyCode[] allKeys; // main key first, then modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
        }
        private KeyboardShortcut(KeyCode[] keys) { allKeys = Sanitize(keys); }

        private static KeyCode[] Sanitize(KeyCode[] keys) =>
            keys.Length == 0 || keys[0] == KeyCode.None ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(k => k != keys[0]).OrderBy(k => (int)k)).ToArray();

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return new KeyboardShortcut(parts);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        // "F10", "Mouse0 + LeftAlt"; empty for no key.
        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            var keys = allKeys;
            return keys.Skip(1).All(Input.GetKey) && BlockKeys.Except(keys).All(k => !Input.GetKey(k));
        }

        public override string ToString() => Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(allKeys.Length, (h, k) => unchecked(h * 31 + (int)k));
    }
}
