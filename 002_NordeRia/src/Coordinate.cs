/*
 * Mutable grid position; beasts and the fighter change X and Y in place.
 */
namespace NordeRia
{
    public class Coordinate
    {
        public Coordinate(int X, int Y)
        {
            this.X = X;
            this.Y = Y;
        }

        public int X;
        public int Y;
    }
}
