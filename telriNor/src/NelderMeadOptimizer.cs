/*
 * Minimizes an ObjectiveFunction with the Nelder-Mead simplex method. Initialize copies an n+1
 * point simplex, evaluates and sorts it so index 0 is the best vertex and the last the worst, and
 * allocates history arrays sized maxIterations+1. Each PerformStep replaces the worst vertex by a
 * reflected, expanded or contracted point, or shrinks every vertex toward the best, then re-sorts
 * and records the best point, best value and a relative spread at the current iteration index.
 * Minimize runs exactly maxIterations steps with no early stop and writes the last recorded best
 * point into the objective's parameter array.
 */
using System;
using telriNor.Optimization;

public sealed partial class NelderMeadOptimizer
{
	private ObjectiveFunction objective;
	private NelderMeadOptimizer.SimplexStep lastStep;
	private DoubleVector[] simplex;
	private double[] values;
	private int maxIterations;
	private int iteration;
	private DoubleVector[] bestPoints;
	private double[] bestValues;
	private double[] spreads;
	/// <summary>
	/// Offset used instead of a proportional step for coordinates that are exactly zero in
	/// BuildInitialSimplex.
	/// </summary>
	private double zeroStep = 0.00025;
	/// <summary>
	/// Fractional step applied to each nonzero coordinate when building the initial simplex.
	/// </summary>
	private double relativeStep = 0.05;
	/// <summary>
	/// Reflection scales the move away from the worst vertex, expansion multiplies that move
	/// further, and contraction and shrink are the fractions of distance kept.
	/// </summary>
	private double reflection = 1.0;
	private double expansion = 2.0;
	private double contraction = 0.5;
	private double shrink = 0.5;

	public NelderMeadOptimizer(ObjectiveFunction objective, int maxIterations)
	{
		this.objective = objective;
		this.maxIterations = maxIterations;
	}

	public NelderMeadOptimizer.SimplexStep GetLastStep()
	{
		return this.lastStep;
	}

	public void SetRelativeStep(double value)
	{
		this.relativeStep = value;
	}

	public double GetRelativeStep()
	{
		return this.relativeStep;
	}

	public void SetReflection(double value)
	{
		this.reflection = value;
	}

	public double GetReflection()
	{
		return this.reflection;
	}

	public void SetExpansion(double value)
	{
		this.expansion = value;
	}

	public double GetExpansion()
	{
		return this.expansion;
	}

	public void SetContraction(double value)
	{
		this.contraction = value;
	}

	public double GetContraction()
	{
		return this.contraction;
	}

	public void SetShrink(double value)
	{
		this.shrink = value;
	}

	public double GetShrink()
	{
		return this.shrink;
	}

	public void SetZeroStep(double value)
	{
		this.zeroStep = value;
	}

	public double GetZeroStep()
	{
		return this.zeroStep;
	}

	public DoubleVector[] GetSimplex()
	{
		return this.simplex;
	}

	private DoubleVector[] BuildInitialSimplex(DoubleVector start)
	{
		// Vertex i differs from start only in coordinate i-1; e.g. start (2, 0) with the defaults
		// gives (2, 0), (2.1, 0) and (2, 0.00025).
		int dimension = start.GetLength();
		DoubleVector[] vertices = new DoubleVector[dimension + 1];
		vertices[0] = new DoubleVector(start);
		for (int i = 1; i <= dimension; i++)
		{
			vertices[i] = new DoubleVector(start);
			if (start.GetElement(i - 1) != 0.0)
			{
				vertices[i].SetElement(i - 1, (1.0 + this.relativeStep) * start.GetElement(i - 1));
			}
			else
			{
				vertices[i].SetElement(i - 1, this.zeroStep);
			}
		}
		return vertices;
	}

	private void SortSimplex()
	{
		for (int i = 0; i < this.simplex.Length; i++)
		{
			// Every vertex is re-evaluated, costing n+1 objective calls per sort.
			this.values[i] = this.Evaluate(this.simplex[i]);
		}
		// Sorts values ascending and moves the vertices with them, keeping simplex[i] paired with
		// values[i].
		Array.Sort<double, DoubleVector>(this.values, this.simplex);
	}

	public void MinimizeFrom(DoubleVector start)
	{
		this.Minimize(this.BuildInitialSimplex(start));
	}

	public void MinimizeWithCoefficients(DoubleVector[] initialSimplex, double reflection, double expansion, double contraction, double shrink)
	{
		this.reflection = reflection;
		this.expansion = expansion;
		this.contraction = contraction;
		this.shrink = shrink;
		this.Minimize(initialSimplex);
	}

	public void Minimize(DoubleVector[] initialSimplex)
	{
		this.Initialize(initialSimplex);
		for (int i = 0; i < this.maxIterations; i++)
		{
			this.iteration++;
			this.PerformStep();
		}
		for (int j = 0; j < this.objective.GetDimension(); j++)
		{
			// With zero iterations this writes initialSimplex[0] as given, since bestPoints[0] was
			// taken from the caller's array before sorting.
			this.objective.GetParameters()[j] = this.bestPoints[this.iteration].GetElement(j);
		}
	}

	public void ResetFromPoint(DoubleVector start)
	{
		this.Initialize(this.BuildInitialSimplex(start));
	}

