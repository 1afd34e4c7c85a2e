using System.Globalization;
using System.Xml.Linq;

namespace TokenVault.Connectors;

/// <summary>
/// A connector's texts, read from glossary.xml in its data folder, in the client library's
/// glossary format:
/// &lt;glossary&gt;&lt;string id="ClientID"&gt;&lt;entry lang="en" value="Client ID" /&gt;&lt;/string&gt;…&lt;/glossary&gt;
/// The text is the one in the current UI language, else English, else the key itself.
/// </summary>
public class PluginGlossary
{
    private readonly Dictionary<string, Dictionary<string, string>> entries = new(StringComparer.OrdinalIgnoreCase);

    public PluginGlossary(string? dataFolder)
    {
        var file = dataFolder == null ? null : Path.Combine(dataFolder, "glossary.xml");
        if (file == null || !File.Exists(file))
            return;

        foreach (var stringElem in XElement.Load(file).Descendants("string"))
        {
            foreach (var entryElem in stringElem.Descendants("entry"))
            {
                var lang = (string?)entryElem.Attribute("lang") ?? throw new InvalidDataException($"{file}: an entry has no 'lang' attribute.");
                if (!entries.TryGetValue(lang, out var texts))
                    entries[lang] = texts = new Dictionary<string, string>();
                texts[(string?)stringElem.Attribute("id") ?? throw new InvalidDataException($"{file}: a string has no 'id' attribute.")] =
                    (string?)entryElem.Attribute("value") ?? throw new InvalidDataException($"{file}: an entry has no 'value' attribute.");
            }
        }
    }

    public string this[string key]
    {
        get
        {
            foreach (var lang in new[] { CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en" })
            {
                if (entries.TryGetValue(lang, out var texts) && texts.TryGetValue(key, out var text))
                    return text;
            }
            return key;
        }
    }
}
