/*
 * Shared layout constants: one corner radius and four spacing steps, largest to smallest.
 */
namespace TorleVex.Helpers
{
    public static class Dim
    {
        public const double RadiusM = 10;
        public const double SpacingXL = 32;
        public const double SpacingL = 24;
        public const double SpacingM = 16;
        public const double SpacingS = 8;
    }
}
