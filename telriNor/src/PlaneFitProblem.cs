/*
 * Refines a starting plane with differential evolution so that a point cloud lies as close to it
 * as possible. Three parameters describe a plane relative to the start: one shifts D by the radius
 * per unit, and two tilt the normal along tangent directions of length radius. Each evaluation
 * scores one population row by the sum of squared point heights. FitPlane sets up the solver, runs
 * it and reads the best plane back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

/// <summary>
/// Cost function for fitting a plane to a point cloud:
/// the sum of squared distances of the points from the plane.
/// </summary>
sealed class PlaneFitProblem : OptimizationProblem
{
    List<Vector3> cloudPoints;
    int generationCount;
    Plane plane0;
    float radius;
    Vector3 gradMove1;
    Vector3 gradMove2;

    public PlaneFitProblem(List<Vector3> cloud, Plane optimalPlane,
        float circleRadius)
    {
        this.cloudPoints = cloud;
        this.radius = circleRadius;
        // Starts with all three parameters at zero, which in ToPlane reproduces the starting plane
        // with a normalized normal.
        base.SetParameters(new double[this.GetParameterCount()]);
        this.plane0 = optimalPlane;
        // The tilt directions must be perpendicular to the normal. A cross product with an axis
        // parallel to the normal is near zero, so a normal along X uses Y and Z, and a normal
        // along Z uses Y and X.
        if (
            Vector3.Cross(optimalPlane.Normal, Vector3.UnitX).Length() < VectorMath.Epsilon
        )
        {
            this.gradMove1 = Vector3.UnitY;
            this.gradMove2 = Vector3.UnitZ;
        }
        else
            if (
                Vector3.Cross(optimalPlane.Normal, Vector3.UnitZ).Length() < VectorMath.Epsilon
            )
            {
                this.gradMove1 = Vector3.UnitY;
                this.gradMove2 = Vector3.UnitX;
            }
            else
            {
                this.gradMove1 = Vector3.Cross(optimalPlane.Normal, Vector3.UnitX);
                this.gradMove2 = Vector3.Cross(optimalPlane.Normal, Vector3.UnitZ);
            }
        this.gradMove1.Normalize();
        this.gradMove2.Normalize();
        // Scaled to the radius, so a tilt parameter of 1 moves the tip of the normal by one radius
        // before it is normalized again.
        this.gradMove1 *= circleRadius;
        this.gradMove2 *= circleRadius;
    }

    public override int GetParameterCount()
    {
        return 3;
    }

    public override int GetSampleCount()
    {
        return this.GetParameterCount() * 10;
    }

    public override bool IsMaximizing()
    {
        // Uses the generation count stored by the last Evaluate call, so it reports true from
        // generation 100 on.
        return generationCount >= 100;
    }

    public Plane GetBestPlane()
    {
        return this.ToPlane(base.GetParameters());
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] population)
    {
        this.generationCount = solver.GetGenerationCount();
        // Only the first GetSampleCount rows (30) are scored, matching the population size that
        // FitPlane sets.
        double[] theta = new double[GetSampleCount()];
            
        for (int i = 0; i < theta.Length; i++)
        {
            Plane plane = this.ToPlane(population[i]);
            theta[i] = ErrorMeasure(plane);
        }
        return theta;            
    }

    Plane ToPlane(double[] p)
    {
        int i = 0;
        // Example: with D = 2, radius 0.5 and p = [0.4, 0, 0], the new D is 2.2 and the normal is
        // unchanged.
        float newD = this.plane0.D + this.radius * ((float)p[i++]);
        Vector3 vx = this.gradMove1 * ((float)p[i++]);
        Vector3 vz = this.gradMove2 * ((float)p[i++]);
        Vector3 normal0 = this.plane0.Normal + vx + vz;
        normal0.Normalize();
        return new Plane(normal0, newD);
    }

    double ErrorMeasure(Plane plane)
    {
        // The normal is rotated onto Up and then shifted by D, so a point's Y after the transform
        // is normal·point + D, its height above the plane.
        Matrix direction = VectorMath.RotationMatrixBetween(plane.Normal, Vector3.Up);
        Matrix center = Matrix.CreateTranslation(0, plane.D, 0);
        Matrix toAxis = direction * center;
        double heightSum = 0;

        foreach (Vector3 point in cloudPoints)
        {
            Vector3 point2 = Vector3.Transform(point, toAxis);
            double height = point2.Y;
            heightSum += height * height;
        }
        // An empty cloud scores 0 for every plane.
        return heightSum;
    }

    public static Plane FitPlane(List<Vector3> points, Plane plane, float pointScatter)
    {
        PlaneFitProblem function = new PlaneFitProblem(points, plane, pointScatter);
        DifferentialEvolutionSolver solver = new DifferentialEvolutionSolver(function, new DifferentialEvolutionOperator());
        solver.range = 1.0;
        solver.populationSize = function.GetSampleCount();
        solver.crossoverRate = 0.8;
        solver.mutationFactor = 0.9;

        // Solve is called a fixed 250 times, with no convergence test.
        for (int i = 0; i < 250; i++)
        {
            solver.Solve();
        }

        return function.GetBestPlane();
    }
}
