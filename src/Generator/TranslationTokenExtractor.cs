/*
 * Replaces localization tokens of the form ^key^text^key^ in a source file with per-culture text
 * and keeps one dictionary file per culture in step with the tokens found. Execute reads the
 * source, then for each culture resolves a dictionary file (a project-local file, a parent-folder
 * override or a library _Localization fallback) and loads its entries into _dictionary. It then
 * runs TokenRegex.Replace with DoExtractToken, which adds missing keys with their default text,
 * machine-translated for cultures not starting with "en" when an API key is set. The fields
 * _dictionary, _currentCulture, _replaced, _outputType and _htmlTags are reset inside Execute and
 * TranslateTextViaGoogle and read by the match callbacks, so those callbacks only give correct
 * results while Execute runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Net;
using VelsaLia.UI;

namespace VelsaLia.Generator {

    public class TranslationTokenExtractor {
        /// <summary>
        /// Groups 1 and 3 are the opening and closing keys, and group 2 is the shortest run of any
        /// characters, newlines included, between them; "^Save^Save file^Save^" gives key "Save"
        /// and text "Save file". A pair such as ^A^x^B^ still matches, but the callers skip it
        /// because the keys differ.
        /// </summary>
        public static Regex TokenRegex = new Regex(@"\^(\w+)\^([\s\S]+?)\^(\w+)\^");
        public static Regex JavaScriptBackSlashRegex = new Regex(@"<\\/");
        private string[] _cultures;
        private string _dictionaryFileNameBase;
        /// <summary>
        /// Sorted, so the rewritten dictionary file lists its keys alphabetically; it is cleared at
        /// the start of every culture.
        /// </summary>
        private SortedDictionary<string, string> _dictionary = new SortedDictionary<string, string>();
        private SortedDictionary<string, string> _exceptions;
        private string _outputPath;
        private bool _replaced;
        private string _sourceFileName;
        private string _outputType;
        private string _currentCulture;
        private List<string> _htmlTags;

        public TranslationTokenExtractor(string outputPath, string[] cultures, string dictionaryFileNameBase, SortedDictionary<string, string> exceptions) {
            _outputPath = outputPath;
            _cultures = cultures;
            _dictionaryFileNameBase = dictionaryFileNameBase;
            _htmlTags = new List<string>();
            _exceptions = exceptions;
        }

        /// <summary>
        /// Writes only when the name has a dotted segment with a hyphen or underscore before ".js",
        /// e.g. "Lib.fr-FR.js"; any other name is skipped without error. An existing file with
        /// identical content is left untouched.
        /// </summary>
        private void FileWriteAllText(string fileName, string contents) {
            if (Regex.IsMatch(fileName, @"\.\w+(\-|_)\w+\.js")) {
                bool write = true;
                if (File.Exists(fileName)) {
                    write = contents != File.ReadAllText(fileName);
                }
                if (write) {
                    File.WriteAllText(fileName, contents, Encoding.UTF8);
                }
            }
        }

        public void Execute(string sourceFileName) {
            _sourceFileName = sourceFileName;
            _outputType = Path.GetExtension(sourceFileName);
            string text = File.ReadAllText(_sourceFileName);
            // A source with no tokens produces no output at all, not even dictionary files.
            if (!TokenRegex.IsMatch(text)) {
                return;
            }
            // AJAX
            bool clientLibrary = Path.GetFileNameWithoutExtension(_dictionaryFileNameBase) == "ClientLibrary";
            // For the client library, a neutral script is written once with every token reduced to
            // its default text (group 2).
            if (clientLibrary && (Path.GetExtension(sourceFileName).Equals(".js", StringComparison.OrdinalIgnoreCase))) {
                FileWriteAllText(ProjectBuilder.ResourceFileName(sourceFileName), TokenRegex.Replace(text, "$2"));
            }

            bool resourceTextFile = Path.GetFileName(sourceFileName).Equals("Resources.txt", StringComparison.OrdinalIgnoreCase);

            foreach (string culture in _cultures) {
                // Entries are trimmed, and empty ones are skipped; with a comma only the part
                // after the first comma is kept, so "French,fr-FR" becomes "fr-FR".
                _currentCulture = culture.Trim();
                if (string.IsNullOrEmpty(_currentCulture)) {
                    continue;
                }
                if (_currentCulture.Contains(",")) {
                    _currentCulture = _currentCulture.Substring(_currentCulture.IndexOf(',') + 1);
                }
                _dictionary.Clear();
                // Examples for culture "fr": the client library gives "<base
                // dir>\ClientLibrary.fr.txt", Resources.txt gives "<output>\Resources.fr.txt", and
                // "Page.aspx" gives "<output>\Page.aspx.fr.txt", keeping the source extension.
                string localDictionaryFileName = clientLibrary ?
                    string.Format("{0}.{1}.txt", Path.Combine(Path.GetDirectoryName(_dictionaryFileNameBase), Path.GetFileNameWithoutExtension(_dictionaryFileNameBase)), _currentCulture) :
                    resourceTextFile ? Path.Combine(_outputPath, string.Format("{0}.{1}.txt", Path.GetFileNameWithoutExtension(_sourceFileName), _currentCulture)) :
                        Path.Combine(_outputPath, string.Format("{0}{1}.{2}.txt", Path.GetFileNameWithoutExtension(_sourceFileName), Path.GetExtension(_sourceFileName), _currentCulture));
                string localSourceFileName = localDictionaryFileName;

                if (!File.Exists(ProjectBuilder.ResourceFileName(localSourceFileName))) {
                    bool localOverrideNotFound = true;
                    string path = Path.GetDirectoryName(localSourceFileName);
                    // Only Resources.txt searches parent folders up to the project location, and
                    // the first existing file found becomes both the source and the write target.
                    while ((resourceTextFile) && !path.Equals(ProjectBuilder.ProjectLocation, StringComparison.CurrentCultureIgnoreCase)) {
                        path = Path.GetDirectoryName(path);
                        localSourceFileName = Path.Combine(path, Path.GetFileName(localSourceFileName));
                        if (File.Exists(ProjectBuilder.ResourceFileName(localSourceFileName))) {
                            localOverrideNotFound = false;
                            localDictionaryFileName = localSourceFileName;
                            break;
                        }
                    }
                    if (localOverrideNotFound) {
                        // With no local file, the library's _Localization\<culture>\ copy is read
                        // instead, while localDictionaryFileName still points into the project, so
                        // any later write lands there.
                        localSourceFileName = Path.Combine(Path.Combine(ProjectBuilder.LibraryRoot, "_Localization"), _currentCulture + @"\" + Path.GetFileName(localDictionaryFileName));
                        if (!File.Exists(localSourceFileName) && _currentCulture.Contains("-")) {
                            // Drops the last subtag, so "de-AT" falls back to "de"; Chinese and
                            // Norwegian variants map to "zh-CHS", "zh-CHT" or "no". The culture
                            // name inside the file name is swapped to match.
                            string fallbackCultureName = _currentCulture.Substring(0, _currentCulture.LastIndexOf('-'));
                            switch (_currentCulture) {
                                case "zh-CHS":
                                case "zh-CN":
                                case "zh-SG":
                                    fallbackCultureName = "zh-CHS";
                                    break;
                                case "zh-CHT":
                                case "zh-HK":
                                case "zh-MO":
                                case "zh-TW":
                                    fallbackCultureName = "zh-CHT";
                                    break;
                                case "nb-NO":
                                case "nn-NO":
                                case "no":
                                    fallbackCultureName = "no";
                                    break;
                            }
                            localSourceFileName = Path.Combine(Path.Combine(ProjectBuilder.LibraryRoot, "_Localization"), fallbackCultureName + @"\" + Path.GetFileName(localDictionaryFileName).Replace(_currentCulture, fallbackCultureName));

                        }
                    }
                }
                bool localSourceExists = File.Exists(ProjectBuilder.ResourceFileName(localSourceFileName));
                // A missing .html dictionary may be served by an .ascx or .aspx dictionary of the
                // same name, tried in that order.
                if ((!localSourceExists) && localSourceFileName.Contains(".html.")) {
                    string altSource = localSourceFileName.Replace(".html.", ".ascx.");
                    localSourceExists = File.Exists(altSource);
                    if (!localSourceExists) {
                        altSource = localSourceFileName.Replace(".html.", ".aspx.");
                        localSourceExists = File.Exists(altSource);
                    }
                    if (localSourceExists) {
                        localSourceFileName = altSource;
                    }
                }
                if (localSourceExists) {
                    // Only tokens with matching keys are loaded; a key repeated in the file keeps
                    // its last value.
                    for (Match m = TokenRegex.Match(File.ReadAllText(ProjectBuilder.ResourceFileName(localSourceFileName))); m.Success; m = m.NextMatch()) {
                        if (m.Groups[1].Value == m.Groups[3].Value) {
                            _dictionary[m.Groups[1].Value] = m.Groups[2].Value;
                        }
                    }
                }

                // Reset here so that only tokens handled for this culture decide whether files are
                // written.
                _replaced = false;
                if (clientLibrary) {
                    // Escaped "<\/" becomes "</" in the source text; since text is reassigned,
                    // this change carries into later cultures.
                    text = JavaScriptBackSlashRegex.Replace(text, "</");
                }
                string result = TokenRegex.Replace(text, new MatchEvaluator(DoExtractToken));
                if (_replaced) {
                    if (clientLibrary) {
                        // .debug.js sources get no localized script. Otherwise "Lib.js" with
                        // culture "fr-FR" becomes "<output>\Lib.fr-FR.js", which passes
                        // FileWriteAllText's name check.
                        if (!_sourceFileName.EndsWith(".debug.js", StringComparison.OrdinalIgnoreCase)) {
                            if (!Directory.Exists(_outputPath)) {
                                Directory.CreateDirectory(_outputPath);
                            }
                            string fileName = Path.Combine(_outputPath, string.Format("{0}.{1}{2}", Path.GetFileNameWithoutExtension(_sourceFileName), _currentCulture, Path.GetExtension(_sourceFileName)));
                            FileWriteAllText(ProjectBuilder.ResourceFileName(fileName), result);
                        }
                    }
                    // The header depends on the source kind, and each entry follows as
                    // "^key^text^key^" plus a blank line, which is the same format TokenRegex
                    // reads back.
                    StringBuilder builder = new StringBuilder();
                    if (clientLibrary) {
                        builder.AppendFormat(@"***********************************************************************************
This file is not required to execute your application and does not have to be
deployed to production server.

VelsaLia generator uses this file to maintain AJAX Client Library resource 
strings. Replace the text between localization brackets as needed and 
re-generate your application. Refresh the browser cache to ensure that the latest 
client library resource scripts are being used when application starts.

Help us to improve the client library resources. We ask you to kindly contribute
localized resource files to VelsaLia community. 

Simply send the resource files as attachments to customerservice@vendor.example and 
we will include your resource file(s) in the general distribution of the code 
generation library.
************************************************************************************

");
                    } else if (resourceTextFile) {
                        builder.AppendFormat(@"*******************************************************************************
Your application uses this file to locate resource strings when requested
by Localizer.Replace(token, text) method calls in the source code files of
the project. The localization process will also use this file if missing
localization tokens are found in a static resource.

Replace the text between localization brackets (tokens) as needed.
*******************************************************************************

");
                    } else {
                        builder.AppendFormat(@"*******************************************************************************
Your application uses this file to locate resource strings defined
in {0} project item. 

Replace the text between localization brackets as needed.
*******************************************************************************

", Path.GetFileName(sourceFileName));
                    }
                    foreach (string key in _dictionary.Keys) {
                        builder.AppendFormat("^{0}^{1}^{0}^\r\n\r\n", key, _dictionary[key]);
                    }
                    string currentContent = File.Exists(ProjectBuilder.ResourceFileName(localDictionaryFileName))
                        ? File.ReadAllText(ProjectBuilder.ResourceFileName(localDictionaryFileName))
                        : "";
                    string newContent = builder.ToString();
                    // The file is rewritten only when its content changes, so unchanged
                    // dictionaries keep their timestamps.
                    if (currentContent != newContent) {
                        File.WriteAllText(ProjectBuilder.ResourceFileName(localDictionaryFileName), builder.ToString(), Encoding.UTF8);
                    }
                }

            }
        }
        /// <summary>
        /// Tokens with mismatched keys, or with a key in _exceptions, are returned whole with their
        /// markers. Otherwise the text comes from the dictionary or, when the key is absent, from
        /// the token's default text, translated for non-"en" cultures. The original text is kept
        /// when translation returns null or empty. Storing it means the key is written back and
        /// translated only once per culture.
        /// </summary>
        private string DoExtractToken(Match m) {
            string key = m.Groups[1].Value;
            if (key != m.Groups[3].Value) {
                return m.Value;
            }
            if (_exceptions.ContainsKey(key)) {
                return m.Value;
            }
            _replaced = true;
            string text = null;
            if (!_dictionary.TryGetValue(key, out text)) {
                text = m.Groups[2].Value;
                if (!_currentCulture.StartsWith("en")) {
                    Trace.WriteLine(string.Format("translating {0} resource to {1}...", key, _currentCulture));
                    string translation = TranslateTextViaGoogle(text, _currentCulture);
                    if (!string.IsNullOrEmpty(translation)) {
                        text = translation;
                    }
                }
                _dictionary[key] = text;
            }
            return EncodeOutput(text);
        }
        private string EncodeOutput(string text) {
            if (_outputType.Equals(".js", StringComparison.OrdinalIgnoreCase)) {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string result = serializer.Serialize(text);
                result = Regex.Replace(result, @"\\(\\u\d+)", "$1");
                return result.Substring(1, result.Length - 2);
            }
            return text;
        }
        /// <summary>
        /// Tags are stored in match order and replaced by "_____", so DoReplacePlaceholderWithTag
        /// can restore them first-in, first-out.
        /// </summary>
        private string DoReplaceTagWithPlaceholder(Match m) {
            _htmlTags.Add(m.Value);
            return "_____";
        }

        private string DoReplacePlaceholderWithTag(Match m) {
            string result = _htmlTags[0];
            _htmlTags.RemoveAt(0);
            return result;
        }
        /// <summary>
        /// Whitespace runs collapse to one space. HTML tags, entities such as "&amp;amp;" and
        /// format items such as "{0}" become placeholders so that translation leaves them
        /// unchanged. Without an API key the text returns untranslated, with its placeholders
        /// restored. If the result holds more placeholders than were stored, the restore throws and
        /// the catch returns null.
        /// </summary>
        private string TranslateTextViaGoogle(string text, string culture) {
            _htmlTags.Clear();
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<\/?\w+[\s\S]*?\/?>|\&\S+?;|\{\d\}", DoReplaceTagWithPlaceholder);
            try {
                culture = ConvertCultureToGoogleSupportedCulture(culture);
                string apiKey = ProjectBuilder.Current.TryReadVariable("$Globalization_GoogleTranslateApiKey", null);
                if (!string.IsNullOrEmpty(apiKey)) {
                    text = TranslateTextGoogleV2(text, culture, apiKey);
                }
                return Regex.Replace(text, @"_____", DoReplacePlaceholderWithTag);
            } catch (Exception E) {
                Trace.WriteLine(E.Message);
                return null;
            }
        }
        /// <summary>
        /// Sends a GET with English as the source language and reads
        /// data.translations[0].translatedText from the JSON reply. Any failure is traced and the
        /// input text is returned unchanged. Converting the culture again leaves already-converted
        /// values as they are.
        /// </summary>
        private string TranslateTextGoogleV2(string text, string culture, string apiKey) {
            try {
                culture = ConvertCultureToGoogleSupportedCulture(culture);
                WebClient webClient = LibraryDownloader.CreateWebClient();
                string url = string.Format("https://www.googleapis.com/language/translate/v2?key={2}&source=en&target={1}&q={0}", Uri.EscapeDataString(text), culture, apiKey);
                byte[] result = webClient.DownloadData(url);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> response = (Dictionary<string, object>)serializer.DeserializeObject(Encoding.UTF8.GetString(result));
                Dictionary<string, object> data = (Dictionary<string, object>)response["data"];
                object[] translations = (object[])data["translations"];
                return (string)((Dictionary<string, object>)translations[0])["translatedText"];
            } catch (Exception E) {
                Trace.WriteLine(E.Message);
                return text;
            }
        }
        /// <summary>
        /// Examples: "zh-SG" becomes "zh-CN", "zh-HK" becomes "zh-TW", "nn-NO" becomes "no", and
        /// "pt-PT" is kept. Any other name loses only its last subtag, so "de-AT" becomes "de" and
        /// "sr-Latn-RS" becomes "sr-Latn".
        /// </summary>
        private string ConvertCultureToGoogleSupportedCulture(string culture) {
            switch (culture) {
                case "zh-CHS":
                case "zh-CN":
                case "zh-SG":
                    culture = "zh-CN";
                    break;
                case "zh-CHT":
                case "zh-HK":
                case "zh-MO":
                case "zh-TW":
                    culture = "zh-TW";
                    break;
                case "nb-NO":
                case "nn-NO":
                case "no":
                    culture = "no";
                    break;
                case "pt-PT":
                    break;
                default:
                    if (culture.Contains("-")) {
                        culture = culture.Substring(0, culture.LastIndexOf("-"));
                    }
                    break;
            }
            return culture;
        }
    }
}
