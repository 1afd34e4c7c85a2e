/*
 * Looks up localized message text by language and message identifier, loading all translations
 * from XML on first use. GetString fills the shared dictionary once under a lock, then reads it
 * without locking. LoadGlossary prefers a glossary file beside the assembly and falls back to an
 * embedded resource, indexing entries by language, then by message identifier. A missing attribute
 * in the XML stops loading with an exception.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace TokenVaultClient
{
	/// <summary>
	/// Implements glossary for localized messages.
	/// </summary>
	public static class Glossary
	{
		/// <summary>
		/// Gets localized (language-specific) string.
		/// </summary>
		/// <param name="languageID">Two-letter ISO language code (e.g. "en", "de", ...).</param>
		/// <param name="stringID">String glossary entry identifier.</param>
		public static string GetString(string languageID, string stringID)
		{
			// The outer check skips the lock once loaded; the inner check stops two threads that
			// both saw null from loading twice.
			if (Glossary.glossary == null)
			{
				lock (Glossary.glossaryLock)
				{
					if (Glossary.glossary == null)
					{
						Glossary.glossary = Glossary.LoadGlossary(); // Lazy initialization must be protected from concurrency
					}
				}
			}

			var value = default(string);
			// Only a null language falls back to "en"; an unknown language or unknown identifier
			// returns stringID itself as the text.
			if (Glossary.glossary.TryGetValue(languageID ?? Glossary.DefaultLanguage, out var entries))
			{
				entries.TryGetValue(stringID, out value);
			}
			return value ?? stringID;
		}

		private static ConcurrentDictionary<string, ConcurrentDictionary<string, string>> LoadGlossary()
		{
			var glossaryXml = default(string);
			var assembly = typeof(Glossary).Assembly;
			// For an assembly at lib/Client.dll this gives lib/Client.glossary.xml.
			var xmlPath = Path.ChangeExtension(assembly.Location, "glossary.xml");
			if (File.Exists(xmlPath))
			{
				glossaryXml = File.ReadAllText(xmlPath);
			}
			else
			{
				using (var sr = new StreamReader(assembly.GetManifestResourceStream($"{nameof(TokenVaultClient)}.{nameof(TokenVaultClient)}.glossary.xml")))
				{
					glossaryXml = sr.ReadToEnd();
				}
			}
			var glossary = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
			foreach (var stringElem in XElement.Parse(glossaryXml).Descendants("string"))
			{
				var stringID = stringElem.GetAttribute("id");
				foreach (var entryElem in stringElem.Descendants("entry"))
				{
					var lang = entryElem.GetAttribute("lang");
					var translation = entryElem.GetAttribute("value");
					// If one language repeats a message identifier, TryAdd keeps the first
					// translation and ignores later ones.
					glossary
						.GetOrAdd(lang, key => new ConcurrentDictionary<string, string>())
						.TryAdd(stringID, translation);
				}
			}
			return glossary;
		}

		private static string GetAttribute(this XElement elem, string attributeName)
		{
			var value = elem.Attribute(attributeName)?.Value;
			if (value == null)
			{
				throw new InvalidOperationException($"Invalid glossary XML! The '{attributeName}' attribute is not defined in this element:\n{elem}");
			}
			return value;
		}

		private static readonly object glossaryLock = new object();
		private const string DefaultLanguage = "en";
		private static ConcurrentDictionary<string, ConcurrentDictionary<string, string>> glossary = null;
	}
}
