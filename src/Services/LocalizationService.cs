/*
 * Keeps the active interface translations, loaded as a flat JSON string map from a resource
 * embedded in the executing assembly. The constructor loads a default language, LoadLanguage
 * replaces the map, and GetString reads whichever map is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Resources;

namespace Alretix.Updater.Services;

public class LocalizationService
{
    string _currentLanguage = StringTable.GetString166();
    Dictionary<string, string>? _translations;

    public event Action? LanguageChanged;

    public string CurrentLanguage
    {
        get => _currentLanguage;
        private set => _currentLanguage = value;
    }

    public LocalizationService()
    {
        LoadLanguage(StringTable.GetString166());
    }

    public void LoadLanguage(string cultureCode)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // An unknown culture code finds no stream, which leaves the language and map unchanged
            // and raises no event.
            var resourceName = StringTable.GetString375() + cultureCode + StringTable.GetString376();

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var json = reader.ReadToEnd();
                        _translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                        // The language and event change only after deserialisation succeeds.
                        CurrentLanguage = cultureCode;
                        LanguageChanged?.Invoke();
                        return;
                    }
                }
            }
        }
        catch (Exception)
        {
            // A failed load keeps any existing map and substitutes an empty one only when none
            // exists.
            if (_translations == null) _translations = new Dictionary<string, string>();
        }
    }

    public string GetString(string key)
    {
        if (_translations != null && _translations.TryGetValue(key, out var value))
            return value;

        // A missing key returns the key itself rather than throwing.
        return key;
    }
}
