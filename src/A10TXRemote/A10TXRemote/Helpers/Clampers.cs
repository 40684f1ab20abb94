/*
 * Bounds a value to min..max: Clamp(12, 0, 10) gives 10, and Clamp(-3, 0, 10) gives 0.
 */
namespace A10TXRemote.Helpers
{
    public static class Clampers
    {
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }
}
