using System.Linq;

internal static class TextHelper
{
	/// <summary>
	/// The text repeated count times.
	/// </summary>
	internal static string Repeat(string text, int count)
	{
		return string.Concat(Enumerable.Repeat(text, count));
	}
}
