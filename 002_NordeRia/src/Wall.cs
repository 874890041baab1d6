/*
 * A wall block on a Map, drawn with the Display character, that the player can slide and use to
 * crush beasts. Move takes an arrow key and does nothing at the map edge in that direction.
 * Otherwise, a beast in the next cell dies when the cell beyond it is off the map or holds another
 * wall, and the wall takes its place; a cell that IsPositionFree accepts is simply entered. Every
 * move re-renders the map, and Remove rebuilds the map's Walls array without this wall.
 */
using System.Windows.Input;

namespace NordeRia {
	public class Wall {
		#region Fields

		public const char Display = '░';

		private Map _Map;

		#endregion

		#region Properties

		public Coordinate Coordinate { get; set; }

		#endregion

		#region Constructors

		public Wall(Map Map, Coordinate Coordinate) {
			this._Map = Map;
			this.Coordinate = Coordinate;
		}

		#endregion

		#region Methods

		public void Remove() {
			// The new array is one shorter, so this wall must appear in Walls exactly once; walls
			// are compared by reference.
			var walls = new Wall[this._Map.Walls.Length - 1];
			var index = 0;
			for (var i = 0; i < this._Map.Walls.Length; i++) {
				if (this._Map.Walls[i] != this) {
					walls[index] = this._Map.Walls[i];
					index++;
				}
			}

			this._Map.Walls = walls;
		}

		public void Move(Key Direction) {
			if (Direction == Key.Left && this.Coordinate.X > 0) {
				// Example: a wall at X=1 moves left with a beast at X=0; X-2 is -1, which is off
				// the map, so the beast dies and the wall moves to X=0.
				if (this._Map.IsPositionBeast(this.Coordinate.X - 1, this.Coordinate.Y))
					if (this.Coordinate.X - 2 < 0 || this._Map.IsPositionWall(this.Coordinate.X - 2, this.Coordinate.Y)) {
						this._Map.GetBeastAtPosition(this.Coordinate.X - 1, this.Coordinate.Y).Die();
						this.Coordinate.X--;
						this._Map.Render();
						return;
					}

				// If IsPositionFree refuses the cell, nothing changes and no render happens.
				if (this._Map.IsPositionFree(this.Coordinate.X - 1, this.Coordinate.Y)) {
					this.Coordinate.X--;
					this._Map.Render();
					return;
				}
			}

			if (Direction == Key.Right && this.Coordinate.X < this._Map.Width - 1) {
				if (this._Map.IsPositionBeast(this.Coordinate.X + 1, this.Coordinate.Y))
					if (this.Coordinate.X + 2 >= this._Map.Width || this._Map.IsPositionWall(this.Coordinate.X + 2, this.Coordinate.Y)) {
						this._Map.GetBeastAtPosition(this.Coordinate.X + 1, this.Coordinate.Y).Die();
						this.Coordinate.X++;
						this._Map.Render();
						return;
					}

				if (this._Map.IsPositionFree(this.Coordinate.X + 1, this.Coordinate.Y)) {
					this.Coordinate.X++;
					this._Map.Render();
					return;
				}
			}

			if (Direction == Key.Up && this.Coordinate.Y > 0) {
				if (this._Map.IsPositionBeast(this.Coordinate.X, this.Coordinate.Y - 1))
					if (this.Coordinate.Y - 2 < 0 || this._Map.IsPositionWall(this.Coordinate.X, this.Coordinate.Y - 2)) {
						this._Map.GetBeastAtPosition(this.Coordinate.X, this.Coordinate.Y - 1).Die();
						this.Coordinate.Y--;
						this._Map.Render();
						return;
					}

				if (this._Map.IsPositionFree(this.Coordinate.X, this.Coordinate.Y - 1)) {
					this.Coordinate.Y--;
					this._Map.Render();
					return;
				}
			}

			if (Direction == Key.Down && this.Coordinate.Y < this._Map.Height - 1) {
				if (this._Map.IsPositionBeast(this.Coordinate.X, this.Coordinate.Y + 1))
					if (this.Coordinate.Y + 2 >= this._Map.Height || this._Map.IsPositionWall(this.Coordinate.X, this.Coordinate.Y + 2)) {
						this._Map.GetBeastAtPosition(this.Coordinate.X, this.Coordinate.Y + 1).Die();
						this.Coordinate.Y++;
						this._Map.Render();
						return;
					}

				if (this._Map.IsPositionFree(this.Coordinate.X, this.Coordinate.Y + 1)) {
					this.Coordinate.Y++;
					this._Map.Render();
				}
			}
		}

		#endregion
	}
}
