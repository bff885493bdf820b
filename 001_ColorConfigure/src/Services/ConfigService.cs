/*
 * Keeps color options in an XML settings file under the user's local application data folder and
 * mirrors them in the Colors dictionary. The constructor creates the folder and calls Load, which
 * reads the file or writes a fresh one, repairs the Parameters/Settings/General/ColorOptions
 * structure, saves, and fills the cache. GetColorOption reads the document rather than the cache.
 * Both setters repair the structure, write elements, save the whole document and update Colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ColorConfigure.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Keyed by ColorOptions child element names, compared ordinally so case matters, and
        /// holding their raw inner text, including empty strings.
        /// </summary>
        public Dictionary<string, string> Colors { get; } = new(StringComparer.Ordinal);
        public string ConfigFilePath { get; }
        public string ConfigFolder { get; }
        private readonly XmlDocument _doc = new();

        public ConfigService()
        {
            ConfigFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LogCastle",
                "Settings.config");

            ConfigFolder = Path.GetDirectoryName(ConfigFilePath)!;
            if (!Directory.Exists(ConfigFolder))
                Directory.CreateDirectory(ConfigFolder);

            Load();
        }

        private void Load()
        {
            if (File.Exists(ConfigFilePath))
            {
                // A malformed file makes Load throw an XmlException, which escapes the
                // constructor.
                _doc.Load(ConfigFilePath);
            }
            else
            {
                var root = _doc.CreateElement("Parameters");
                var settings = _doc.CreateElement("Settings");
                var general = _doc.CreateElement("General");
                var colorOptions = _doc.CreateElement("ColorOptions");

                settings.AppendChild(general);
                settings.AppendChild(colorOptions);
                root.AppendChild(settings);
                _doc.AppendChild(root);
                _doc.Save(ConfigFilePath);
            }

            // Runs on loaded files too, so a file lacking Settings, General or ColorOptions is
            // completed and written back before the cache is filled.
            EnsureSkeleton();
            _doc.Save(ConfigFilePath);

            RefreshCache();
        }

        private void EnsureSkeleton()
        {
            // A root element under another name is replaced, because XmlDocument rejects a second
            // root element.
            XmlElement root = _doc.DocumentElement is { Name: "Parameters" } de
                              ? de
                              : _doc.CreateElement("Parameters");

            // True when a new root was just created: it replaces a wrongly named root or becomes
            // the first one in an empty document.
            if (ReferenceEquals(root, _doc.DocumentElement) is false)
            {
                if (_doc.DocumentElement is { } other) _doc.ReplaceChild(root, other);
                else _doc.AppendChild(root);
            }

            // Ensure <Settings>
            XmlElement settings =
                root["Settings"] ?? (XmlElement)root.AppendChild(_doc.CreateElement("Settings"))!;

            // Ensure <General> and <ColorOptions> under Settings
            if (settings["General"] is null)
                settings.AppendChild(_doc.CreateElement("General"));
            if (settings["ColorOptions"] is null)
                settings.AppendChild(_doc.CreateElement("ColorOptions"));
        }

        public void RefreshCache()
        {
            Colors.Clear();
            var node = _doc.DocumentElement?["Settings"]?["ColorOptions"];
            if (node is null) return;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                // Comments and text nodes are skipped, and if two children share a name, the later
                // one's text wins.
                Colors[child.Name] = child.InnerText;
            }
        }
        public string? GetColorOption(string parameterName)
        {
            // Whitespace-only text counts as unset here, whereas Colors keeps it as stored, so the
            // two can disagree.
            var node = _doc.DocumentElement?["Settings"]?["ColorOptions"]?[parameterName];
            // null or empty => indicates "no saved override"
            return node is null || string.IsNullOrWhiteSpace(node.InnerText)
                ? null
                : node.InnerText;
        }

        public void SetColorOption(string parameterName, string color)
        {
            EnsureSkeleton();

            var node = _doc.DocumentElement!["Settings"]!["ColorOptions"]!;
            var child = node[parameterName];
            if (child is null) { child = _doc.CreateElement(parameterName); node.AppendChild(child); }

            // A null color is written as empty text, which GetColorOption then reports as null.
            child.InnerText = color ?? string.Empty;
            _doc.Save(ConfigFilePath);

            Colors[parameterName] = color ?? string.Empty;
        }

        public void SetColorOptionsBulk(IDictionary<string, string> options)
        {
            EnsureSkeleton();

            var node = _doc.DocumentElement!["Settings"]!["ColorOptions"]!;
            foreach (var kvp in options)
            {
                var child = node[kvp.Key];
                if (child is null) { child = _doc.CreateElement(kvp.Key); node.AppendChild(child); }
                child.InnerText = kvp.Value ?? string.Empty;
                Colors[kvp.Key] = kvp.Value ?? string.Empty;
            }
            // A single save covers the whole batch, and it runs even when options is empty.
            _doc.Save(ConfigFilePath);
        }
    }
}
