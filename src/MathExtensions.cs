/// <summary>
/// Bounds value to the inclusive range; 15.Clamp(0, 10) gives 10.
/// </summary>
internal static class MathExtensions
{
    public static int Clamp(this int value, int minimum, int maximum) {
        if (value >= minimum & value <= maximum)
            return value;
        return value < minimum ? minimum : maximum;
    }
}
