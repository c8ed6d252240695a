/*
 * Estimates a rate of change from timestamped values by differencing the newest value against the
 * oldest one held in a queue. The first estimate is taken raw, and later ones are blended in with
 * weight Beta as an exponential moving average. Reset empties the queue and seeds the estimate.
 */
using System.Collections.Generic;
namespace calnoTro
{
	public sealed class SmoothVelocityCalculator
	{
		private struct WindowItem
		{
			public readonly double Value;
			public readonly double Timestamp;
			public WindowItem(double value, double timestamp)
			{
				this.Value = value;
				this.Timestamp = timestamp;
			}
		}
		private readonly Queue<SmoothVelocityCalculator.WindowItem> window;
		private readonly double beta;
		private readonly int windowSize;
		private readonly int warmUpSize;
		private double smoothVelocity;
		public double Beta
		{
			get
			{
				return this.beta;
			}
		}
		public int WindowSize
		{
			get
			{
				return this.windowSize;
			}
		}
		public int WarmUpSize
		{
			get
			{
				return this.warmUpSize;
			}
		}
		public bool IsWarmedUp
		{
			get;
			private set;
		}
		public double SmoothVelocity
		{
			get
			{
				return this.smoothVelocity;
			}
		}
		public SmoothVelocityCalculator(double beta, int windowSize, int warmUpSize = 1)
		{
			this.beta = beta;
			this.windowSize = windowSize;
			this.warmUpSize = warmUpSize;
			// The capacity lets the queue briefly hold windowSize + 1 items before RegisterValue
			// dequeues one.
			this.window = new Queue<SmoothVelocityCalculator.WindowItem>(windowSize + 1);
		}
		public void Reset(double expectedValue = 0.0)
		{
			this.window.Clear();
			this.IsWarmedUp = false;
			this.smoothVelocity = expectedValue;
		}
		public void RegisterValue(double value, double timestamp)
		{
			this.window.Enqueue(new SmoothVelocityCalculator.WindowItem(value, timestamp));
			int count = this.window.Count;
			if (count > this.warmUpSize)
			{
				// With windowSize 3, the fourth value is compared with the first, which is
				// removed, so the difference spans three intervals.
				SmoothVelocityCalculator.WindowItem windowItem = (count > this.windowSize) ? this.window.Dequeue() : this.window.Peek();
				double weight = this.IsWarmedUp ? this.Beta : 1.0;
				double deltaTime = timestamp - windowItem.Timestamp;
				// A zero or negative time step skips the update, but the new sample stays queued.
				if (deltaTime > double.Epsilon)
				{
					this.smoothVelocity = (1.0 - weight) * this.smoothVelocity + weight * (value - windowItem.Value) / deltaTime;
					this.IsWarmedUp = true;
				}
			}
		}
	}
}
