// A small working replacement for Keystone, the settings kit that the mod registers its page with, written from
// the mod's calls: it holds each mod's page and its settings, and keeps the values chosen in one plain file in the
// game folder, read back when a setting is made, so that a choice holds at the next start of the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        private static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();

        private static string Kept { get { return KSPUtil.ApplicationRootPath + "GameData/Keystone/settings.txt"; } }

        /// <summary>Registers a mod's page; a later one of the same name replaces it.</summary>
        public static Mod Register(string name, string version, string description) { return mods[name] = new Mod(name, version, description); }

        public static Mod Find(string name) { return mods.TryGetValue(name, out Mod m) ? m : null; }

        /// <summary>The values kept, one "mod/key = value" line each.</summary>
        internal static Dictionary<string, string> Values()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(Kept))
                foreach (var line in File.ReadAllLines(Kept))
                {
                    int i = line.IndexOf(" = ", StringComparison.Ordinal);
                    if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 3);
                }
            return values;
        }

        internal static void Keep(string key, string value)
        {
            var values = Values();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Kept));
            File.WriteAllLines(Kept, values.Select(v => v.Key + " = " + v.Value));
        }
    }

    public class Mod
    {
        public readonly string Name, Version, Description;
        public readonly List<Setting> Settings = new List<Setting>();
        /// <summary>What the page draws under the mod's settings.</summary>
        public Action Panel;

        internal Mod(string name, string version, string description) { Name = name; Version = version; Description = description; }

        public Toggle Toggle(string key, string label, bool value, string description)
        {
            var t = new Toggle(this, key, label, value, description);
            Settings.Add(t);
            return t;
        }

        public Choice Choice(string key, string label, int value, string[] names, string description)
        {
            var c = new Choice(this, key, label, value, names, description);
            Settings.Add(c);
            return c;
        }

        /// <summary>The mod's page: its name, each setting with its value, then its panel.</summary>
        public void Draw()
        {
            GUILayout.Label(Name + " " + Version + ": " + Description);
            foreach (var s in Settings) GUILayout.Label(s.Label + ": " + s.Shown);
            Panel?.Invoke();
        }
    }

    public abstract class Setting
    {
        public readonly string Key, Label, Description;
        private readonly string kept;
        public event Action Changed;

        protected Setting(Mod mod, string key, string label, string description)
        {
            Key = key; Label = label; Description = description;
            kept = mod.Name + "/" + key;
        }

        /// <summary>The value kept from an earlier start, if any.</summary>
        protected string Kept { get { return Kit.Values().TryGetValue(kept, out string v) ? v : null; } }

        public abstract string Shown { get; }

        /// <summary>Sets the value as the player does on the page: "true" or "false", or a choice's number.</summary>
        public abstract void Set(string text);

        protected void Chosen(string text)
        {
            Kit.Keep(kept, text);
            Changed?.Invoke();
        }
    }

    public class Toggle : Setting
    {
        private bool value;

        internal Toggle(Mod mod, string key, string label, bool value, string description) : base(mod, key, label, description)
        {
            string kept = Kept;
            this.value = kept != null ? bool.Parse(kept) : value;
        }

        public bool Value
        {
            get { return value; }
            set { if (this.value == value) return; this.value = value; Chosen(value.ToString()); }
        }

        public override string Shown { get { return value ? "on" : "off"; } }
        public override void Set(string text) { Value = bool.Parse(text); }
        public static implicit operator bool(Toggle t) { return t != null && t.value; }
    }

    public class Choice : Setting
    {
        private int value;
        public readonly string[] Names;

        internal Choice(Mod mod, string key, string label, int value, string[] names, string description) : base(mod, key, label, description)
        {
            Names = names;
            string kept = Kept;
            this.value = kept != null ? int.Parse(kept) : value;
        }

        public int Value
        {
            get { return value; }
            set { if (this.value == value) return; this.value = value; Chosen(value.ToString()); }
        }

        public override string Shown { get { return value >= 0 && value < Names.Length ? value + " (" + Names[value] + ")" : value.ToString(); } }
        public override void Set(string text) { Value = int.Parse(text); }
    }
}
