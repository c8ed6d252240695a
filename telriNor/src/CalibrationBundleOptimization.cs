/*
 * Sets up and scores a calibration search over the image at CV.Images.Count - 1, so every method
 * here assumes CV holds at least one image. The constructor sizes a reusable parameter buffer from
 * the CalibrationRefiner flags and seeds CV.Rectifier with the default camera values and snapshots
 * of the current poses. Evaluate then passes each batch of candidate vectors from a
 * DifferentialEvolutionSolver to CV.Rectifier.ComputeProjection. ApplyLatestPose commits the
 * current parameters for that image, and LayoutPair links two OverlayStyle values as parent and
 * child.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.Calibration;

internal sealed class CalibrationObjective : OptimizationProblem
{
    CalibrationScene CV;
    double[][] JacobyMatrix;
    int CalibrationProgress;

    public int MaxEvaluations = 500;

    public CalibrationObjective(CalibrationScene CV) : base()
    {
        this.CV = CV;

        // The buffer is sized once from the current flags, while CopyJacobyMatrix loops with
        // freshly computed counts, so the CalibrationRefiner flags must keep their values for the
        // life of this object.
        this.JacobyMatrix = new double[GetSampleCount()][];
        for (int j = 0; j < this.GetSampleCount(); j++)
        {
            this.JacobyMatrix[j] = new double[this.GetParameterCount()];
        }

        SetParameters(new double[this.GetParameterCount()]);

        CV.Rectifier.FieldOfViewDeg = CV.DefaultCamera.FieldOfView;
        CV.Rectifier.PrincipalPointDelta = CV.DefaultCamera.PrincipalPoint;
        CV.Rectifier.SkewDelta = CV.DefaultCamera.Skew;
        CV.Rectifier.PixelAspectDelta = CV.DefaultCamera.PixelAspectRatio;
        CV.Rectifier.K1Delta = CV.DefaultCamera.K1;
        CV.Rectifier.K2Delta = CV.DefaultCamera.K2;

        CV.Rectifier.BasePositions = CV.Positions.ToArray();
        CV.Rectifier.BaseRotations = CV.Rotations.ToArray();
    }

    public override int GetParameterCount()
    {
        // Seven parameters are counted in every case, and each enabled option adds its own. K2
        // counts only when radial distortion is also on, so with every flag set the total is 7 + 2
        // + 1 + 1 + 1 + 1 = 13.
        int count = 7;
        if (CalibrationRefiner.EnablePrincipalPoint)
            count += 2;
        if (CalibrationRefiner.EnableSkew)
            count += 1;

        if (CalibrationRefiner.EnableRadialDistortion)
        {
            count += 1;
            if (CalibrationRefiner.EnableK2)
                count += 1;
        }

        if (CalibrationRefiner.EnablePixelAspect)
            count += 1;
        
        return count;
    }

    public override int GetSampleCount()
    {
        // Ten rows per parameter, so 7 parameters give 70 rows and 13 give 130.
        return GetParameterCount() * 10;
    }

    public override bool IsMaximizing()
    {
        // Becomes true once the generation count stored by Evaluate reaches MaxEvaluations; before
        // the first Evaluate the progress is zero, so it returns false.
        if (CalibrationProgress >= MaxEvaluations)
            return true;

        return false;
    }

    public void ApplyLatestPose()
    {
        int index = CV.Images.Count - 1;
        CV.Rectifier.PatternIndex = index;

        CV.Rectifier.CommitPose(GetParameters());
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] newVectorOfParameters)
    {
        CalibrationProgress = solver.GetGenerationCount();

        double[] objectiveValueVector = new double[GetSampleCount()];

        int index = CV.Images.Count - 1;

        CV.Rectifier.PatternIndex = index;
        CV.Rectifier.SetSecondaryTexture(CV.Images[index]);

        // The result is added into a zeroed vector of GetSampleCount() entries, so
        // ComputeProjection must return no more values than that, and any entries it leaves out
        // stay 0.
        double[] temp = CV.Rectifier.ComputeProjection(CopyJacobyMatrix(newVectorOfParameters));
        for (int i = 0; i < temp.Length; i++)
            objectiveValueVector[i] += temp[i];

        return objectiveValueVector;
    }

    /// <summary>
    /// Copies the solver's first GetSampleCount() rows and GetParameterCount() columns into the
    /// shared buffer and returns that same buffer, so each call overwrites the previous result.
    /// </summary>
    private double[][] CopyJacobyMatrix(double[][] array)
    {
        for (int j = 0; j < GetSampleCount(); j++)
        {
            for (int i = 0; i < GetParameterCount(); i++)
                JacobyMatrix[j][i] = array[j][i];
        }
        return JacobyMatrix;
    }

    public void ProjectCalibrationPattern()
    {
        int index = CV.Images.Count - 1;
        for (int vertexIndex = 0; vertexIndex < CalibrationPattern.UniqueVertexes.Length; vertexIndex++)
        {

            Matrix matrix = CV.GetImageTransform(index);

            var tempVec = Vector3.Transform(CalibrationPattern.UniqueVertexes[vertexIndex].Position,
                      matrix);

            var projected = CV.DefaultCamera.Project(tempVec);

            // Keeps only X and Y; DetectedPoints for this image needs at least
            // UniqueVertexes.Length slots.
            CV.DetectedPoints[index][vertexIndex] = new Vector2(projected.X, projected.Y);
        }
    }
}

public class LayoutPair
{
    public OverlayStyle Primary = new OverlayStyle();
    public OverlayStyle Secondary = new OverlayStyle();

    public LayoutPair()
    {
        // Child must be set first because the origin reads Child.Size; a size of 40 gives an
        // origin of (0, 20).
        Primary.Child = Secondary;
        Primary.Origin = new Vector2(0, Primary.Child.Size / 2f);
    }
}
