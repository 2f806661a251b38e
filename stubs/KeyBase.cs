// Stand-in for KeyBase<T> of the maker's other library (Zalletia.ExtraTools), which is not served:
// a base class whose ahc holds the key that SequenceExtensions.FirstMatchOrDefault compares.
namespace Zalletia.ExtraTools
{
	internal abstract class KeyBase<T>
	{
		public T ahc;
	}
}
