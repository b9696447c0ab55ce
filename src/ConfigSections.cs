/*
 * Moves BepInEx config entries to new sections while keeping values users already saved, and maps
 * keys between their earlier and current sections. CopyIfMissing and Bind return an entry that is
 * already bound. Otherwise they read any stored text for the key, remove those placeholder
 * bindings and bind again with the real type. SaveOnConfigSet stays off while they do this and is
 * restored in finally. PreviousSection and CurrentSection give the section a key used before and
 * the one it uses now.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MapTracker
{
    public static class ConfigSections
    {
        public static ConfigEntry<T> CopyIfMissing<T>(ConfigFile config, ConfigEntry<T> source, string key, T defaultValue, ConfigDescription description, bool copySourceIfMissing = true)
        {
            var section=source.Definition.Section;
            ConfigEntry<T> existing;
            if(config.TryGetEntry(section,key,out existing)) return existing;
            bool save=config.SaveOnConfigSet;
            config.SaveOnConfigSet=false;
            try
            {
                // Binding as text with an empty default reads whatever value is stored for this
                // key without knowing its type; it is then removed so the typed bind can take the
                // key.
                var stored=config.Bind<string>(section,key,"");
                string migratedValue=stored.Value;
                config.Remove(stored.Definition);
                var entry=config.Bind(section,key,defaultValue,description);
                // A stored value wins; otherwise the source entry's current value is copied,
                // unless copySourceIfMissing is false, which leaves the default.
                if(!string.IsNullOrEmpty(migratedValue))entry.SetSerializedValue(migratedValue);
                else if(copySourceIfMissing)entry.SetSerializedValue(source.GetSerializedValue());
                return entry;
            }
            finally{config.SaveOnConfigSet=save;}
        }
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string oldSection, string section, string key, T defaultValue, ConfigDescription description)
        {
            if(oldSection==section)return config.Bind(section,key,defaultValue,description);
            ConfigEntry<T> existing;
            if(config.TryGetEntry(section,key,out existing))return existing;
            bool save=config.SaveOnConfigSet;
            config.SaveOnConfigSet=false;
            try
            {
                var oldDefinition=new ConfigDefinition(oldSection,key);
                ConfigEntry<T> oldTyped;
                // Uses the old entry if it is already bound with type T; otherwise binds it as
                // text to read its stored value.
                ConfigEntryBase old=config.TryGetEntry(oldDefinition,out oldTyped)?oldTyped:config.Bind<string>(oldSection,key,"");
                var stored=config.Bind<string>(section,key,"");
                // Text already stored at the new location takes precedence over the old location's
                // value.
                string serialized=string.IsNullOrEmpty(stored.Value)?old.GetSerializedValue():stored.Value;
                config.Remove(old.Definition); config.Remove(stored.Definition);
                var entry=config.Bind(section,key,defaultValue,description);
                // An empty result leaves the entry at defaultValue.
                if(!string.IsNullOrEmpty(serialized))entry.SetSerializedValue(serialized);
                return entry;
            }
            finally{config.SaveOnConfigSet=save;}
        }
        internal static string PreviousSection(string section,string key)
        {
            switch(section)
            {
                // For example, ("Minimap","Minimap creature icons") gives "Icons",
                // ("Minimap","Minimap") gives "Maps", and any other Minimap key gives "Names".
                case "Minimap": return key=="Minimap"?"Maps":(key=="Minimap creature icons"||key=="Minimap creature icon size"?"Icons":"Names");
                case "Large map": return key=="Large map"?"Maps":(key=="Creature icons"||key=="Large map creature icon size"?"Icons":"Names");
                case "Sharing":
                case "Maps":
                case "Tools": return "General";
                case "Names":
                case "Icons": return "Display";
                case "Grouping": return key=="Group creatures"?"Creatures":"General";
                default: return section;
            }
        }
        internal static string CurrentSection(string section,string key)
        {
            // Goes the other way for keys that moved out of Maps, Icons and Names, e.g.
            // ("Names","Minimap name distance") gives "Minimap"; all other pairs keep their
            // section.
            if(section=="Maps")return key=="Minimap"?"Minimap":(key=="Large map"?"Large map":section);
            if(section=="Icons"){if(key=="Minimap creature icons"||key=="Minimap creature icon size")return "Minimap";if(key=="Creature icons"||key=="Large map creature icon size")return "Large map";}
            if(section=="Names"){if(key=="Hide minimap names"||key=="Minimap name distance")return "Minimap";if(key=="Hide large map names")return "Large map";}
            return section;
        }
    }
}
