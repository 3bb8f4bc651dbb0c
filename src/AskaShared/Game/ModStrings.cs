/*
 * Init must run first, because lookups need the log. Get calls Lookup, which loads the embedded
 * table once on first use, requires English text for the key, and then prefers the text for the
 * game's current language. Missing data degrades to showing the key or the English text, and each
 * gap is warned about once per session. Formatting errors fall back to the unformatted text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SandSailorStudio.Localization;
using UnityEngine;

namespace AskaShared.Game;

/// <summary>
/// Mod text from one JSON file (Strings.json), embedded in the mod's DLL.
/// Shape: key -> { "&lt;language&gt;": "&lt;text&gt;" }, one entry per shipped language.
///
/// Missing English shows the key with a warning. Missing translations fall back to English, with
/// one warning per key and language per session.
///
/// The current language is read from the game's LocalizationManager; without one, English is used.
/// </summary>
public static class ModStrings
{
    private const string FallbackLanguage = "english";

    private static ManualLogSource _log;
    private static string _prefix;
    private static Dictionary<string, Dictionary<string, string>> _table;
    /// <summary>
    /// Set after a failed load so that later calls return null at once instead of reading the
    /// resource again.
    /// </summary>
    private static bool _loadFailed;

    private static readonly Regex Placeholder = new Regex("\\{\\d+\\}");

    public static void Init(ManualLogSource log, string logPrefix)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _prefix = logPrefix ?? throw new ArgumentNullException(nameof(logPrefix));
    }

    public static string Get(string key) => Lookup(key);

    /// <param name="args">String.Format arguments for the text's indexed placeholders.</param>
    public static string Get(string key, params object[] args)
    {
        string text = Lookup(key);
        // Without arguments, the text is returned as it is, so literal braces in it never reach
        // string.Format.
        if (args == null || args.Length == 0)
            return text;
        try
        {
            // Example: "Moved {0} of {1}" with (3, 5) gives "Moved 3 of 5"; text with {2} but only
            // two arguments throws FormatException.
            return string.Format(text, args);
        }
        catch (FormatException ex)
        {
            // Unlike missing text, a bad placeholder is warned about on every call, not once.
            _log.LogWarning($"{_prefix} '{key}' has a bad placeholder: {ex.Message}");
            return text;
        }
    }

    private static string Lookup(string key)
    {
        // Without Init there is no log to warn through, so this fails loudly.
        if (_log == null)
            throw new InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");

        Dictionary<string, Dictionary<string, string>> table = Table();
        if (table == null)
            return key;
        // A missing key, an entry without an english field, and an empty english text all show the
        // key.
        if (!table.TryGetValue(key, out Dictionary<string, string> translations) ||
            !translations.TryGetValue(FallbackLanguage, out string english) || string.IsNullOrEmpty(english))
        {
            // The warning id is the bare key here and key/language below, so the two kinds of
            // warning never suppress each other.
            WarnOnce(key, $"'{key}' has no english text; showing the key");
            return key;
        }

        string language = CurrentLanguage();
        // An empty translation counts as missing and falls through to English.
        if (translations.TryGetValue(language, out string translated) && !string.IsNullOrEmpty(translated))
            return translated;

        WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
        return english;
    }

    private static string CurrentLanguage()
    {
        LocalizationManager manager = LocalizationManager.Instance;
        // With no LocalizationManager, English is used, which always matches the required english
        // field.
        return manager == null ? FallbackLanguage : Name(manager.SystemLanguage);
    }

    /// <summary>The table's language key for a game language: English maps to the fallback key,
    /// every other language to its enum name.</summary>
    private static string Name(Language language) => language switch
        {
            Language.english => FallbackLanguage,
            _ => language.ToString()
        };

    /// <summary>
    /// Shared by every key for the whole session; nothing clears it.
    /// </summary>
    private static readonly HashSet<string> _warned = new HashSet<string>();

    private static void WarnOnce(string id, string message)
    {
        if (_warned.Add(id))
            _log.LogWarning($"{_prefix} {message}");
    }

    private static Dictionary<string, Dictionary<string, string>> Table()
    {
        // Returns the cached table, or null once loading has failed; Lookup then shows keys.
        if (_table != null || _loadFailed)
            return _table;
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The resource name is the assembly name plus ".Strings.json", so an assembly named Foo
        // looks for "Foo.Strings.json".
        string resource = assembly.GetName().Name + ".Strings.json";
        try
        {
            using Stream stream = assembly.GetManifestResourceStream(resource);
            if (stream == null)
                throw new InvalidOperationException($"the embedded resource '{resource}' is missing");
            using StreamReader reader = new StreamReader(stream);
            _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            // Marks the failure so later calls skip loading and show keys without logging again.
            _loadFailed = true;
            _log.LogError($"{_prefix} the string table could not be read, every string shows its key: {ex}");
        }
        return _table;
    }
}
