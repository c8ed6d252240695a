using System;
using System.Collections.Generic;
namespace calnoTro
{
	/// <summary>
	/// Connected-component labelling on a width x height grid. Cells join an area through their
	/// four direct neighbours (left, right, up, down) when both are included and the connection
	/// predicate holds between them.
	/// </summary>
	public sealed class ConnectedAreas2d
	{
		/// <summary>
		/// One connected area of the last calculation; its points are a slice of the shared buffer.
		/// </summary>
		public sealed class Area
		{
			internal readonly ConnectedAreas2d Owner;
			internal readonly int Generation;
			internal readonly int Start;
			public int Size
			{
				get;
				internal set;
			}
			internal Area(ConnectedAreas2d owner, int generation, int start)
			{
				this.Owner = owner;
				this.Generation = generation;
				this.Start = start;
			}
		}
		private readonly int width;
		private readonly int height;
		// Per cell: whether include accepted it, and whether it has been put into an area, in the
		// current calculation.
		private readonly bool[] included;
		private readonly bool[] visited;
		// Cell indices (x + y * width) grouped by area, in flood-fill order.
		private readonly int[] cells;
		private readonly List<ConnectedAreas2d.Area> areas;
		private int generation;
		public IReadOnlyList<ConnectedAreas2d.Area> Areas
		{
			get
			{
				return this.areas;
			}
		}
		public ConnectedAreas2d(int width, int height)
		{
			if (width < 1)
			{
				throw new ArgumentOutOfRangeException("width");
			}
			if (height < 1)
			{
				throw new ArgumentOutOfRangeException("height");
			}
			this.width = width;
			this.height = height;
			this.included = new bool[width * height];
			this.visited = new bool[width * height];
			this.cells = new int[width * height];
			this.areas = new List<ConnectedAreas2d.Area>();
		}
		/// <summary>
		/// Replaces Areas with the areas of the current grid. include decides which cells take
		/// part at all; connected(a, b) is asked for each included neighbour b of a cell a already
		/// in an area, so it should be symmetric. Areas from an earlier call are no longer valid.
		/// </summary>
		public void CalculateFor(Func<Point2d, Point2d, bool> connected, Func<Point2d, bool> include)
		{
			if (connected == null)
			{
				throw new ArgumentNullException("connected");
			}
			if (include == null)
			{
				throw new ArgumentNullException("include");
			}
			// include is asked once per cell, before any connection is tested.
			for (int i = 0; i < this.included.Length; i++)
			{
				this.included[i] = include(new Point2d(i % this.width, i / this.width));
			}
			Array.Clear(this.visited, 0, this.visited.Length);
			this.areas.Clear();
			this.generation++;
			int filled = 0;
			for (int seed = 0; seed < this.visited.Length; seed++)
			{
				if (this.visited[seed] || !this.included[seed])
				{
					continue;
				}
				ConnectedAreas2d.Area area = new ConnectedAreas2d.Area(this, this.generation, filled);
				this.visited[seed] = true;
				this.cells[filled++] = seed;
				// The cells buffer doubles as the breadth-first queue: everything from read to
				// filled is found but not yet expanded.
				for (int read = area.Start; read < filled; read++)
				{
					int index = this.cells[read];
					Point2d point = new Point2d(index % this.width, index / this.width);
					filled = this.Visit(point, point.X - 1, point.Y, connected, filled);
					filled = this.Visit(point, point.X + 1, point.Y, connected, filled);
					filled = this.Visit(point, point.X, point.Y - 1, connected, filled);
					filled = this.Visit(point, point.X, point.Y + 1, connected, filled);
				}
				area.Size = filled - area.Start;
				this.areas.Add(area);
			}
		}
		/// <summary>
		/// Points of an area from Areas of the latest calculation.
		/// </summary>
		public IEnumerable<Point2d> GetAreaPoints(ConnectedAreas2d.Area area)
		{
			if (area == null)
			{
				throw new ArgumentNullException("area");
			}
			if (area.Owner != this || area.Generation != this.generation)
			{
				throw new ArgumentException("The area does not belong to the latest calculation.", "area");
			}
			return this.EnumeratePoints(area);
		}
		private IEnumerable<Point2d> EnumeratePoints(ConnectedAreas2d.Area area)
		{
			for (int i = area.Start; i < area.Start + area.Size; i++)
			{
				if (this.generation != area.Generation)
				{
					throw new InvalidOperationException("The areas were recalculated during enumeration.");
				}
				int index = this.cells[i];
				yield return new Point2d(index % this.width, index / this.width);
			}
		}
		private int Visit(Point2d from, int x, int y, Func<Point2d, Point2d, bool> connected, int filled)
		{
			if (x < 0 || x >= this.width || y < 0 || y >= this.height)
			{
				return filled;
			}
			int index = x + y * this.width;
			if (this.visited[index] || !this.included[index])
			{
				return filled;
			}
			if (connected(from, new Point2d(x, y)))
			{
				this.visited[index] = true;
				this.cells[filled++] = index;
			}
			return filled;
		}
	}
}
