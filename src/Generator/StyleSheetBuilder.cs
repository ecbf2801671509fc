/*
 * Collects generated CSS text for one theme and writes it, together with the theme's images, into
 * a folder named after the theme. The constructor derives Theme and ThemeImagePrefix from the file
 * name, and Append adds normalized lines to the buffer. SaveTheme compares the buffer with any
 * existing stylesheet by hash, and it rewrites the file and copies the images only when the two
 * differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using VelsaLia.UI;
using VelsaLia.Utility;

namespace VelsaLia.Generator
{
    public class StyleSheetBuilder
    {
        private StringBuilder _builder;
        /// <summary>
        /// Each key is a source image path, and its value is the file name that image gets inside
        /// the theme folder. SaveTheme copies the images in sorted key order and overwrites
        /// existing targets.
        /// </summary>
        public SortedDictionary<string, string> ImageFiles { get; set; }
        public string FileName { get; set; }
        
        public string CurrentPath {
            get;
            set;
        }

        public string Theme { get; set; }
        public string ThemeImagePrefix { get; set; }

        public StyleSheetBuilder(string fileName)
        {
            _builder = new StringBuilder();
            ImageFiles = new SortedDictionary<string, string>();
            Theme = Path.GetFileNameWithoutExtension(fileName);
            // Underscores are dropped first, and then a result longer than five characters is cut
            // to four. For example, "dark_blue" becomes "darkblue" and then "dark-", while "ocean"
            // keeps all five characters and becomes "ocean-".
            ThemeImagePrefix = Theme.Replace("_", string.Empty);
            if (ThemeImagePrefix.Length > 5)
            {
                ThemeImagePrefix = ThemeImagePrefix.Substring(0, 4);
            }
            ThemeImagePrefix = ThemeImagePrefix.ToLower() + "-";
        }

        public static StyleSheetBuilder Current { get; set; }

        internal void SaveTheme(string clientStyleSheetPath)
        {
            var generatedCode = _builder.ToString();
            var isExistCodeTheSame = false;
            var themePath = Path.Combine(clientStyleSheetPath, Theme);
            if (!Directory.Exists(themePath))
            {
                Directory.CreateDirectory(themePath);
            }
            var targetFileName = Path.Combine(themePath, Theme + ".css");
            if (File.Exists(targetFileName))
            {
                var newHash = ProjectBuilder.ComputeHash(generatedCode);
                var existing = File.ReadAllText(targetFileName);
                var existingHash = ProjectBuilder.ComputeHash(existing);
                // Equal hashes mean the file already holds this text, so both the rewrite and the
                // image copies are skipped.
                if (newHash == existingHash)
                {
                    isExistCodeTheSame = true;
                }
            }
            if (!isExistCodeTheSame)
            {
                if (File.Exists(targetFileName))
                {
                    File.Delete(targetFileName);
                }
                File.WriteAllText(targetFileName, generatedCode, Encoding.UTF8);
                foreach (var sourceName in ImageFiles.Keys)
                {
                    var targetFile = Path.Combine(themePath, ImageFiles[sourceName]);
                    File.Copy(sourceName, targetFile, true);
                }
            }
        }

        public void Append(string s)
        {
            // Each call adds a line break, so the saved stylesheet has one line per Append call
            // plus whatever breaks the normalized text contains.
            _builder.AppendLine(ProjectBuilder.NormalizeCrLf(s));
        }

        public override string ToString()
        {
            return _builder.ToString();
        }
    }
}
