namespace calnoTro
{
	/// <summary>
	/// Integer pixel position on a grid, e.g. a cell of ConnectedAreas2d or a rounded Vector2d.
	/// </summary>
	public struct Point2d
	{
		public int X;
		public int Y;
		public Point2d(int x, int y)
		{
			this.X = x;
			this.Y = y;
		}
	}
}
