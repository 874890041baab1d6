/*
 * Holds the game state: the beast and wall arrays, the fighter (null once lost) and a 71 by 31
 * character grid. All occupancy questions are answered from that grid. The constructor places
 * border walls, random inner walls, beasts and the fighter, writing each into the grid at once so
 * GetRandomOpenPosition skips taken cells. Render rebuilds the grid from object positions and
 * returns it as text. The IsPosition methods see only the last rebuild, so movers call Render
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NordeRia
{
    public class Map
    {
        public Beast[] Beasts;
        public Fighter Fighter;
        public Wall[] Walls;

        //Grid
        public int Width = 71;
        public int Height = 31;
        /// <summary>
        /// Indexed as _Grid[y][x]; it is refreshed only by the constructor and by Render.
        /// </summary>
        private char[][] _Grid;
        private Random _Random = new Random();

        public Map(int BeastCount, int WallCount)
        {
            this.Beasts = new Beast[BeastCount];
            _Grid = new char[Height][];

            for (int j = 0; j < Height; j++)
            {
                _Grid[j] = new char[Width];
                for (int i = 0; i < Width; i++)
                {
                    _Grid[j][i] = ' ';
                }
            }

            //Create walls around the grid
            this.Walls = new Wall[WallCount + (Width*2) + ((Height-2) * 2)];
            // The array size adds the border: 71*2 + 29*2 = 200 edge cells, so with 200 inner
            // walls it holds 400, and wallCounter reaches 200 after the border loop.
            int wallCounter = 0;

            for (int j = 0; j < Height; j++)
            {
                for (int i = 0; i < Width; i++)
                {
                    // Corner cells match this test only once, which gives exactly the 200 border
                    // cells counted above.
                    if (j == 0 || i == 0 || j == Height - 1 || i == Width - 1)
                    {
                        _Grid[j][i] = Wall.Display;
                        Walls[wallCounter] = new Wall(this, new Coordinate(i, j));
                        //Make sure this is fresh
                        _Grid[Walls[wallCounter].Coordinate.Y][Walls[wallCounter].Coordinate.X] = Wall.Display;
                        wallCounter++;
                    }
                }
            }

            // Inner walls fill the remaining slots, each on a cell that is empty at that moment.
            for (int i = wallCounter; i < Walls.Length; i++)
            {
                Walls[i] = new Wall(this, GetRandomOpenPosition());
                //Make sure this is fresh
                _Grid[Walls[i].Coordinate.Y][Walls[i].Coordinate.X] = Wall.Display;
            }

            for (int i = 0; i < Beasts.Length; i++)
            {
                // Every third beast (indices 2, 5, 8, ...) is a super beast, so 5 beasts give 1
                // and 20 give 6.
                Beasts[i] = new Beast(this, GetRandomOpenPosition(), ((i + 1) % 3 == 0));
                //Make sure this is fresh
                _Grid[Beasts[i].Coordinate.Y][Beasts[i].Coordinate.X] =  Beasts[i].IsSuperBeast ? Beast.SuperBeastDisplay : Beast.Display;
            }

            this.Fighter = new Fighter(this, GetRandomOpenPosition());
            _Grid[this.Fighter.Coordinate.Y][this.Fighter.Coordinate.X] = Fighter.Display;
        }

        /// <summary>
        /// Draw order sets priority: beasts, then walls, then the fighter, so a later layer hides
        /// an earlier one on a shared cell.
        /// </summary>
        public string Render()
        {
            for (int j = 0; j < Height; j++)
            {
                _Grid[j] = new char[Width];
                for (int i = 0; i < Width; i++)
                {
                    _Grid[j][i] = ' ';
                }
            }

            for (int i = 0; i < Beasts.Length; i++)
            {
                _Grid[Beasts[i].Coordinate.Y][Beasts[i].Coordinate.X] = Beasts[i].IsSuperBeast ? Beast.SuperBeastDisplay : Beast.Display;
            }

            for (int i = 0; i < Walls.Length; i++)
            {
                _Grid[Walls[i].Coordinate.Y][Walls[i].Coordinate.X] = Wall.Display;
            }

            // With no fighter, its last cell stays blank.
            if (this.Fighter != null)
                _Grid[this.Fighter.Coordinate.Y][this.Fighter.Coordinate.X] = Fighter.Display;

            StringBuilder sb = new StringBuilder();
            for (int j = 0; j < Height; j++)
            {
                sb.AppendLine(string.Join(string.Empty, _Grid[j]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads Beasts and its Length on every pass, so when Die swaps in a new array the loop
        /// continues over it.
        /// </summary>
        public void Tick()
        {
            for (int i = 0; i < Beasts.Length; i++)
            {
                Beasts[i].Move();
            }
        }

        public bool IsPositionFree(int X, int Y)
        {
            // Only upper bounds are checked; callers keep X and Y at zero or above. Out of range
            // returns false.
            if (_Grid == null || Y >= _Grid.Length || _Grid[Y] == null || X >= _Grid[Y].Length)
                return false;

            return (_Grid[Y][X] == ' ');
        }


        public bool IsPositionWall(int X, int Y)
        {
            if (_Grid == null || Y >= _Grid.Length || _Grid[Y] == null || X >= _Grid[Y].Length)
                return false;

            return (_Grid[Y][X] == Wall.Display);
        }

        public bool IsPositionBeast(int X, int Y)
        {
            if (_Grid == null || Y >= _Grid.Length || _Grid[Y] == null || X >= _Grid[Y].Length)
                return false;

            return (_Grid[Y][X] == Beast.Display);
        }

        public bool IsPositionSuperBeast(int X, int Y)
        {
            if (_Grid == null || Y >= _Grid.Length || _Grid[Y] == null || X >= _Grid[Y].Length)
                return false;

            return (_Grid[Y][X] == Beast.SuperBeastDisplay);
        }

        public bool IsPositionFighter(int X, int Y)
        {
            // The guard is on the Fighter field, so this returns false once the fighter is gone,
            // even before Render clears its symbol.
            if (Fighter == null || Y >= _Grid.Length || _Grid[Y] == null || X >= _Grid[Y].Length)
                return false;

            return (_Grid[Y][X] == Fighter.Display);
        }

        /// <summary>
        /// Searches object coordinates rather than the grid and returns null when nothing matches.
        /// </summary>
        public Beast GetBeastAtPosition(int X, int Y)
        {
            for (int i = 0; i < Beasts.Length; i++)
            {
                if (Beasts[i].Coordinate.X == X && Beasts[i].Coordinate.Y == Y)
                    return Beasts[i];
            }
            return null;
        }

        /// <summary>
        /// Removes only the first wall found at that position and does nothing if there is none.
        /// </summary>
        public void RemoveWallAtPosition(int X, int Y)
        {
            for (int i = 0; i < Walls.Length; i++)
            {
                if (Walls[i].Coordinate.X == X && Walls[i].Coordinate.Y == Y)
                {
                    Walls[i].Remove();
                    return;
                }
            }
        }

        public Wall GetWallAtPosition(int X, int Y)
        {
            for (int i = 0; i < Walls.Length; i++)
            {
                if (Walls[i].Coordinate.X == X && Walls[i].Coordinate.Y == Y)
                    return Walls[i];
            }
            return null;
        }

        /// <summary>
        /// Retries random cells until one is blank in the grid and returns only after finding one.
        /// </summary>
        public Coordinate GetRandomOpenPosition()
        {
            int X;
            int Y;

            do
            {
                Y = _Random.Next(0, Height);
                X = _Random.Next(0, Width);
            } while (!IsPositionFree(X, Y));

            return new Coordinate(X, Y);
        }

    }
}