	public void Initialize(DoubleVector[] initialSimplex)
	{
		this.simplex = new DoubleVector[initialSimplex.Length];
		initialSimplex.CopyTo(this.simplex, 0);
		this.values = new double[this.simplex.Length];
		this.SortSimplex();
		this.lastStep = NelderMeadOptimizer.SimplexStep.Initial;
		this.iteration = 0;
		this.bestPoints = new DoubleVector[this.maxIterations + 1];
		this.bestPoints[0] = initialSimplex[0];
		this.bestValues = new double[this.maxIterations + 1];
		this.bestValues[0] = this.Evaluate(this.bestPoints[0]);
		this.spreads = new double[this.maxIterations + 1];
		// Relative spread 2|worst - best| / (|worst| + |best|); e.g. values 1 and 3 give 1.0.
		// double.Epsilon keeps the result 0 rather than NaN when both values are zero.
		this.spreads[0] = 2.0 * Math.Abs(this.values[this.simplex.Length - 1] - this.values[0]) / (Math.Abs(this.values[this.simplex.Length - 1]) + Math.Abs(this.values[0]) + double.Epsilon);
	}

	public void PerformStep()
	{
		// Centroid of every vertex except the worst, which is last after sorting.
		DoubleVector centroid = new DoubleVector(this.simplex[0].GetLength(), 0.0);
		for (int i = 0; i < this.simplex.Length - 1; i++)
		{
			centroid += this.simplex[i];
		}
		centroid /= (double)(this.simplex.Length - 1);
		// Reflects the worst vertex through the centroid; e.g. centroid (1, 1), worst (3, 1) and
		// reflection 1 give (-1, 1).
		DoubleVector reflected = (1.0 + this.reflection) * centroid - this.reflection * this.simplex[this.simplex.Length - 1];
		double reflectedValue = this.Evaluate(reflected);
		if (reflectedValue < this.values[this.simplex.Length - 2])
		{
			// Only a point better than the current best is extended; with expansion 2 the example
			// becomes (-3, 1), kept only if it beats the reflection.
			if (reflectedValue < this.values[0])
			{
				DoubleVector expanded = (1.0 + this.reflection * this.expansion) * centroid - this.reflection * this.expansion * this.simplex[this.simplex.Length - 1];
				double expandedValue = this.Evaluate(expanded);
				if (expandedValue < reflectedValue)
				{
					this.simplex[this.simplex.Length - 1] = expanded;
					this.values[this.simplex.Length - 1] = expandedValue;
					this.lastStep = NelderMeadOptimizer.SimplexStep.Expansion;
				}
				else
				{
					this.simplex[this.simplex.Length - 1] = reflected;
					this.values[this.simplex.Length - 1] = reflectedValue;
					this.lastStep = NelderMeadOptimizer.SimplexStep.Reflection;
				}
			}
			else
			{
				this.simplex[this.simplex.Length - 1] = reflected;
				this.values[this.simplex.Length - 1] = reflectedValue;
				this.lastStep = NelderMeadOptimizer.SimplexStep.Reflection;
			}
		}
		else if (this.values[this.simplex.Length - 2] <= reflectedValue && reflectedValue < this.values[this.simplex.Length - 1])
		{
			DoubleVector outsideContracted = (1.0 + this.contraction * this.reflection) * centroid - this.contraction * this.reflection * this.simplex[this.simplex.Length - 1];
			double outsideValue = this.Evaluate(outsideContracted);
			if (outsideValue < reflectedValue)
			{
				this.simplex[this.simplex.Length - 1] = outsideContracted;
				this.values[this.simplex.Length - 1] = outsideValue;
				this.lastStep = NelderMeadOptimizer.SimplexStep.OutsideContraction;
			}
			else
			{
				// Every vertex but the best moves the shrink fraction of its distance toward
				// simplex[0]; SortSimplex below evaluates all vertices again.
				for (int j = 1; j < this.simplex.Length; j++)
				{
					this.simplex[j] = this.simplex[0] + this.shrink * (this.simplex[j] - this.simplex[0]);
					this.values[j] = this.Evaluate(this.simplex[j]);
				}
				this.lastStep = NelderMeadOptimizer.SimplexStep.Shrink;
			}
		}
		else
		{
			// Reflection is no better than the worst vertex: contract toward it instead, (2, 1) in
			// the example, keeping it only if it improves on the worst.
			DoubleVector insideContracted = (1.0 - this.contraction) * centroid + this.contraction * this.simplex[this.simplex.Length - 1];
			double insideValue = this.Evaluate(insideContracted);
			if (insideValue < this.values[this.simplex.Length - 1])
			{
				this.simplex[this.simplex.Length - 1] = insideContracted;
				this.values[this.simplex.Length - 1] = insideValue;
				this.lastStep = NelderMeadOptimizer.SimplexStep.InsideContraction;
			}
			else
			{
				for (int k = 1; k < this.simplex.Length; k++)
				{
					this.simplex[k] = this.simplex[0] + this.shrink * (this.simplex[k] - this.simplex[0]);
					this.values[k] = this.Evaluate(this.simplex[k]);
				}
				this.lastStep = NelderMeadOptimizer.SimplexStep.Shrink;
			}
		}
		this.SortSimplex();
		// History is written at the current iteration, which only Minimize advances; a direct call
		// after Initialize overwrites slot 0.
		this.bestPoints[this.iteration] = this.simplex[0];
		this.bestValues[this.iteration] = this.values[0];
		this.spreads[this.iteration] = 2.0 * Math.Abs(this.values[this.simplex.Length - 1] - this.values[0]) / (Math.Abs(this.values[this.simplex.Length - 1]) + Math.Abs(this.values[0]) + double.Epsilon);
	}

	private double Evaluate(DoubleVector point)
	{
		return this.objective.Evaluate(point.data);
	}

	public enum SimplexStep
	{
		Initial,
		Reflection,
		Expansion,
		OutsideContraction,
		InsideContraction,
		Shrink
	}
}
