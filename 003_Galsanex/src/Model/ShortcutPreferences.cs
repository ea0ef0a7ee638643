/*
 * Holds JSON-persisted shortcut lists per project id, plus a collapse flag and coach-seen flags.
 * Deserialize returns a fresh default for an empty string, a JSON null or malformed JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Galsanex.Model;

public record ShortcutPreferences
{
	public Dictionary<string, ShortcutEntry[]> ShortcutsByProjectId { get; init; }

	public bool Collapsed { get; init; }

	public bool SeenQuickCaptureCoach { get; init; }

	public bool SeenNotQuickCapturableCoach { get; init; }

	public bool SeenNoGpsCoach { get; init; }

	public ShortcutPreferences()
	{
		// New instances, including the default, start with an empty dictionary; JSON without this
		// key keeps it.
		ShortcutsByProjectId = new Dictionary<string, ShortcutEntry[]>();
	}

	public static ShortcutPreferences Deserialize(string serialized)
	{
		if (string.IsNullOrEmpty(serialized))
		{
			return GetDefault();
		}
		try
		{
			return JsonConvert.DeserializeObject<ShortcutPreferences>(serialized) ?? GetDefault();
		}
		catch (JsonException)
		{
			return GetDefault();
		}
	}

	public string Serialize()
	{
		return JsonConvert.SerializeObject(this);
	}

	public static ShortcutPreferences GetDefault()
	{
		return new ShortcutPreferences();
	}
}
