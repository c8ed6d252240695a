/*
 * Immutable summary of a series: average, deviation, min and max. Equality compares all four
 * fields exactly, while comparisons against a number require Average, Min and Max all to pass and
 * ignore Deviation.
 */
using System.Linq;
namespace calnoTro
{
	public struct StatisticalValue
	{
		public readonly double Average;
		public readonly double Deviation;
		public readonly double Min;
		public readonly double Max;
		public StatisticalValue(double average, double deviation, double min, double max)
		{
			this.Average = average;
			this.Deviation = deviation;
			this.Min = min;
			this.Max = max;
		}
		/// <summary>
		/// Anything other than a boxed StatisticalValue, including null, is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, null) || !(obj is StatisticalValue))
			{
				return false;
			}
			StatisticalValue statisticalValue = (StatisticalValue)obj;
			return this.Average == statisticalValue.Average && this.Deviation == statisticalValue.Deviation && this.Min == statisticalValue.Min && this.Max == statisticalValue.Max;
		}
		public override int GetHashCode()
		{
			// Fields with equal values cancel each other in the XOR, for example Min equal to Max.
			return this.Average.GetHashCode() ^ this.Deviation.GetHashCode() ^ this.Min.GetHashCode() ^ this.Max.GetHashCode();
		}
		public override string ToString()
		{
			return string.Format("Average: {0}  Deviation: {1}  Min: {2}  Max: {3}", new object[]
			{
				this.Average,
				this.Deviation,
				this.Min,
				this.Max
			});
		}
		public static bool operator ==(StatisticalValue left, StatisticalValue right)
		{
			// This uses double ==, so a NaN field makes a value unequal to itself.
			return left.Average == right.Average && left.Deviation == right.Deviation && left.Min == right.Min && left.Max == right.Max;
		}
		public static bool operator !=(StatisticalValue left, StatisticalValue right)
		{
			return !(left == right);
		}
		/// <summary>
		/// With Average 5, Min 2 and Max 8, s &gt;= 3 is false because of Min and s &lt; 3 is false
		/// because of Max, so a value can be neither.
		/// </summary>
		public static bool operator >=(StatisticalValue left, double right)
		{
			return left.Average >= right && left.Min >= right && left.Max >= right;
		}
		public static bool operator >(StatisticalValue left, double right)
		{
			return left.Average > right && left.Min > right && left.Max > right;
		}
		public static bool operator <=(StatisticalValue left, double right)
		{
			return left.Average <= right && left.Min <= right && left.Max <= right;
		}
		public static bool operator <(StatisticalValue left, double right)
		{
			return left.Average < right && left.Min < right && left.Max < right;
		}
	}
}
