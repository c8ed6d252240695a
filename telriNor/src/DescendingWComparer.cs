/*
 * Orders Vector4 values by W from largest to smallest, ignoring X, Y and Z; equal W values compare
 * as ties.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public sealed class DescendingWComparer : Comparer<Vector4>
{
	public override int Compare(Vector4 x, Vector4 y)
	{
		if (x.W < y.W)
		{
			return 1;
		}
		if (x.W > y.W)
		{
			return -1;
		}
		return 0;
	}
}
