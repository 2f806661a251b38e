/*
 * Pins the small helper extensions: Clamp, TryGetOrDefault, FirstMatchOrDefault, StartsWith,
 * ContainsItem, the range checks and the base64 helpers. It also checks MemoryGuard's single
 * retry, deep copies of Model and Metadata, and Node's counting and child lookup.
 */
using Xunit;
using Zalletia.ExtraTools;

namespace SceneFiles.Tests;

public class UtilityTests
{
	/// <summary>
	/// An empty subclass lets the abstract KeyBase be created with a string in ahc.
	/// </summary>
	private sealed class Keyed : KeyBase<string>
	{
	}

	[Fact]
	public void SmallHelpersFollowTheirRules()
	{
		Assert.Equal(5, 5.Clamp(1, 9));
		Assert.Equal(1, (-3).Clamp(1, 9));
		Assert.Equal(9, 12.Clamp(1, 9));

		IReadOnlyDictionary<string, int> dict = new Dictionary<string, int> { ["a"] = 1 };
		Assert.Equal(1, dict.TryGetOrDefault("a"));
		Assert.Equal(0, dict.TryGetOrDefault("b"));
		Assert.Throws<ArgumentNullException>(() => dict.TryGetOrDefault(null));
		Assert.Throws<ArgumentNullException>(() => ((IReadOnlyDictionary<string, int>)null).TryGetOrDefault("a"));

		Keyed first = new Keyed { ahc = "x" }, nameless = new Keyed();
		Keyed[] keyed = { first, nameless, new Keyed { ahc = "x" } };
		Assert.Same(first, keyed.FirstMatchOrDefault("x"));
		// A null key matches the entry whose ahc was never set, so null compares like any other
		// value.
		Assert.Same(nameless, keyed.FirstMatchOrDefault<Keyed, string>(null));
		Assert.Null(keyed.FirstMatchOrDefault("y"));
		Assert.Throws<ArgumentNullException>(() => ((Keyed[])null).FirstMatchOrDefault("x"));

		byte[] bytes = { 1, 2, 3 };
		Assert.True(bytes.StartsWith(1, 2));
		// An empty prefix matches.
		Assert.True(bytes.StartsWith());
		Assert.False(bytes.StartsWith(1, 3));
		// A prefix longer than the array gives false rather than an exception.
		Assert.False(bytes.StartsWith(1, 2, 3, 4));
		Assert.True(bytes.ContainsItem((byte)3));
		Assert.False(bytes.ContainsItem((byte)4));

		Assert.True(2.IsAtMostTwo());
		Assert.False((-1).IsAtMostTwo());
		// As a byte, 3 fails the same bound that ints do.
		Assert.False(((byte)3).IsAtMostTwo());
		Assert.True(3.IsOneToThree());
		// 3 is inside the range and 0 is outside it.
		Assert.False(0.IsOneToThree());
	}

	[Fact]
	public void Base64EncodesWithoutPaddingAndDecodesPaddedText()
	{
		Assert.Equal("AQID", new byte[] { 1, 2, 3 }.EncodeBase64());
		// One byte encodes as 'AQ' with the '=' padding dropped, while decoding accepts the padded
		// form.
		Assert.Equal("AQ", new byte[] { 1 }.EncodeBase64());
		Assert.Equal(new byte[] { 1 }, "AQ==".DecodeBase64());
		// Blank text and text that is not base64 both decode to null rather than throwing.
		Assert.Null(" ".DecodeBase64());
		Assert.Null("***=".DecodeBase64());
		Assert.Null(((byte[])null).EncodeBase64());
	}

	[Fact]
	public void MemoryGuardRetriesOnceAfterACollection()
	{
		// The byte limit is 0; these tests only exercise the retry.
		MemoryGuard guard = MemoryGuard.CreateForBytes(0);
		int calls = 0;

		// The first call throws, and the retry returns calls, which is then 2.
		Assert.Equal(2, guard.InvokeWithRetry(() => ++calls == 1 ? throw new InsufficientMemoryException() : calls));
		calls = 0;
		Assert.Throws<InsufficientMemoryException>(() => guard.InvokeWithRetry<int>(() => ++calls > 0 ? throw new InsufficientMemoryException() : 0));
		// A second failure is rethrown after exactly two calls, one try and one retry.
		Assert.Equal(2, calls);
	}

	[Fact]
	public void CopiesAreDeepAndNodesCountTheirParts()
	{
		Model model = Scenes.Build().GetModel(0);
		Model copy = model.DeepCopy();
		copy.Channels[0].Keys[0] = 99;
		copy.Attributes[0].Name = "other";
		// The original still equals a fresh build after its copy was changed, so the nested arrays
		// and attributes are not shared.
		Assert.Equivalent(Scenes.Build().GetModel(0), model, strict: true);
		Assert.Equal(model.Channels[0].Values, copy.Channels[0].Values);
		// The copy's Values array is equal in content but a separate object.
		Assert.NotSame(model.Channels[0].Values, copy.Channels[0].Values);

		Metadata metadata = new Metadata { Key = "k", IsEnabled = true, Length = 4 };
		Assert.Equivalent(metadata, metadata.DeepCopy(), strict: true);

		Node root = Scenes.Build().Root;
		// Counts cover the whole subtree: three meshes with one vertex each give 3 vertices, and
		// each three-index list is one triangle, giving 3 triangles.
		Assert.Equal(3, root.VertexCount);
		Assert.Equal(3, root.TriangleCount);
		Assert.Equal("door", root.FindChild("body").FindChild("door").Name);
		// FindChild looks only at direct children, and skin has none.
		Assert.Null(root.Children[1].FindChild("door"));
	}
}
