/*
 * A stage that records one marker position per camera for each frame and, once the end frame is
 * reached, starts a camera calibration job. Each camera's cost-function target feeds its own peak
 * detector. On completion, the peak found in that camera's foreground is refined, scaled back to
 * video resolution and stored in the frame's calibration data, which is also seeded into the next
 * frame. Stop cancels any running job and turns the progress indicator off.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;

internal sealed class MarkerCalibrationStage : Stage
{
    private PeakDetector[] m_peakDetectors;
    private MarkerPeakLocator m_peakLocator;
    private TaskSequence m_calibrationJob;
    private float m_scale = 1f;

    public MarkerCalibrationStage(MocapContext context)
        : base(context)
    {
        m_peakDetectors = new PeakDetector[context.Scene.Cameras.Count];
        for (int i = 0; i < m_peakDetectors.Length; i++)
        {
            // Detectors work at a fixed 640x480 whatever the video size.
            m_peakDetectors[i] = new PeakDetector(context.GraphicsDevice, SurfaceFormat.Vector4, 640, 480);
        }
        // Scale from detector to video pixels, measured on camera 0 only. For example, 1280-wide
        // video gives 2.
        m_scale = (float)context.VideoTexture[0].Width / (float)m_peakDetectors[0].GetTarget().Width;
        m_peakLocator = new MarkerPeakLocator(context.GraphicsDevice, SurfaceFormat.Single, m_peakDetectors[0].GetTarget().Width, m_peakDetectors[0].GetTarget().Height);
    }

    protected override void OnStart()
    {
        Context.Scene.ProgressIndicator.SetEnabled(true);
        for (int cameraIndex = 0; cameraIndex < Context.Scene.Cameras.Count; cameraIndex++)
        {
            Texture2D cost = Context.Scene.CostFunction.GetRenderTargets()[cameraIndex];
            m_peakDetectors[cameraIndex].SetSource(cost);
        }
        // Calibration frames are created on first use, one per project frame.
        if (Context.Project.CalibrationFrames == null)
        {
            Context.Project.CalibrationFrames = new CalibrationFrame[Context.Project.Frames.Length];
            for (int i = 0; i < Context.Project.CalibrationFrames.Length; i++)
            {
                Context.Project.CalibrationFrames[i] = new CalibrationFrame();
            }
        }
    }

    protected override void OnComplete()
    {
        Context.Project.HasMarkers = true;
        Context.Project.CalibrationFrames[Context.CurrentFrame].Points = new Vector2[Context.Scene.Cameras.Count];
        for (int cameraIndex = 0; cameraIndex < Context.Scene.Cameras.Count; cameraIndex++)
        {
            Texture2D foreground = Context.Scene.PrimaryForeground[cameraIndex];
            Vector2 peak = m_peakDetectors[cameraIndex].FindPeak(foreground);
            Vector2 refined = m_peakLocator.LocatePeak(foreground, peak);
            Context.Project.CalibrationFrames[Context.CurrentFrame].Points[cameraIndex] = m_scale * refined;
            Context.Project.CalibrationFrames[Context.CurrentFrame].IsActive = true;
        }
        Context.Scene.RepaintAndPresent();
        if (Context.CurrentFrame + 1 < Context.Project.Frames.Length)
        {
            // The next frame shares this same array until its own completion assigns a new one.
            Context.Project.CalibrationFrames[Context.CurrentFrame + 1].Points = Context.Project.CalibrationFrames[Context.CurrentFrame].Points;
        }
        Advance();
    }

    protected override void Finish()
    {
        Context.AutoSave();
        Context.Scene.ProgressIndicator.SetEnabled(false);
        Context.Scene.RepaintAndPresent();
        // The calibration job starts only when the stage stopped at or past EndFrame.
        if (Context.CurrentFrame >= EndFrame)
        {
            m_calibrationJob = new CameraCalibrationJob(Context.Project, Context.Scene);
            m_calibrationJob.Start();
        }
    }

    public override void Stop()
    {
        base.Stop();
        if (m_calibrationJob != null)
        {
            m_calibrationJob.Cancel();
        }
        Context.Scene.ProgressIndicator.SetEnabled(false);
        Context.Scene.RepaintAndPresent();
    }
}
