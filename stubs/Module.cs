// Stand-in for the obfuscator's hidden-string table (Module.dl/dm/dn/dp/dq): it decodes nothing.
// Every call answers the one placeholder "Header", which is also what SceneWriter writes when
// SceneWriter.Header is unset, so the scenes this project writes pass the reader's header check.
internal static class Module
{
	private const string Placeholder = "Header";

	internal static T dl<T>(uint id) => (T)(object)Placeholder;

	internal static T dm<T>(uint id) => (T)(object)Placeholder;

	internal static T dn<T>(uint id) => (T)(object)Placeholder;

	internal static T dp<T>(uint id) => (T)(object)Placeholder;

	internal static T dq<T>(uint id) => (T)(object)Placeholder;
}
