// Stand-in for BeatSaberMarkupLanguage (BSML): [UIValue] and the Mod Settings menu list, binding
// each "~id" of a view to the host's [UIValue(id)] property. Nothing is drawn: the texts are kept.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BeatSaberMarkupLanguage.Attributes;

namespace BeatSaberMarkupLanguage.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UIValueAttribute : Attribute
    {
        public string id;
        public UIValueAttribute(string id) { this.id = id; }
    }
}

namespace BeatSaberMarkupLanguage.Settings
{
    public class BSMLSettings
    {
        public static BSMLSettings Instance { get; } = new BSMLSettings();

        // Registered menus, in order, for the game's Mod Settings screen.
        public readonly List<SettingsMenu> Menus = new List<SettingsMenu>();

        public void AddSettingsMenu(string name, string resource, object host)
        {
            string view;
            using (var s = host.GetType().Assembly.GetManifestResourceStream(resource))
            {
                if (s == null) throw new FileNotFoundException("BSML view resource not found: " + resource);
                view = new StreamReader(s).ReadToEnd();
            }
            Menus.Add(new SettingsMenu(name, view, host));
        }
    }

    public class SettingsMenu
    {
        public readonly string Name;
        // UIValue id -> bound text, in the view's order
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        private readonly Dictionary<string, PropertyInfo> _values = new Dictionary<string, PropertyInfo>();

        public SettingsMenu(string name, string view, object host)
        {
            Name = name;
            // Only properties are searched, so a [UIValue] on a field, which BSML binds, makes
            // this stub throw below.
            var props = host.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (Match m in Regex.Matches(view, "~([\\w-]+)"))
            {
                string id = m.Groups[1].Value;
                var p = props.FirstOrDefault(x => x.GetCustomAttribute<UIValueAttribute>()?.id == id)
                    ?? throw new InvalidOperationException("No [UIValue(\"" + id + "\")] on " + host.GetType().Name);
                _values[id] = p;
                Texts[id] = Convert.ToString(p.GetValue(host));
            }
            if (host is INotifyPropertyChanged n)
                n.PropertyChanged += (_, e) =>
                {
                    foreach (var kv in _values)
                        if (kv.Key == e.PropertyName || kv.Value.Name == e.PropertyName)
                            Texts[kv.Key] = Convert.ToString(kv.Value.GetValue(host));
                };
        }
    }
}
