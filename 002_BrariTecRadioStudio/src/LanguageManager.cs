/*
 * Translates WPF interface text and runtime strings using JSON dictionaries in a languages
 * directory, one per language code. PreloadAllLanguages loads the six known languages once and
 * builds a reverse lookup from every key and translation back to its key, so text already shown in
 * any language can be traced to its canonical key. ApplyTo walks an element's visual, logical and
 * item trees, and for each unbound string it stores the canonical key in an attached property and
 * writes the active language's translation. A stored key may carry a shape: a leading symbol
 * prefix and an upper-case flag, both reapplied after translation. LoadByLanguage switches the
 * active dictionary and clears both caches.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace BrariTecRadioStudio
{
    public static class LanguageManager
    {
        /// <summary>
        /// Active dictionary that T reads; Load and LoadByLanguage replace it whole. A dictionary
        /// produced by JsonSerializer uses the default case-sensitive comparer, so the ignore-case
        /// comparer here applies only to the empty fallback.
        /// </summary>
        private static Dictionary<string, string> _lang = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Language code to dictionary. PreloadAllLanguages fills it once, and LoadByLanguage may
        /// replace an empty entry.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _allLanguages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Held only while the languages are preloaded, so two concurrent first calls load the
        /// files once.
        /// </summary>
        private static readonly object _languageLock = new();
        /// <summary>
        /// Maps each key, and each of its non-blank translations, back to the key. TryAdd keeps the
        /// first mapping seen, so a text shared by two keys resolves to whichever was enumerated
        /// first.
        /// </summary>
        private static readonly Dictionary<string, string> _reverseLookup = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Code of the dictionary now in _lang. LoadByLanguage uses it to skip reloading the same
        /// language.
        /// </summary>
        private static string? _loadedLanguageCode;

        /// <summary>
        /// Display name, not a code. The default maps to "sr" through GetLanguageCode's fallback.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = "Serbian Latin";
        /// <summary>
        /// Read when languages are preloaded. Changing it after the first preload does not reload
        /// the dictionaries already held.
        /// </summary>
        public static string LanguagesDirectory { get; set; } = AppPaths.LanguagesDirectory;
        /// <summary>
        /// These attached properties remember each element's canonical key. Later passes then
        /// translate from the key instead of from text already translated.
        /// </summary>
        private static readonly DependencyProperty OriginalTextKeyProperty =
            DependencyProperty.RegisterAttached("OriginalTextKey", typeof(string), typeof(LanguageManager));
        private static readonly DependencyProperty OriginalToolTipKeyProperty =
            DependencyProperty.RegisterAttached("OriginalToolTipKey", typeof(string), typeof(LanguageManager));
        private static readonly DependencyProperty OriginalTagKeyProperty =
            DependencyProperty.RegisterAttached("OriginalTagKey", typeof(string), typeof(LanguageManager));

        /// <summary>
        /// Per-key results of T for the active language. LoadByLanguage clears it.
        /// </summary>
        private static readonly Dictionary<string, string> _translationCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Whole-message results of TranslateMessage. The comparer is ordinal and case-sensitive,
        /// because messages are cached exactly as received.
        /// </summary>
        private static readonly Dictionary<string, string> _messageCache = new(StringComparer.Ordinal);

        /// <summary>
        /// A shaped key has the form ShapeMark, then 'U' or '-', then the prefix, then ShapeSplit,
        /// then the key, for example "\x01-🔊 \x02Play". Any string not starting with ShapeMark is a
        /// plain key.
        /// </summary>
        private const char ShapeMark = '\x01';
        private const char ShapeSplit = '\x02';

        private static string GetOriginalTextKey(DependencyObject obj, string currentText) =>
            GetOriginalKey(obj, OriginalTextKeyProperty, currentText);

        private static string GetOriginalToolTipKey(DependencyObject obj, string currentText) =>
            GetOriginalKey(obj, OriginalToolTipKeyProperty, currentText);

        /// <summary>
        /// Reuses the stored key while the current text still equals that key, or one of its
        /// translations in any language, with the same shape. If code has since put different text
        /// on the element, the key is resolved again and overwritten.
        /// </summary>
        private static string GetOriginalKey(DependencyObject obj, DependencyProperty property, string currentText)
        {
            if (obj.GetValue(property) is string stored && !string.IsNullOrEmpty(stored) && IsTextOfKey(stored, currentText))
            {
                return stored;
            }

            var canonical = ResolveCanonicalKey(currentText);
            obj.SetValue(property, canonical);
            return canonical;
        }

        private static (string Key, string Prefix, bool Upper) ParseStoredKey(string stored)
        {
            // Fewer than 3 characters cannot hold the mark, the flag and the split. The whole
            // string is then a plain key with no prefix.
            if (stored.Length < 3 || stored[0] != ShapeMark)
            {
                return (stored, string.Empty, false);
            }

            // The search starts at index 2 because index 1 is the case flag. For "\x01U\x02Stop"
            // the split is at 2, so the prefix is empty, the key is "Stop" and upper is true.
            var split = stored.IndexOf(ShapeSplit, 2);
            if (split < 0)
            {
                return (stored, string.Empty, false);
            }

            return (stored.Substring(split + 1), stored.Substring(2, split - 2), stored[1] == 'U');
        }

        // Tekst se oblikuje prema zapamćenom ključu: vodeći prefiks se vraća, a po potrebi se piše velikim slovima.
        private static string Shape(string text, string prefix, bool upper) =>
            prefix + (upper ? text.ToUpperInvariant() : text);

        /// <summary>
        /// Only the bare key is translated, so a prefix such as "🔊 " and the upper-case form carry
        /// over into every language.
        /// </summary>
        private static string TranslateStored(string stored)
        {
            var (key, prefix, upper) = ParseStoredKey(stored);
            return Shape(T(key), prefix, upper);
        }

        // Poda li varijanta ključu, ona se ostavlja netaknuta (ne degradira se na kratki alias).
        private static bool IsTextOfKey(string stored, string currentText)
        {
            // Compares with the untranslated key first, which needs no dictionaries. Only then
            // does it try every loaded language.
            var (key, prefix, upper) = ParseStoredKey(stored);
            if (string.Equals(Shape(key, prefix, upper), currentText, StringComparison.Ordinal))
            {
                return true;
            }

            // Prikazani tekst može biti prijevod ključa na bilo koji učitani jezik.
            PreloadAllLanguages();
            foreach (var dictionary in _allLanguages.Values)
            {
                if (dictionary.TryGetValue(key, out var translated) &&
                    string.Equals(Shape(translated, prefix, upper), currentText, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        // Sirovi prikazani tekst -> kanonski ključ: čist ključ, pa varijanta s vodećim simbolom ("🔊 ").
        // Varijanta se zapamćuje kao par (ključ, modifikatori) — velika slova originala su modifikator.
        private static string ResolveCanonicalKey(string currentText)
        {
            // Blank or null text is its own key and is never looked up.
            if (string.IsNullOrWhiteSpace(currentText))
            {
                return currentText;
            }

            PreloadAllLanguages();

            // The exact text is tried first. It may come back as a plain key or as an
            // upper-flagged shape.
            if (TryResolve(currentText, out var direct))
            {
                return direct;
            }

            // Skips leading symbols, spaces and punctuation up to the first letter or digit. "🔊
            // Play" gives letterStart 3, since the emoji is a surrogate pair and neither half
            // counts as a letter.
            var letterStart = 0;
            while (letterStart < currentText.Length && !char.IsLetterOrDigit(currentText[letterStart]))
            {
                letterStart++;
            }

            // Only when there is both a prefix and text after it. The inner part's own empty
            // prefix is dropped, and only its upper flag is kept.
            if (letterStart > 0 && letterStart < currentText.Length &&
                TryResolve(currentText.Substring(letterStart), out var inner))
            {
                var (innerKey, _, innerUpper) = ParseStoredKey(inner);
                return $"{ShapeMark}{(innerUpper ? 'U' : '-')}{currentText.Substring(0, letterStart)}{ShapeSplit}{innerKey}";
            }

            // Text that cannot be resolved becomes its own key. T then returns it unchanged unless
            // the active dictionary happens to contain it.
            return currentText;
        }

        private static bool TryResolve(string text, out string stored)
        {
            stored = text;
            // Text that is a key in any language is stored as it stands.
            if (_allLanguages.Values.Any(dictionary => dictionary.ContainsKey(text)))
            {
                return true;
            }

            // The case-insensitive reverse lookup maps a translation, or a key in different
            // casing, back to its key.
            if (!_reverseLookup.TryGetValue(text, out var key))
            {
                return false;
            }

            // Marks upper case only when the text has letters, is all capitals, and is not written
            // that way by the key or any translation. "STOP" found through "Stop" is stored as
            // "\x01U\x02Stop", so its German translation is shown in capitals too.
            var upper = text.Any(char.IsLetter) && text == text.ToUpperInvariant() && !IsTextOfKey(key, text);
            stored = upper ? $"{ShapeMark}U{ShapeSplit}{key}" : key;
            return true;
        }

        /// <summary>
        /// Loads one file into the active dictionary. A missing file keeps the current dictionary,
        /// and unreadable or invalid JSON installs an empty one, so T returns keys.
        /// CurrentLanguage, _loadedLanguageCode and both caches are left as they are.
        /// </summary>
        public static void Load(string file)
        {
            if (!File.Exists(file))
            {
                return;
            }

            try
            {
                _lang = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                _lang = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void PreloadAllLanguages()
        {
            lock (_languageLock)
            {
                // Runs once. An empty dictionary from a missing file still makes the count
                // non-zero, so later calls return at once.
                if (_allLanguages.Count > 0)
                {
                    return;
                }

                // These codes are exactly the values GetLanguageCode can return.
                foreach (var code in new[] { "sr", "en", "de", "it", "pt", "ru" })
                {
                    var file = Path.Combine(LanguagesDirectory, $"{code}.json");
                    _allLanguages[code] = LoadDictionary(file);
                }

                BuildReverseLookup();
            }
        }

        private static void BuildReverseLookup()
        {
            _reverseLookup.Clear();
            foreach (var dictionary in _allLanguages.Values)
            {
                foreach (var pair in dictionary)
                {
                    // Constant-style keys are left out of the reverse lookup, together with their
                    // values. Display text therefore never resolves to them.
                    if (IsInternalKey(pair.Key))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(pair.Key))
                    {
                        _reverseLookup.TryAdd(pair.Key, pair.Key);
                    }

                    if (!string.IsNullOrWhiteSpace(pair.Value))
                    {
                        // A value that matches an earlier key or value keeps the earlier mapping.
                        _reverseLookup.TryAdd(pair.Value, pair.Key);
                    }
                }
            }
        }

        private static bool IsInternalKey(string key)
        {
            return key.Length > 3 &&
                   key.Contains('_') &&
                   key.All(c => char.IsUpper(c) || char.IsDigit(c) || c == '_');
        }

        /// <summary>
        /// Same fallback rules as Load, but the dictionary is returned instead of assigned.
        /// </summary>
        private static Dictionary<string, string> LoadDictionary(string file)
        {
            if (!File.Exists(file))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void LoadByLanguage(string language)
        {
            // Blank input falls back to the default display name. Any other input is trimmed, so
            // "Deutsch " becomes "Deutsch" and then the code "de".
            CurrentLanguage = string.IsNullOrWhiteSpace(language) ? "Serbian Latin" : language.Trim();
            var code = GetLanguageCode(CurrentLanguage);

            // Skips the work when the same language is already active and non-empty. An empty
            // active dictionary is loaded again.
            if (string.Equals(_loadedLanguageCode, code, StringComparison.OrdinalIgnoreCase) && _lang.Count > 0)
            {
                return;
            }

            PreloadAllLanguages();
            // An empty preloaded entry gets one more try from disk, so a file added after startup
            // can still be picked up.
            if (!_allLanguages.TryGetValue(code, out var dictionary) || dictionary.Count == 0)
            {
                dictionary = LoadDictionary(Path.Combine(LanguagesDirectory, $"{code}.json"));
                _allLanguages[code] = dictionary;
            }

            // _lang and the _allLanguages entry are the same instance.
            _lang = dictionary;
            _loadedLanguageCode = code;
            // Both caches hold text in the previous language, so they are cleared after the swap.
            lock (_translationCache)
            {
                _translationCache.Clear();
            }
            lock (_messageCache)
            {
                // Keširane poruke vrijede samo za prethodno učitani jezik.
                _messageCache.Clear();
            }
        }

        /// <summary>
        /// Unrecognised names, including "Serbian Latin", empty input and null, all map to "sr".
        /// </summary>
        public static string GetLanguageCode(string language) => (language ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "english" or "en" => "en",
            "deutsch" or "de" or "german" => "de",
            "italian" or "it" or "italiano" => "it",
            "pt" or "portuguese" or "português" or "portugues" => "pt",
            "russian" or "русский" or "ru" => "ru",
            _ => "sr"
        };

        /// <summary>
        /// Blank keys come back unchanged. A missing or blank value falls back to the key itself,
        /// so an untranslated key shows as written.
        /// </summary>
        public static string T(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return key;
            }

            lock (_translationCache)
            {
                if (_translationCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }

            // The cache is checked and filled under separate locks. Two threads may both compute
            // the same entry and store the same result.
            var translated = _lang.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : key;

            lock (_translationCache)
            {
                _translationCache[key] = translated;
            }
            return translated;
        }

        /// <summary>
        /// Resolves displayed text to its key before translating. Text already in German can
        /// therefore be turned into Italian. Null becomes an empty string.
        /// </summary>
        public static string TranslateText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? string.Empty;
            }

            return TranslateStored(ResolveCanonicalKey(text));
        }

        // Runtime poruke se prvo prevode kao cijela poruka, a zatim preko predložaka s placeholderima.
        public static string TranslateMessage(string text)
        {
            return TranslateMessage(text, 0);
        }

        /// <summary>
        /// depth limits nesting to three levels of templates, and texts of 600 characters or more
        /// skip template matching.
        /// </summary>
        private static string TranslateMessage(string text, int depth)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? string.Empty;
            }

            lock (_messageCache)
            {
                if (_messageCache.TryGetValue(text, out var cached))
                {
                    return cached;
                }
            }

            var translated = TranslateText(text);
            // Templates are tried only when whole-text translation left the message unchanged.
            if (string.Equals(translated, text, StringComparison.Ordinal) && depth < 3 && text.Length < 600)
            {
                // Patterns come longest key first, and the first match is used, so more specific
                // templates win.
                foreach (var (regex, key) in MessagePatterns())
                {
                    var match = regex.Match(text);
                    if (!match.Success)
                    {
                        continue;
                    }

                    // Group i+1 fills the i-th placeholder in written order. For "Saved {1} of
                    // {0}" the indices are [1,0], so group 1 goes to args[1] and group 2 to
                    // args[0]. A repeated placeholder takes the last group written to it.
                    var indices = Regex.Matches(key, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                    // args is sized to the highest index plus one, so every slot string.Format may
                    // ask for exists. Unfilled slots stay null and format as empty.
                    var args = new object[indices.Length == 0 ? 0 : indices.Max() + 1];
                    for (var i = 0; i < indices.Length; i++)
                    {
                        // Ugnježđeni fragment prolazi kroz isti put: gdje postoji jezični ključ koristi se,
                        // inače ponovo hvata predložak.
                        args[indices[i]] = TranslateMessage(match.Groups[i + 1].Value, depth + 1);
                    }

                    try
                    {
                        // A translated template that asks for more arguments than exist throws,
                        // and the original text is kept.
                        translated = string.Format(T(key), args);
                    }
                    catch (FormatException)
                    {
                        translated = text;
                    }
                    break;
                }
            }

            lock (_messageCache)
            {
                // Once the cache holds more than 2000 entries it is emptied whole, not trimmed.
                if (_messageCache.Count > 2000)
                {
                    _messageCache.Clear();
                }
                _messageCache[text] = translated;
            }

            return translated;
        }

        /// <summary>
        /// Built once. Changing language does not reset it, because the patterns use English keys
        /// and the translation happens in T at format time.
        /// </summary>
        private static List<(Regex Regex, string Key)>? _messagePatterns;

        // Predlošci se grade iz engleskih kanonskih ključeva: fiksni dijelovi runtime poruke moraju
        // odgovarati kanonskom ključu pa se onda prevode na aktivni jezik.
        private static List<(Regex Regex, string Key)> MessagePatterns()
        {
            if (_messagePatterns != null)
            {
                return _messagePatterns;
            }

            PreloadAllLanguages();
            // If en.json gave no entries, the empty pattern list is cached as well.
            var source = _allLanguages.TryGetValue("en", out var en) ? en.Keys : Enumerable.Empty<string>();
            var patterns = new List<(Regex, string)>();
            // Only keys containing "{0}" become templates, so a key using only {1} and up is never
            // matched.
            foreach (var key in source.Where(k => k.Contains("{0}")).OrderByDescending(k => k.Length))
            {
                var literals = Regex.Split(key, @"\{\d+\}");
                // Templates whose fixed text trims to fewer than 4 characters are skipped, because
                // they would match almost anything. "{0}: {1}" leaves ":" and is dropped.
                if (string.Concat(literals).Trim().Length < 4)
                {
                    continue;
                }

                // Anchored at both ends, literals escaped, and a lazy group for each placeholder.
                // "Loaded {0} files" matches "Loaded 12 files" and captures "12".
                var pattern = "^" + string.Join("(.+?)", literals.Select(Regex.Escape)) + "$";
                patterns.Add((new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant), key));
            }

            _messagePatterns = patterns;
            return patterns;
        }

        /// <summary>
        /// Filter strings alternate description and pattern. Only even positions are translated, so
        /// "Audio files|*.mp3" keeps "*.mp3" as it is.
        /// </summary>
        public static string FileFilter(string filter)
        {
            var parts = (filter ?? string.Empty).Split('|');
            for (var i = 0; i < parts.Length; i += 2)
            {
                parts[i] = T(parts[i]);
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// When the translated template does not fit args, the key is formatted instead. That
        /// second call can also throw.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            var template = T(key);
            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                return string.Format(key, args);
            }
        }

        /// <summary>
        /// A null root is ignored. One visited set serves the whole walk, so shared or cyclic
        /// references are handled once.
        /// </summary>
        public static void ApplyTo(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }

            var visited = new HashSet<DependencyObject>();
            ApplyRecursive(root, visited, true);
        }

        private static void ApplyRecursive(DependencyObject root, ISet<DependencyObject> visited, bool isRoot = false)
        {
            if (!visited.Add(root))
            {
                return;
            }

            ApplyElement(root);

            // Context menus and object tooltips are not in the visual tree, so they are walked
            // explicitly.
            if (root is FrameworkElement frameworkElement && frameworkElement.ContextMenu is not null)
            {
                ApplyRecursive(frameworkElement.ContextMenu, visited);
            }

            if (root is FrameworkElement frameworkWithToolTip && frameworkWithToolTip.ToolTip is DependencyObject toolTipObj)
            {
                ApplyRecursive(toolTipObj, visited);
            }

            // The list control itself is translated, including GridView headers, but its items and
            // children are not visited.
            if (IsHeavyRuntimeItemsControl(root))
            {
                return;
            }

            foreach (var child in EnumerateChildren(root))
            {
                ApplyRecursive(child, visited);
            }
        }

        private static bool IsHeavyRuntimeItemsControl(DependencyObject root) =>
            root is ListBox || root is ListView;

        private static void ApplyResourceDictionary(ResourceDictionary? resources, ISet<DependencyObject> visited)
        {
            if (resources == null)
            {
                return;
            }

            foreach (var value in resources.Values.OfType<DependencyObject>())
            {
                ApplyRecursive(value, visited);
            }

            foreach (var merged in resources.MergedDictionaries)
            {
                ApplyResourceDictionary(merged, visited);
            }
        }

        /// <summary>
        /// Only the first matching branch runs, so order matters: Window and HeaderedContentControl
        /// are ContentControls and must be tested first. A TextBlock with several inlines is
        /// skipped, because setting Text would replace them. Data-bound properties are always left
        /// alone.
        /// </summary>
        private static void ApplyElement(DependencyObject obj)
        {
            if (obj is Window window && !IsBound(window, Window.TitleProperty))
            {
                var titleKey = GetOriginalTextKey(window, window.Title ?? string.Empty);
                SetIfChanged(window, Window.TitleProperty, window.Title, TranslateStored(titleKey));
            }
            else if (obj is TextBlock textBlock && !IsBound(textBlock, TextBlock.TextProperty) && textBlock.Inlines.Count <= 1)
            {
                var textKey = GetOriginalTextKey(textBlock, textBlock.Text ?? string.Empty);
                SetIfChanged(textBlock, TextBlock.TextProperty, textBlock.Text, TranslateStored(textKey));
            }
            else if (obj is HeaderedContentControl headeredContentControl && headeredContentControl.Header is string headerText && !IsBound(headeredContentControl, HeaderedContentControl.HeaderProperty))
            {
                var headerKey = GetOriginalTextKey(headeredContentControl, headerText);
                SetIfChanged(headeredContentControl, HeaderedContentControl.HeaderProperty, headerText, TranslateStored(headerKey));
            }
            else if (obj is HeaderedItemsControl itemsControl && itemsControl.Header is string itemsHeader && !IsBound(itemsControl, HeaderedItemsControl.HeaderProperty))
            {
                var headerKey = GetOriginalTextKey(itemsControl, itemsHeader);
                SetIfChanged(itemsControl, HeaderedItemsControl.HeaderProperty, itemsHeader, TranslateStored(headerKey));
            }
            else if (obj is ContentControl contentControl &&
                contentControl.Content is string content &&
                !IsBound(contentControl, ContentControl.ContentProperty))
            {
                var contentKey = GetOriginalTextKey(contentControl, content);
                SetIfChanged(contentControl, ContentControl.ContentProperty, content, TranslateStored(contentKey));
            }

            // Columns are outside the element tree, so their headers are handled here in addition
            // to the branch above.
            if (obj is ListView listView && listView.View is GridView gridView)
            {
                ApplyGridViewColumns(gridView);
            }

            if (obj is DataGrid dataGrid)
            {
                ApplyDataGridColumns(dataGrid);
            }

            // A string Tag on a TextBox is translated when it contains a letter. Its key goes in a
            // separate attached property, so it cannot clash with the element's text key.
            if (obj is TextBox tagTextBox && tagTextBox.Tag is string tagText &&
                tagText.Any(char.IsLetter) && !IsBound(tagTextBox, FrameworkElement.TagProperty))
            {
                var translatedTag = TranslateStored(GetOriginalKey(tagTextBox, OriginalTagKeyProperty, tagText));
                if (!string.Equals(tagText, translatedTag, StringComparison.Ordinal))
                {
                    tagTextBox.Tag = translatedTag;
                }
            }

            if (obj is FrameworkElement fe)
            {
                // A ToolTip object with string content keeps its key on the ToolTip itself.
                if (fe.ToolTip is ToolTip tooltip && tooltip.Content is string tooltipContent && !IsBound(tooltip, ContentControl.ContentProperty))
                {
                    var tipKey = GetOriginalTextKey(tooltip, tooltipContent);
                    SetIfChanged(tooltip, ContentControl.ContentProperty, tooltipContent, TranslateStored(tipKey));
                }
            }

            if (obj is FrameworkElement fe2)
            {
                // A plain string tooltip keeps its key in OriginalToolTipKey, so a control with
                // both string content and a string tooltip keeps two separate keys.
                if (fe2.ToolTip is string tipText && !IsBound(fe2, FrameworkElement.ToolTipProperty))
                {
                    var tipKey = GetOriginalToolTipKey(fe2, tipText);
                    SetIfChanged(fe2, FrameworkElement.ToolTipProperty, tipText, TranslateStored(tipKey));
                }
            }
        }

        private static bool IsBound(DependencyObject obj, DependencyProperty property) =>
            BindingOperations.IsDataBound(obj, property);

        /// <summary>
        /// Writes nothing when the value is unchanged, so no local value is set and no change is
        /// raised.
        /// </summary>
        private static void SetIfChanged(DependencyObject obj, DependencyProperty property, string? current, string translated)
        {
            if (!string.Equals(current, translated, StringComparison.Ordinal))
            {
                obj.SetValue(property, translated);
            }
        }

        /// <summary>
        /// Column headers are written every time, even when unchanged.
        /// </summary>
        private static void ApplyDataGridColumns(DataGrid dataGrid)
        {
            foreach (var column in dataGrid.Columns)
            {
                if (column.Header is string header)
                {
                    var key = GetOriginalTextKey(column, header);
                    column.Header = TranslateStored(key);
                }
            }
        }

        private static void ApplyGridViewColumns(GridView gridView)
        {
            foreach (var column in gridView.Columns)
            {
                if (column.Header is string header)
                {
                    var key = GetOriginalTextKey(column, header);
                    column.Header = TranslateStored(key);
                }
            }
        }

        /// <summary>
        /// Visual children come first, then logical children, then item objects. Duplicates are
        /// dropped within one call, and helper failures count as no children.
        /// </summary>
        private static IEnumerable<DependencyObject> EnumerateChildren(DependencyObject root)
        {
            var yielded = new HashSet<DependencyObject>();

            var visualCount = 0;
            try
            {
                visualCount = VisualTreeHelper.GetChildrenCount(root);
            }
            catch
            {
                visualCount = 0;
            }

            for (var i = 0; i < visualCount; i++)
            {
                DependencyObject? child = null;
                try
                {
                    child = VisualTreeHelper.GetChild(root, i);
                }
                catch
                {
                }

                if (child is not null && yielded.Add(child))
                {
                    yield return child;
                }
            }

            IEnumerable logicalChildren;
            try
            {
                logicalChildren = LogicalTreeHelper.GetChildren(root);
            }
            catch
            {
                logicalChildren = Array.Empty<object>();
            }

            foreach (var child in logicalChildren.OfType<DependencyObject>())
            {
                if (yielded.Add(child))
                {
                    yield return child;
                }
            }

            // Only items that are themselves DependencyObjects, such as elements declared directly
            // in the items, are visited. List controls' items are excluded here as well.
            if (root is ItemsControl itemsControl && !IsHeavyRuntimeItemsControl(root))
            {
                foreach (var item in itemsControl.Items.OfType<DependencyObject>())
                {
                    if (yielded.Add(item))
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
