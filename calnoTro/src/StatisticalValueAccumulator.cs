/*
 * Accumulates the count, min, max, sum and sum of squares so that CurrentValue can summarise a
 * stream without storing it.
 */
using System;
namespace calnoTro
{
	public sealed class StatisticalValueAccumulator
	{
		private long count;
		private double min;
		private double max;
		private double sum;
		private double squaresSum;
		public StatisticalValue CurrentValue
		{
			get
			{
				if (this.count == 0L)
				{
					return default(StatisticalValue);
				}
				double average = this.sum / this.count;
				// Population variance is the mean of squares minus the squared mean: values 1, 2
				// and 3 give 14/3 - 4 ≈ 0.667, a deviation of ≈ 0.816.
				double variance = this.squaresSum / this.count - Math.Pow(this.sum / this.count, 2.0);
				// Rounding can push the variance below zero, so tiny or negative results give a
				// deviation of 0.
				double deviation = (variance > double.Epsilon) ? Math.Sqrt(variance) : 0.0;
				return new StatisticalValue(average, deviation, this.min, this.max);
			}
		}
		public StatisticalValueAccumulator()
		{
			this.Reset();
		}
		public void Reset()
		{
			this.count = 0L;
			this.min = double.MaxValue;
			this.max = double.MinValue;
			this.sum = (this.squaresSum = 0.0);
		}
		public void AddMeasurement(double value)
		{
			this.count += 1L;
			if (value < this.min)
			{
				this.min = value;
			}
			if (value > this.max)
			{
				this.max = value;
			}
			this.sum += value;
			this.squaresSum += value * value;
		}
	}
}
