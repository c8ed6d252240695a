using telriNor.MotionCapture;

/// <summary>
/// Chooses settings for a motion capture session from its camera setup.
/// </summary>
public sealed class MocapSceneRules
{
    /// <summary>
    /// Returns the playback mode for a motion capture session.
    /// </summary>
    /// <param name="session">Motion capture session</param>
    /// <returns>playback mode</returns>
    public static int GetPlaybackMode(MocapContext session)
    {
        // A single camera without depth video is the only setup that gets mode 5.
        if (session.Scene.Cameras.Count == 1)
        {
            if (!session.Scene.IsDepthVideo)
            {
                return 5;
            }
        }

        // Every other setup, zero cameras included, gets mode 1 whatever IsLowFPS reports.
        if (session.IsLowFPS())
        {
            return 1;
        }
        else
        {
            return 1;
        }
    }

    /// <summary>
    /// Adds the tracking stage that suits the camera setup of a motion capture session.
    /// </summary>
    /// <param name="runner">Runner that receives the stage</param>
    /// <param name="session">Motion capture session</param>
    public static void ApplyCameraRules(FrameSequenceRunner runner, MocapContext session)
    {
        // Exactly one stage is added. More than one camera takes precedence over the depth flag,
        // and zero cameras falls through to the single-camera choice.
        if (session.Scene.Cameras.Count > 1)
        {
            runner.AddItem(new TrackingPoseFilter());
            return;
        }

        if (!session.Scene.IsDepthVideo)
        {
            runner.AddItem(new DefaultTrackingProfile());
        }
        else
        {
            runner.AddItem(new PriorityStage());
        }
    }
}
