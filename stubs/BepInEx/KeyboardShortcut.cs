// Stand-in for BepInEx's KeyboardShortcut (BepInEx not available here); reads keys through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] allKeys; // main key first, then the modifiers in key order

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) =>
            allKeys = mainKey == KeyCode.None ? new KeyCode[0]
                : new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return default;
            }
        }

        // "F10", "Mouse0 + LeftAlt"; empty for no key.
        public string Serialize() => string.Join(" + ", allKeys ?? new KeyCode[0]);

        /// <summary>
        /// Extra keys held at the same time do not block this stub, while BepInEx's IsDown returns
        /// false when a modifier outside the shortcut is also held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Serialize() == k.Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
