/*
 * Moves the player's piece one cell per arrow key on the shared Map. A step onto a beast or super
 * beast removes the fighter. A step toward a wall first asks that wall to move the same way, and
 * the fighter enters the cell only if it is then empty. With Shift held, the wall that was
 * directly behind the fighter is also asked to move in the step direction, so it follows like a
 * pulled block. Occupancy comes from the map grid, so Render is called after each step.
 */
using System.Windows.Input;

namespace NordeRia
{
    public class Fighter
    {
        public const char Display = '•';
        private Map _Map;

        public Fighter(Map Map, Coordinate Coordinate)
        {
            _Map = Map;
            this.Coordinate = Coordinate;
        }

        public Coordinate Coordinate { get; set; }

        public void Move(Key Direction)
        {
            // Shift is read from the live keyboard state at the time of the move, not from the key
            // event.
            bool bPull = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (Direction == Key.Left && Coordinate.X > 0)
            {
                // Walking into a beast loses the round: Map.Fighter becomes null, which the
                // window's Render reports, and nothing else happens.
                if (_Map.IsPositionBeast(Coordinate.X - 1, Coordinate.Y) || _Map.IsPositionSuperBeast(Coordinate.X - 1, Coordinate.Y))
                {
                    _Map.Fighter = null;
                    _Map.Render();
                    return;
                }
                // The wall is pushed first so that, if it slid, the cell it left is empty for the
                // check below.
                if (_Map.IsPositionWall(Coordinate.X - 1, Coordinate.Y))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X - 1, Coordinate.Y);
                    if (wall != null)
                        wall.Move(Direction);
                }
                // Only an empty cell is entered, so a wall that stayed put keeps the fighter in
                // place.
                if (_Map.IsPositionFree(Coordinate.X - 1, Coordinate.Y))
                {
                    Coordinate.X -= 1;
                    // Render refreshes the grid so the pull check below sees the fighter's new
                    // position.
                    _Map.Render();
                }

                // After a left step from X=10 to 9, X+2 is 11, the cell directly behind the
                // fighter before it moved. When X+2 equals Width, IsPositionWall's bounds check
                // returns false.
                if (bPull && Coordinate.X + 2 <= _Map.Width && _Map.IsPositionWall(Coordinate.X + 2, Coordinate.Y))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X + 2, Coordinate.Y);
                    if (wall != null)
                        wall.Move(Direction);
                }
            }
            else if (Direction == Key.Right && Coordinate.X < _Map.Width - 1)
            {
                // The right, up and down branches follow the same order: beast check, push, step,
                // pull.
                if (_Map.IsPositionBeast(Coordinate.X + 1, Coordinate.Y) || _Map.IsPositionSuperBeast(Coordinate.X + 1, Coordinate.Y))
                {
                    _Map.Fighter = null;
                    _Map.Render();
                    return;
                }
                if (_Map.IsPositionWall(Coordinate.X + 1, Coordinate.Y))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X + 1, Coordinate.Y);
                    if (wall != null)
                        wall.Move(Direction);
                }
                if (_Map.IsPositionFree(Coordinate.X + 1, Coordinate.Y))
                {
                    Coordinate.X += 1;
                    _Map.Render();
                }

                // Here the pulled wall is at X-2, on the left, and it is asked to move right.
                if (bPull && Coordinate.X - 2 >= 0 && _Map.IsPositionWall(Coordinate.X - 2, Coordinate.Y))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X - 2, Coordinate.Y);
                    if (wall != null)
                        wall.Move(Direction);
                }
            }
            else if (Direction == Key.Up && Coordinate.Y > 0)
            {
                if (_Map.IsPositionBeast(Coordinate.X, Coordinate.Y - 1) || _Map.IsPositionSuperBeast(Coordinate.X, Coordinate.Y - 1))
                {
                    _Map.Fighter = null;
                    _Map.Render();
                    return;
                }
                if (_Map.IsPositionWall(Coordinate.X, Coordinate.Y - 1))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X, Coordinate.Y - 1);
                    if (wall != null)
                        wall.Move(Direction);
                }
                if (_Map.IsPositionFree(Coordinate.X, Coordinate.Y - 1))
                {
                    Coordinate.Y -= 1;
                    _Map.Render();
                }

                if (bPull && Coordinate.Y + 2 <= _Map.Height && _Map.IsPositionWall(Coordinate.X, Coordinate.Y + 2))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X, Coordinate.Y + 2);
                    if (wall != null)
                        wall.Move(Direction);
                }
            }
            else if (Direction == Key.Down && Coordinate.Y < _Map.Height - 1)
            {
                if (_Map.IsPositionBeast(Coordinate.X, Coordinate.Y + 1) || _Map.IsPositionSuperBeast(Coordinate.X, Coordinate.Y + 1))
                {
                    _Map.Fighter = null;
                    _Map.Render();
                    return;
                }
                if (_Map.IsPositionWall(Coordinate.X, Coordinate.Y + 1))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X, Coordinate.Y + 1);
                    if (wall != null)
                        wall.Move(Direction);
                }
                if (_Map.IsPositionFree(Coordinate.X, Coordinate.Y + 1))
                {
                    Coordinate.Y += 1;
                    _Map.Render();
                }

                if (bPull && Coordinate.Y - 2 >= 0 && _Map.IsPositionWall(Coordinate.X, Coordinate.Y - 2))
                {
                    Wall wall = _Map.GetWallAtPosition(Coordinate.X, Coordinate.Y - 2);
                    if (wall != null)
                        wall.Move(Direction);
                }
            }
        }


    }
}
