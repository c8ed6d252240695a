/*
 * Sets up an optimisation stage that fits a character pose together with position offsets for
 * every camera after the first. Initialize clones the model's cameras and builds a pose tracker
 * over nine bones. GetParameterCount adds three position components per extra camera to the
 * tracker's axis count, and ApplyParameters reads those trailing entries after the base call.
 * Initialize must run before GetParameterCount or ApplyParameters, since both read the cameras
 * list it creates.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optics;

public sealed class MultiCameraStage : PoseRetargeter
{
    protected List<Camera> cameras;
    /// <summary>
    /// Each parameter unit moves a camera by 0.1 along its axis, so a parameter value of 2.5 shifts
    /// X by 0.25.
    /// </summary>
    private Vector3 positionStep = new Vector3(0.10f, 0.10f, 0.10f);

    public MultiCameraStage()
    {
    }

    public override int MaxIterations()
    {
        return 200;
    }

    public override int GetSampleCount()
    {
        // Ten samples per parameter: a tracker with 20 axes and 3 cameras gives (20 + 6) * 10 =
        // 260.
        return GetParameterCount() * 10;
    }

    public override int GetParameterCount()
    {
        int baseComponents = Source.GetAxisCount();
        int positionComponentsPerNewSensor = 3;
        // The first camera adds no position parameters, so 20 axes and 3 cameras give 20 + 3 * 2 =
        // 26.
        return baseComponents + positionComponentsPerNewSensor * (cameras.Count - 1);
    }

    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SetFlagOne(true);

        cameras = new List<Camera>();
        for (int j = 0; j < model.Cameras.Count; j++)
        {
            // ApplyParameters reads these as fixed base positions on every call and writes offsets
            // only to further clones, so offsets never accumulate.
            cameras.Add(model.Cameras[j].Clone());
        }

        Source = new PoseTracker(model.Character3D, 0.01f, 0.01f, 0.01f);
        Source.AddBone(model.Character3D.Root, 5, 5, 5);
        Source.AddBone(model.Character3D.LShoulder, 5, 5, 5);
        Source.AddBone(model.Character3D.RShoulder, 5, 5, 5);
        Source.AddBone(model.Character3D.LForearm, 0, 5, 0);
        Source.AddBone(model.Character3D.RForearm, 0, 5, 0);
        Source.AddBone(model.Character3D.LThigh, 5, 5, 5);
        Source.AddBone(model.Character3D.RThigh, 5, 5, 5);
        Source.AddBone(model.Character3D.LShin, 5, 0, 0);
        Source.AddBone(model.Character3D.RShin, 5, 0, 0);
    }

    public override void ApplyParameters(double[] chances, AnimationFrame lastEstimate)
    {
        base.ApplyParameters(chances, lastEstimate);
        // With a single camera there are no offsets, and lastEstimate.cameras is left as the base
        // call set it.
        if (cameras.Count > 1)
        {
            // Camera offsets follow the tracker's axes in the array, three per camera starting at
            // camera 1.
            int offset = Source.GetAxisCount();
            lastEstimate.cameras = new List<Camera>();
            for (int i = 0; i < cameras.Count; ++i)
            {
                lastEstimate.cameras.Add(cameras[i].Clone());
                // Camera 0 is copied unchanged and serves as the reference the other cameras move
                // against.
                if (i > 0)
                {
                    float altitude = cameras[i].Altitude;
                    float azimuth = cameras[i].Azimuth;
                    Vector3 position = cameras[i].Position;
                    position.X += (float)chances[offset] * positionStep.X; ++offset;
                    position.Y += (float)chances[offset] * positionStep.Y; ++offset;
                    position.Z += (float)chances[offset] * positionStep.Z; ++offset;
                    // Only the position changes; altitude and azimuth are kept from the stored
                    // camera.
                    lastEstimate.cameras[i].Set(position, altitude, azimuth);
                }
            }
        }
    }

    protected override double ExtraCost(double[] chances)
    {
        return 0.0;
    }
}
