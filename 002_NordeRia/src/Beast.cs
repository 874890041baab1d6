/*
 * Runs one beast on the shared Map. Each Move call first attacks an orthogonally adjacent fighter.
 * If there is none, it checks whether all four sides are blocked and, if so, calls Die. Otherwise
 * it tries one random step. Occupancy is read from the map's character grid, which only changes
 * when Map.Render runs, so every step calls Render and later beasts in the same tick see the new
 * position. Die builds a new Map.Beasts array, either dropping an ordinary beast or replacing a
 * super beast with four ordinary ones after clearing walls around it.
 */
using System;

namespace NordeRia
{
    public class Beast
    {
        /// <summary>
        /// Map compares grid cells against these two symbols to tell ordinary and super beasts
        /// apart, so each must differ from the other and from the wall and fighter symbols.
        /// </summary>
        public const char Display = '◊';
        public const char SuperBeastDisplay = '♦';
        private Map _Map;
        private Random _Random;
        /// <summary>
        /// Counts Die calls that a super beast has survived; nothing in this class lowers it.
        /// </summary>
        private int _SuperBeastWaitDeath;

        public Beast(Map Map, Coordinate Coordinate, bool IsSuperBeast)
        {
            _Map = Map;
            this.Coordinate = Coordinate;
            this.IsSuperBeast = IsSuperBeast;
            // The seed mixes position with the current clock second, e.g. X=5, Y=7 at second 12
            // gives 5*12+7 = 67.
            _Random = new Random((this.Coordinate.X * DateTime.Now.Second) + this.Coordinate.Y);
        }

        public Coordinate Coordinate { get; set; }
        public bool IsSuperBeast { get; private set; }

        /// <summary>
        /// Called once per beast by Map.Tick; it takes at most one action and returns right after
        /// it.
        /// </summary>
        public void Move()
        {
            #region Go For Fighter
            // Attacking comes before anything random. Neighbours are tested left, right, up, down,
            // and the first one holding the fighter symbol is taken. Setting Map.Fighter to null
            // is what the window reports as a loss.
            if (Coordinate.X > 0 && _Map.IsPositionFighter(Coordinate.X - 1, Coordinate.Y))
            {
                _Map.Fighter = null;
                _Map.Render();
                Coordinate.X -= 1;
                return;
            }
            else if (Coordinate.X < _Map.Width-1 && _Map.IsPositionFighter(Coordinate.X + 1, Coordinate.Y))
            {
                _Map.Fighter = null;
                Coordinate.X += 1;
                _Map.Render();
                return;
            }
            else if (Coordinate.Y > 0 && _Map.IsPositionFighter(Coordinate.X, Coordinate.Y - 1))
            {
                _Map.Fighter = null;
                Coordinate.Y -= 1;
                _Map.Render();
                return;
            }
            else if (Coordinate.Y < _Map.Height-1 && _Map.IsPositionFighter(Coordinate.X, Coordinate.Y + 1))
            {
                _Map.Fighter = null;
                Coordinate.Y += 1;
                _Map.Render();
                return;
            }
            #endregion
            #region Check If Surrounded and Destroy Self
            // A side counts as blocked when it is the map edge or a cell that is neither empty nor
            // the fighter, meaning a wall or another beast. Example: walls left and right, a beast
            // above and a wall below block all four sides, so Die runs.
            if( (Coordinate.X == 0 || (!_Map.IsPositionFree(Coordinate.X - 1, Coordinate.Y) &&  !_Map.IsPositionFighter(Coordinate.X - 1, Coordinate.Y)))
                &&  (Coordinate.X == _Map.Width - 1 || (!_Map.IsPositionFree(Coordinate.X + 1, Coordinate.Y) && !_Map.IsPositionFighter(Coordinate.X + 1, Coordinate.Y)))
                &&  (Coordinate.Y == 0 || (!_Map.IsPositionFree(Coordinate.X, Coordinate.Y - 1) && !_Map.IsPositionFighter(Coordinate.X, Coordinate.Y - 1)))
                &&  (Coordinate.Y == _Map.Height - 1 || (!_Map.IsPositionFree(Coordinate.X, Coordinate.Y + 1) && !_Map.IsPositionFighter(Coordinate.X, Coordinate.Y + 1)))
                && _Map.Beasts.Length != 0)
            {
                Die();
                return;
            }
            #endregion
            #region Choose Random Direction
            // Next(0,6) yields 0 to 5, but only 0 to 3 name a direction, so values 4 and 5 leave
            // the beast in place. A chosen direction that is off the map or occupied also leaves
            // it still.
            int choose = _Random.Next(0,6);

            if (choose == 0 && Coordinate.X > 0 && (_Map.IsPositionFree(Coordinate.X - 1, Coordinate.Y) || _Map.IsPositionFighter(this.Coordinate.X - 1, this.Coordinate.Y)))
            {
                // Stepping onto the fighter's cell also removes the fighter.
                if (_Map.IsPositionFighter(this.Coordinate.X - 1, this.Coordinate.Y))
                    _Map.Fighter = null;
                Coordinate.X -= 1;
                _Map.Render();
                return;
            }
            else if (choose == 1 && Coordinate.X < _Map.Width - 1 && (_Map.IsPositionFree(Coordinate.X + 1, Coordinate.Y) || _Map.IsPositionFighter(this.Coordinate.X + 1, this.Coordinate.Y)))
            {
                if (_Map.IsPositionFighter(this.Coordinate.X + 1, this.Coordinate.Y))
                    _Map.Fighter = null;
                Coordinate.X += 1;
                _Map.Render();
                return;
            }
            else if (choose == 2 && Coordinate.Y > 0 && (_Map.IsPositionFree(Coordinate.X, Coordinate.Y - 1) || _Map.IsPositionFighter(this.Coordinate.X, this.Coordinate.Y - 1)))
            {
                if (_Map.IsPositionFighter(this.Coordinate.X, this.Coordinate.Y - 1))
                    _Map.Fighter = null;
                Coordinate.Y -= 1;
                _Map.Render();
                return;
            }
            else if (choose == 3 && Coordinate.Y < _Map.Height - 1 && (_Map.IsPositionFree(Coordinate.X, Coordinate.Y + 1) || _Map.IsPositionFighter(this.Coordinate.X, this.Coordinate.Y + 1)))
            {
                if (_Map.IsPositionFighter(this.Coordinate.X, this.Coordinate.Y + 1))
                    _Map.Fighter = null;
                Coordinate.Y += 1;
                _Map.Render();
                return;
            }
            #endregion
        }

