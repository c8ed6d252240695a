using System;
using telriNor;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;

/// <summary>
/// Represents a command to export an animation
/// </summary>
internal sealed partial class AnimationExportCommand : IAnimationExportCommand
{
    private readonly MocapContext _context;
    private readonly Func<Character3D, BoneMapping> _createBoneMapping;

    /// <summary>
    /// Creates a command to export an animation
    /// </summary>
    /// <param name="context">The context</param>
    /// <param name="createBoneMapping">A function to create a bone mapping for a character</param>
    public AnimationExportCommand(MocapContext context, Func<Character3D, BoneMapping> createBoneMapping)
    {
        _context = context;
        _createBoneMapping = createBoneMapping;
    }

    /// <summary>
    /// Do the task for creating the animation file
    /// </summary>
    public void Do(TimelineClip takeRange, Func<string> createTakeFilename)
    {
        var parameters = GetExportParameters(takeRange);
        // An invalid range returns before the filename callback runs, so no file name is
        // requested.
        if (!CheckExportParameters(parameters)) return;
        var filePath = createTakeFilename();
        WriteToFile(filePath, parameters, _createBoneMapping(_context.Character3D));
    }

    /// <summary>
    /// Extracts <see cref="ExportParameters"/> from a <see cref="TimelineClip"/>
    /// </summary>
    /// <param name="takeRange">The TimelineClip</param>
    /// <returns>The extracted ExportParameters</returns>
    private ExportParameters GetExportParameters(TimelineClip takeRange)
    {
        // In preview the auto take is exported and takeRange is ignored.
        return _context.CurrentTrials.IsInPreview() ? _context.CurrentTrials.AutoTake : takeRange.ExportParameters;
    }

    /// <summary>
    /// Checks the specified <see cref="ExportParameters"/> for correct ranges
    /// </summary>
    /// <param name="parameters">The ExportParameters</param>
    /// <returns>True, if the check has succeeded, otherwise false</returns>
    private bool CheckExportParameters(ExportParameters parameters)
    {
        if (parameters.BeginFrame < 0) return false;
        // End minus begin must be at least 5. Example: begin 10 and end 14 is rejected; end 15
        // passes.
        if (parameters.EndFrame - parameters.BeginFrame < 5) return false;
        var isRangeExportable = _context.Project.IsRangeExportable(parameters.BeginFrame, parameters.EndFrame);
        return isRangeExportable;
    }

    /// <summary>
    /// Extracts a list of <see cref="Pose3D"/> objects from <see cref="ExportParameters"/>
    /// </summary>
    /// <param name="parameters">The ExportParameters</param>
    /// <returns>The extracted list</returns>
    private Pose3D[] GetPoses(ExportParameters parameters)
    {
        var poses = new Pose3D[parameters.LengthInFrames];
        // RecenterPoses transforms these clones in place.
        for (var i = 0; i < poses.Length; i++) poses[i] = _context.Project.Frames[parameters.BeginFrame + i].pose.Clone();
        if (_context.Project.Options.RecenterOnExportEnabled) RecenterPoses(poses);
        return poses;
    }

    /// <summary>
    /// Recenters poses
    /// </summary>
    /// <param name="poses">The deviating poses to be oriented toward the origin at first frame</param>
    private void RecenterPoses(Pose3D[] poses)
    {
        // Offset and rotation come from the first frame only. The same matrix is applied to every
        // frame, so motion relative to frame 0 is kept. With XNA row vectors the translation
        // applies before the rotation.
        _context.ComputeRecenterRotation(poses[0], out Microsoft.Xna.Framework.Vector3 position, out Microsoft.Xna.Framework.Quaternion rotation);
        var mat = Microsoft.Xna.Framework.Matrix.CreateTranslation(position) * Microsoft.Xna.Framework.Matrix.CreateFromQuaternion(rotation);
        for (var i = 0; i < poses.Length; i++)
        {
            Pose3D pose3D = poses[i];
            // Null poses are skipped.
            if (pose3D != null) pose3D.Transform(mat, rotation);
        }
    }
} // class AnimationExportCommand
