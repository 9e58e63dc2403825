using System;
using System.Collections.Generic;
using System.IO;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Resources
{
    public static class ResourceHelper
    {
        private static ResourceText _text;

        /// <summary>The local work folder that the settings name, made if missing.</summary>
        public static string GetTempDirectory(Config cfg)
        {
            string dir = cfg.GetValue(ConfigCST.CST_TEMP_DIRECTORY_KEY);
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "console");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The message texts (Resources/Texts.txt, English).</summary>
        public static ResourceText GetText(Config cfg)
        {
            return _text ?? (_text = new ResourceText(ParseHelper.ReadResource(typeof(ResourceHelper), "BeldeLix.Console.Resources.Texts.txt")));
        }
    }

    public class ResourceText
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public ResourceText(string content)
        {
            foreach (string line in content.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    _texts[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        /// <summary>An unknown key gives the key itself.</summary>
        public string GetText(string key)
        {
            return _texts.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>The text with {0} replaced by the argument.</summary>
        public string GetText(string key, string arg)
        {
            return string.Format(GetText(key), arg);
        }
    }
}
