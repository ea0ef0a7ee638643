namespace Galsanex.ViewModel;

/// <summary>
/// Builds and parses synthetic column IDs for exploded repeating fields, format "{traitId}[{index}]".
/// </summary>
public static class ExplodedTraitColumnPath
{
	/// <summary>
	/// Character used to identify the opening of the index for a sub-path
	/// </summary>
	public const char OpeningDescriptor = '[';

	/// <summary>
	/// Character used to identify the closing of the index for a sub-path
	/// </summary>
	public const char ClosingDescriptor = ']';

	/// <summary>
	/// Gets the wide path used internally with Exploded columns
	/// </summary>
	/// <param name="traitId">The Trait Id</param>
	/// <param name="explodedIndex">The index of the exploded.</param>
	/// <returns>System.String.</returns>
	public static string ToPathId(string traitId, int? explodedIndex) =>
		$"{traitId}{OpeningDescriptor}{explodedIndex}{ClosingDescriptor}";

	/// <summary>
	/// Tries the parse.
	/// </summary>
	/// <param name="path">The path.</param>
	/// <param name="traitId">The trait identifier.</param>
	/// <param name="explodedIndex">Index of the exploded.</param>
	/// <returns><c>true</c> if the path holds a trait identifier and an index, <c>false</c> otherwise.</returns>
	public static bool TryParse(string path, out string? traitId, out int explodedIndex)
	{
		// Outputs are reset first so a false return always leaves traitId null and explodedIndex
		// 0.
		traitId = null;
		explodedIndex = 0;
		if (string.IsNullOrEmpty(path)) return false;
		if (!path.EndsWith(ClosingDescriptor)) return false;
		// The trait ID is the text before the first '[' and the index comes from the text after
		// the last one, so "plot[2]" yields "plot" and 2, while "plot" alone fails.
		var split = path.Split(OpeningDescriptor);
		if (split.Length < 2) return false;
		traitId = split.First();
		// Only trailing ']' characters are trimmed, so a path like "a[1]x]" leaves "1]x" and
		// int.TryParse rejects it.
		var indexText = split.Last().TrimEnd(ClosingDescriptor);
		return int.TryParse(indexText, out explodedIndex);
	}
}