        /// <summary>
        /// Ordinary beasts are removed at once. A super beast absorbs three calls (counter 0→1→2→3,
        /// each returning early), and only the fourth call splits it.
        /// </summary>
        public void Die()
        {
            if (IsSuperBeast)
            {
                if (_SuperBeastWaitDeath < 3)
                {
                    _SuperBeastWaitDeath++;
                    return;
                }


                // Length+3 because the one dying entry is replaced by four new ones, e.g. 5 beasts
                // become 8.
                Beast[] NewBeasts = new Beast[_Map.Beasts.Length+3];
                int newBeastCounter = 0;

                for (int i = 0; i < _Map.Beasts.Length; i++)
                {
                    if (_Map.Beasts[i] != this)
                    {
                        NewBeasts[newBeastCounter++] = _Map.Beasts[i];
                    }
                    else
                    {
                        // Math.Max and Math.Min clamp each neighbour position to the grid. The
                        // walls there are removed before the new beasts are placed on those cells.
                        _Map.RemoveWallAtPosition(Math.Max(0, Coordinate.X - 1), Coordinate.Y);
                        _Map.RemoveWallAtPosition(Math.Min(_Map.Width - 1, Coordinate.X + 1), Coordinate.Y);
                        _Map.RemoveWallAtPosition(Coordinate.X, Math.Max(0, Coordinate.Y - 1));
                        _Map.RemoveWallAtPosition(Coordinate.X, Math.Min(_Map.Height - 1, Coordinate.Y + 1));

                        // The four offspring are ordinary beasts (false), so when surrounded later
                        // they die outright.
                        NewBeasts[newBeastCounter++] = new Beast(_Map, new Coordinate(Math.Max(0, Coordinate.X - 1), Coordinate.Y), false);
                        NewBeasts[newBeastCounter++] = new Beast(_Map, new Coordinate(Math.Min(_Map.Width - 1, Coordinate.X + 1), Coordinate.Y), false);
                        NewBeasts[newBeastCounter++] = new Beast(_Map, new Coordinate(Coordinate.X, Math.Max(0, Coordinate.Y - 1)), false);
                        NewBeasts[newBeastCounter++] = new Beast(_Map, new Coordinate(Coordinate.X, Math.Min(_Map.Height - 1, Coordinate.Y + 1)), false);
                    }
                }
                // Map.Tick reads Beasts on every pass, so after this swap its loop runs over the
                // new array.
                _Map.Beasts = NewBeasts;

            }
            else
            {
                // One slot shorter. The loop copies every other beast in order, dropping only this
                // one.
                Beast[] NewBeasts = new Beast[_Map.Beasts.Length-1];
                int newBeastCounter = 0;

                for (int i = 0; i < _Map.Beasts.Length; i++)
                {
                    if (_Map.Beasts[i] != this)
                    {
                        NewBeasts[newBeastCounter] = _Map.Beasts[i];
                        newBeastCounter += 1;
                    }
                }
                _Map.Beasts = NewBeasts;
            }
            // Redraws the grid so later occupancy checks see the removed or added beasts.
            _Map.Render();
        }
    }
}
