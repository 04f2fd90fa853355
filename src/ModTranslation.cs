using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CustomPipes;

/// <summary>
/// The mod's own translations: Translations/&lt;UI culture&gt;.json beside the mod's DLL, one flat
/// JSON object from the English text to its translation.
/// </summary>
public static class ModTranslation
{
	private static Dictionary<string, string> s_translations = new();

	/// <summary>
	/// Loads the translations of the current UI language, replacing what was loaded before. No file
	/// for that language means no translations; a malformed file throws and leaves none.
	/// </summary>
	public static void Initialize(string modDirectory)
	{
		s_translations = new Dictionary<string, string>();
		string path = Path.Combine(modDirectory, "Translations", CultureInfo.CurrentUICulture.Name + ".json");
		if (File.Exists(path))
		{
			s_translations = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
		}
	}

	/// <summary>
	/// The translation of an English text, else the English text itself.
	/// </summary>
	public static string Get(string english)
	{
		return s_translations.TryGetValue(english, out string translated) ? translated : english;
	}
}
