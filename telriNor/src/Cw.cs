/*
 * Holds several separate pieces of a motion-capture tool: two energy terms for animation frames, a
 * camera calibration step driven by differential evolution and a variant of it, an XML-backed pair
 * of entries, an Ascii85 decoder, and a filled-circle mesh drawer. The capsule term packs the
 * world-space capsule pairs of every frame into a float texture and reads a per-frame cost back
 * from a GPU render target. The foot term sums the same kind of cost on the CPU. The calibration
 * step runs one solver pass per dispatcher callback and reschedules itself until done. While it
 * runs, it turns calibration frames on or off by their reprojection error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using telriNor.CharacterAnimation;
using telriNor.CharacterAnimation.Collision;
using telriNor.MotionCapture;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

/// <summary>
/// Collision energy computed on the GPU: each frame's capsule pairs are uploaded as texels,
/// RenderTargetBuilder evaluates them, and one value per frame is added into the caller's results.
/// </summary>
public sealed class CapsuleCollisionTerm : EnergyFunctionBase
{
    private CharacterModel _host;
    private double[] _resultBuffer;
    private RenderTargetBuilder _renderTargetBuilder;
    private Texture2D _capsuleTexture;
    private int _capsuleCount;
    private Capsule[] _capsules;
    private Texture2D[] _renderTargets;
    private Texture2D[] _backTargets;
    /// <summary>
    /// Effect name that is handed to RenderTargetBuilder in the constructor.
    /// </summary>
    private string _effectName = StringLookup.LoadString(-1634227145);

    public CapsuleCollisionTerm(CharacterModel host)
    {
        _host = host;
        _resultBuffer = new double[1];
        // Input texture of 256 × 2048 Vector4 texels: each column is one frame and each row is one
        // slot of capsule-pair data, so at most 256 frames and 2048 rows fit.
        _capsuleTexture = new Texture2D(host.GraphicsDevice, 256, 2048, 1, TextureUsage.None, SurfaceFormat.Vector4);
        // 524288 is 256 × 2048, so this zero-fills every texel of the input texture.
        var initialData = new Vector4[524288];
        for (var i = 0; i < 524288; i++)
        {
            initialData[i] = new Vector4(0f, 0f, 0f, 0f);
        }
        _capsuleTexture.SetData(initialData);
        _renderTargetBuilder = new RenderTargetBuilder(host.GraphicsDevice, _effectName, SurfaceFormat.HalfVector2, 256, 512);
        _capsuleCount = 0;
        // The capsule count is the total number of collision objects over all bones. It fixes the
        // size of _capsules and the number of pair rows used in ComputeCollisions.
        for (var i = 0; i < host.Character3D.Bones.Count; i++)
        {
            Bone3D bone = host.Character3D.Bones[i];
            _capsuleCount += bone.CollisionObjects.Count;
        }
        _capsules = new Capsule[_capsuleCount];
    }

    public override Texture2D[] GetRenderTargets()
    {
        return _renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        _renderTargets = targets;
    }

    public override Texture2D[] GetBackTargets()
    {
        return _backTargets;
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        _backTargets = targets;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] resultsBuffer)
    {
        // Four rows per unordered capsule pair: for example, 5 capsules give 5·4/2 = 10 pairs and
        // 40 rows.
        var pairDataSize = _capsuleCount * (_capsuleCount - 1) / 2 * 4;
        var data = new Vector4[frames.Length * pairDataSize];
        var frameCount = frames.Length;
        for (var i = 0; i < frameCount; i++)
        {
            // idx restarts for each frame, so every frame fills the same rows in its own column,
            // and a given pair always lands on the same rows.
            var idx = 0;
            var capIdx = 0;
            for (var b = 0; b < _host.Character3D.Bones.Count; b++)
            {
                Bone3D bone = _host.Character3D.Bones[b];
                for (var c = 0; c < bone.CollisionObjects.Count; c++)
                {
                    // Each collision object is placed using this frame's cached bone matrix. Bones
                    // and their objects are walked in a fixed order, so capsule numbering is the
                    // same in every frame.
                    _capsules[capIdx++] = Capsule.Transform(bone.CollisionObjects[c], frames[i].matrixCache[bone.Index]);
                }
            }

            // Only pairs with j < k are emitted, so a capsule is never paired with itself and each
            // pair appears once.
            for (var j = 0; j < capIdx - 1; j++)
            {
                for (var k = j + 1; k < capIdx; k++)
                {
                    // The texel for row r and frame i is at r × frameCount + i. This matches a
                    // row-major rectangle frameCount wide. Each texel holds an endpoint in xyz and
                    // the radius in w.
                    data[idx * frameCount + i] = new Vector4(_capsules[j].StartPoint, _capsules[j].Radius);
                    data[(idx + 1) * frameCount + i] = new Vector4(_capsules[j].EndPoint, _capsules[j].Radius);
                    data[(idx + 2) * frameCount + i] = new Vector4(_capsules[k].StartPoint, _capsules[k].Radius);
                    data[(idx + 3) * frameCount + i] = new Vector4(_capsules[k].EndPoint, _capsules[k].Radius);
                    idx += 4;
                }
            }
        }

        // The upload covers only frameCount × pairDataSize texels, which must fit inside the 256 ×
        // 2048 texture.
        var region = new Rectangle(0, 0, frameCount, pairDataSize);
        // Sampler 0 is unbound first, because XNA refuses SetData on a texture that is still set
        // on the device.
        _host.GraphicsDevice.Textures[0] = null;
        _capsuleTexture.SetData(0, region, data, 0, data.Length, SetDataOptions.Discard);
        // Runs the effect over the uploaded texture into the builder's target, then reads the
        // per-frame values back into the caller's buffer.
        _renderTargetBuilder.CreateRenderTarget((TextureSurface)_capsuleTexture);
        ReadResults(resultsBuffer);
    }

    public void ReadResults(double[] results)
    {
        // The read path follows the target's actual surface format: HalfVector2 is decoded as
        // halves, and any other format is read as 32-bit floats.
        if (_renderTargetBuilder.GetTarget().Format != SurfaceFormat.HalfVector2)
        {
            ReadFloatResults(results);
        }
        else
        {
            ReadHalfResults(results);
        }
        Discard(results);
    }

    public void ReadHalfResults(double[] results)
    {
        var buffer = new HalfVector2[results.Length];
        // The render target is detached from the device before its texture is read back.
        _host.GraphicsDevice.SetRenderTarget(0, null);
        // Reads a single row of results.Length texels, one per frame, starting at the left edge.
        var region = new Rectangle(0, 0, buffer.Length, 1);
        _renderTargetBuilder.GetTarget().GetTexture().GetData(0, region, buffer, 0, buffer.Length);
        for (var i = 0; i < results.Length; i++)
        {
            // Only the X channel is used. It is added to whatever the results buffer already
            // holds, so several terms can accumulate into one buffer.
            results[i] += buffer[i].ToVector2().X;
        }
    }

    public void ReadFloatResults(double[] results)
    {
        var buffer = new float[results.Length];
        _host.GraphicsDevice.SetRenderTarget(0, null);
        var region = new Rectangle(0, 0, buffer.Length, 1);
        _renderTargetBuilder.GetTarget().GetTexture().GetData(0, region, buffer, 0, buffer.Length);
        for (var i = 0; i < results.Length; i++)
        {
            results[i] += buffer[i];
        }
    }
}

/// <summary>
/// A processing step that fits camera parameters with a differential evolution solver. It runs on
/// the dispatcher one Iterate call at a time, so the UI can repaint between generations.
/// </summary>
internal class CameraCalibrationStep : ProcessingStep
{
    protected int generationLimit;
    protected int[] cameraIndices;
    protected Project project;
    protected CharacterModel host;
    protected DifferentialEvolutionSolver solver;
    protected CalibrationProblem calibrationModel;
    protected CameraCalibrator reprojectionCalculator;
    private readonly bool prefilterFrames;
    private readonly int frameUpdateInterval;
    private readonly float errorThreshold;
    /// <summary>
    /// Generation budget indexed by camera count: 3 cameras get 700, and 8 or more get 2700.
    /// </summary>
    protected int[] generationLimits = new int[] { 0, 0, 600, 700, 1400, 1800, 2100, 2400, 2700 };

    public CameraCalibrationStep(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, int[] cameraIndices)
    {
        // A null camera list means every camera in the project.
        this.cameraIndices = cameraIndices ?? Enumerable.Range(0, project.Cameras.Count).ToArray();
        this.project = project;
        this.host = host;
        this.frameUpdateInterval = frameUpdateInterval;
        this.errorThreshold = errorThreshold;
        reprojectionCalculator = new CameraCalibrator(project, cameraIndices);
        // The count is capped at the last index, so 10 cameras use generationLimits[8] = 2700.
        generationLimit = generationLimits[Math.Min(this.cameraIndices.Length, generationLimits.Length - 1)];
    }

    /// <summary>
    /// Runs the main constructor with all cameras, then sets prefilterFrames, because a readonly
    /// field can only be assigned in a constructor.
    /// </summary>
    public CameraCalibrationStep(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, bool prefilterFrames)
        : this(project, host, frameUpdateInterval, errorThreshold, (int[])null)
    {
        this.prefilterFrames = prefilterFrames;
    }

    /// <summary>
    /// Factory hook called by Start, which subclasses override to solve a different problem with
    /// the same stepping.
    /// </summary>
    protected virtual CalibrationProblem CreateCalibrationProblem()
    {
        return new CalibrationProblem(project, host.GraphicsDevice, cameraIndices);
    }

    public override void Start()
    {
        calibrationModel = CreateCalibrationProblem();
        // The population size comes from the problem, while range, crossover rate and mutation
        // factor are fixed here.
        solver = new DifferentialEvolutionSolver(calibrationModel, new DifferentialEvolutionOperator());
        solver.range = 1d;
        solver.populationSize = calibrationModel.GetPopulationSize();
        solver.crossoverRate = 0.8;
        solver.mutationFactor = 0.9;
        host.ProgressIndicator.SetEnabled(true);
        // With prefiltering on, frames are processed and gated once with the fixed threshold
        // before the first generation.
        if (prefilterFrames)
        {
            reprojectionCalculator.ProcessAllFrames(errorThreshold);
            UpdateCalibrationFrames(false);
        }
        InvokeOnDispatcher(new ProcessingStep.Callback(Iterate));
    }

    /// <summary>
    /// One solver pass per call, then it either schedules OnCompleted or schedules itself again.
    /// </summary>
    private void Iterate()
    {
        solver.Solve();
        calibrationModel.ApplyBestSolution();
        CameraCalibrator.AllocateCameraResults(project);
        // Stops when cancelled or when the generation count reaches generationLimit.
        var finished = IsCancelled || !(solver.GetGenerationCount() < generationLimit);
        // An interval of zero or less turns off re-gating of frames by measured error during the
        // run.
        if (frameUpdateInterval > 0)
        {
            if (solver.GetGenerationCount() % frameUpdateInterval == 0)
            {
                UpdateCalibrationFrames(true);
            }
        }
        // Repaints every 10 generations to limit redraw cost, and always on the final pass.
        if (finished || solver.GetGenerationCount() % 10 == 0)
        {
            RepaintView();
            host.OnCameraChanged();
        }
        if (finished)
        {
            InvokeOnDispatcher(new ProcessingStep.Callback(OnCompleted));
            return;
        }
        InvokeOnDispatcher(new ProcessingStep.Callback(Iterate));
    }

    /// <summary>
    /// Applies the best solution again and gates frames with the fixed threshold, so the final
    /// frame set does not depend on the last measured-error gate.
    /// </summary>
    protected override void OnCompleted()
    {
        calibrationModel.ApplyBestSolution();
        CameraCalibrator.AllocateCameraResults(project);
        UpdateCalibrationFrames(false);
        host.ProgressIndicator.SetEnabled(false);
        RepaintView();
        base.OnCompleted();
    }

    protected void RepaintView()
    {
        host.RepaintAndPresent();
    }

    /// <summary>
    /// Recalibrates all frames, then marks each frame active or inactive using a per-camera error
    /// threshold. The solver's frame list and the camera statistics are refreshed afterwards.
    /// </summary>
    protected void UpdateCalibrationFrames(bool useMeasuredErrors)
    {
        reprojectionCalculator.CalibrateAllFrames();
        // Every frame is reset to active first, so frames whose Points are null stay active.
        foreach (CalibrationFrame frame in project.CalibrationFrames)
        {
            frame.IsActive = true;
        }

        var thresholds = new double[cameraIndices.Length];
        if (useMeasuredErrors)
        {
            for (var i = 0; i < cameraIndices.Length; i++)
            {
                CameraCalibrator.ReprojectionStats stats = reprojectionCalculator.ComputeStats(cameraIndices[i], true);
                var median = stats.MedianError;
                // The threshold is 8× the median below 2 and 4× at or above it. A median of 1.5
                // gives 12, and a median of 3 also gives 12.
                thresholds[i] = median < 2d ? median * 8d : median * 4d;
            }
        }
        else
        {
            // The fixed threshold scales with the first listed camera's resolution width and
            // applies to all cameras: 0.01 × 1920 gives 19.2.
            var threshold = errorThreshold * project.Cameras[cameraIndices[0]].ResolutionWidth;
            for (var i = 0; i < cameraIndices.Length; i++)
            {
                thresholds[i] = threshold;
            }
        }

        for (var frameIndex = 0; frameIndex < project.CalibrationFrames.Length; frameIndex++)
        {
            CalibrationFrame frame = project.CalibrationFrames[frameIndex];
            if (frame.Points != null)
            {
                var visibleCount = 0;
                var rejected = false;
                for (var i = 0; i < cameraIndices.Length; i++)
                {
                    var camera = cameraIndices[i];
                    // A camera counts toward visibleCount only when its flag on this frame is not
                    // set.
                    if (!frame.IsFlagSet(camera))
                    {
                        visibleCount++;
                        var squaredError = reprojectionCalculator.GetSquaredError(frameIndex, camera);
                        var error = Math.Sqrt(squaredError);
                        // One camera over its threshold rejects the frame, so the remaining
                        // cameras are skipped.
                        if (error > thresholds[i])
                        {
                            rejected = true;
                            break;
                        }
                    }
                }
                // A frame stays active only if no camera rejected it, at least two cameras
                // counted, and it is neither the region's begin frame nor the frame just before
                // EndFrame.
                frame.IsActive = !rejected && visibleCount >= 2 && frameIndex != project.RegionOfInterest.BeginFrame && !(frameIndex == project.RegionOfInterest.EndFrame - 1);
            }
        }
        // The solver is told about the new active set before the statistics are recomputed.
        calibrationModel.RefreshActiveFrames();
        UpdateCameraStats();
    }

    /// <summary>
    /// The mean and median errors come from the filtered statistics. The bad-marker percentage
    /// compares the filtered frame count with the unfiltered one.
    /// </summary>
    private void UpdateCameraStats()
    {
        for (var i = 0; i < cameraIndices.Length; i++)
        {
            var camera = cameraIndices[i];
            CameraCalibrator.ReprojectionStats allStats = reprojectionCalculator.ComputeStats(camera, false);
            CameraCalibrator.ReprojectionStats filteredStats = reprojectionCalculator.ComputeStats(camera, true);
            project.Cameras[camera].Stats.AverageReprojectionError = (float)filteredStats.MeanError;
            project.Cameras[camera].Stats.MedianReprojectionError = (float)filteredStats.MedianError;
            if (allStats.FrameCount > 0)
            {
                // For example, 200 frames overall and 180 after filtering give 100 × 20 / 200 = 10
                // percent. Multiplying by 100f first keeps the division in floating point.
                project.Cameras[camera].Stats.BadMarkerPercent = 100f * (allStats.FrameCount - filteredStats.FrameCount) / allStats.FrameCount;
            }
            else
            {
                // With no frames, the percentage is set to 0 and the division is skipped.
                project.Cameras[camera].Stats.BadMarkerPercent = 0f;
            }
        }
    }
}

/// <summary>
/// An XML element holding a text entry and a named-colour entry, with value-style equality over the
/// two.
/// </summary>
internal sealed class CalibrationPair : XmlDocumentBase
{
    private XmlTextElement _primaryEntry;
    private NamedColor _secondaryEntry;

    public CalibrationPair(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }
        ExpectElement(reader, StringLookup.LoadString(-1634214927));
        // Each known child element name is mapped to a parser that reads the child and stores it
        // through its setter.
        ReadChildElements(reader, new Dictionary<string, Action>
        {
            { StringLookup.LoadString(-1634214973), () => SetPrimaryEntry(new XmlTextElement(reader)) },
            { StringLookup.LoadString(-1634215146), () => SetSecondaryEntry(new NamedColor(reader)) }
        });
    }

    public XmlTextElement GetPrimaryEntry()
    {
        return _primaryEntry;
    }

    public void SetPrimaryEntry(XmlTextElement entry)
    {
        _primaryEntry = entry;
    }

    public NamedColor GetSecondaryEntry()
    {
        return _secondaryEntry;
    }

    public void SetSecondaryEntry(NamedColor entry)
    {
        _secondaryEntry = entry;
    }

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }
        // Writes the same element name the reader expects, so a written pair can be read back.
        writer.WriteStartElement(StringLookup.LoadString(-1634214927));
        WriteObject(writer, GetPrimaryEntry());
        WriteObject(writer, GetSecondaryEntry());
        writer.WriteEndElement();
    }

    public override bool Equals(object obj)
    {
        var other = obj as CalibrationPair;
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        // The two pairs are equal when both entries compare equal with ==. A null argument or a
        // non-pair object gives false.
        return other.GetPrimaryEntry() == GetPrimaryEntry() && other.GetSecondaryEntry() == GetSecondaryEntry();
    }

    public override int GetHashCode()
    {
        // A null entry contributes 0, and the two hashes are combined with XOR.
        var primaryHash = GetPrimaryEntry() == null ? 0 : GetPrimaryEntry().GetHashCode();
        var secondaryHash = GetSecondaryEntry() == null ? 0 : GetSecondaryEntry().GetHashCode();
        return primaryHash ^ secondaryHash;
    }

    /// <summary>
    /// Two null references are equal. A null left side is unequal to any non-null right side, and
    /// otherwise the comparison goes to Equals.
    /// </summary>
    public static bool operator ==(CalibrationPair left, CalibrationPair right)
    {
        if (ReferenceEquals(left, null))
        {
            return ReferenceEquals(right, null);
        }
        return left.Equals(right);
    }

    public static bool operator !=(CalibrationPair left, CalibrationPair right)
    {
        return !(left == right);
    }
}

internal sealed partial class AlternateCameraCalibrationStep : CameraCalibrationStep
{
    public AlternateCameraCalibrationStep(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, bool prefilterFrames)
        : base(project, host, frameUpdateInterval, errorThreshold, prefilterFrames)
    {
    }

    /// <summary>
    /// Supplies a SyncDelayCalibration problem. Solving, frame gating and completion are inherited
    /// unchanged.
    /// </summary>
    protected override CalibrationProblem CreateCalibrationProblem()
    {
        return new SyncDelayCalibration(project, host.GraphicsDevice, cameraIndices);
    }
}

/// <summary>
/// CPU energy term that penalises the rotation of each foot relative to its first child's rest
/// offset, per frame.
/// </summary>
public sealed class FootSlideTerm : EnergyFunctionBase
{
    private CharacterModel _host;
    private Character3D _character;
    private Texture2D[] _renderTargets;
    private Texture2D[] _backTargets;

    public FootSlideTerm(CharacterModel host)
    {
        _host = host;
        _character = host.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return _renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        _renderTargets = targets;
    }

    public override Texture2D[] GetBackTargets()
    {
        return _backTargets;
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        _backTargets = targets;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] resultsBuffer)
    {
        for (var i = 0; i < frames.Length; i++)
        {
            // Frames without a pose add nothing to the results buffer.
            if (frames[i].pose != null)
            {
                resultsBuffer[i] += ComputeFootSlide(frames[i].pose);
            }
        }
        Discard(resultsBuffer);
    }

    private double ComputeFootSlide(Pose3D pose)
    {
        if (pose == null)
        {
            pose = _character.CurrentPose;
        }
        var error = 0d;
        error += ComputeBoneSlide(_character.RFoot, pose);
        error += ComputeBoneSlide(_character.LFoot, pose);
        // The sum for both feet is scaled by 5 × AverageDistance.
        error *= 5d * AverageDistance;
        return error;
    }

    /// <summary>
    /// Measures how far the foot's first child offset moves when rotated by the foot's pose
    /// rotation. For example, an offset of (0,0,1) turned 90° about Y becomes (1,0,0), giving √2.
    /// The bone must have at least one child.
    /// </summary>
    private double ComputeBoneSlide(Bone3D bone, Pose3D pose)
    {
        Vector3 offset = bone.Children[0].Offset;
        Vector3 rotated = Vector3.Transform(bone.Children[0].Offset, pose.Rotations[bone.Index]);
        var error = 1d * (rotated - offset).Length();
        return error;
    }
}

/// <summary>
/// Decodes Ascii85 text into bytes. Every 5 characters become 4 bytes, 'z' stands for four zero
/// bytes, and a short final group is padded.
/// </summary>
internal static class Ascii85Decoder
{
    /// <summary>
    /// Place values 85⁴, 85³, 85², 85¹ and 85⁰ for the five digits of a group.
    /// </summary>
    private static readonly uint[] Powers = new uint[] { 52200625u, 614125u, 7225u, 85u, 1u };

    public static byte[] Decode(string text)
    {
        if (text == null)
        {
            throw new Exception();
        }
        // Starts with the stream capacity set to 4/5 of the text length, the usual output size.
        using (var stream = new MemoryStream(text.Length * 4 / 5))
        {
            var count = 0;
            var value = 0u;
            foreach (var ch in text)
            {
                // 'z' is only honoured at a group boundary, where value is always 0, so four zero
                // bytes are written.
                if (ch == 'z' && count == 0)
                {
                    WriteValue(stream, value, 0);
                }
                else
                {
                    // Only characters '!' through 'u' are accepted, so whitespace or any other
                    // character throws.
                    if (ch < '!' || ch > 'u')
                    {
                        throw new Exception();
                    }
                    // Checked arithmetic throws OverflowException if a group exceeds 2³²−1, for
                    // example "s8W-\"".
                    value = checked(value + (uint)(Powers[count] * (ch - 33)));
                    count++;
                    if (count == 5)
                    {
                        WriteValue(stream, value, 0);
                        count = 0;
                        value = 0u;
                    }
                }
            }
            // A single leftover character cannot encode a byte and is rejected.
            if (count == 1)
            {
                throw new Exception();
            }
            if (count > 1)
            {
                // Missing digits are filled with 'u' (84), and then count − 1 bytes are kept: 3
                // leftover characters yield 2 bytes.
                for (var i = count; i < 5; i++)
                {
                    value = checked(value + 84u * Powers[i]);
                }
                WriteValue(stream, value, 5 - count);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Writes the four bytes of value in big-endian order, dropping the last padding bytes: padding
    /// 3 keeps 1 byte and padding 0 keeps all 4.
    /// </summary>
    private static void WriteValue(Stream stream, uint value, int padding)
    {
        stream.WriteByte((byte)(value >> 24));
        if (padding == 3)
        {
            return;
        }
        stream.WriteByte((byte)(value >> 16 & 255u));
        if (padding == 2)
        {
            return;
        }
        stream.WriteByte((byte)(value >> 8 & 255u));
        if (padding == 1)
        {
            return;
        }
        stream.WriteByte((byte)(value & 255u));
    }
}

/// <summary>
/// Builds a static triangle-fan circle once in the constructor and draws it with any effect.
/// </summary>
public sealed class CircleDrawer
{
    private VertexPositionColor[] _vertices;

    protected VertexBuffer vertexBuffer;

    protected IndexBuffer indexBuffer;

    protected GraphicsDevice graphicsDevice;

    protected VertexDeclaration vertexDeclaration;

    private float _radius;

    private int _segmentCount;

    public CircleDrawer(GraphicsDevice graphicsDevice, float radius, int segmentCount)
    {
        this.graphicsDevice = graphicsDevice;
        _radius = radius;
        _segmentCount = segmentCount;
        vertexDeclaration = new VertexDeclaration(graphicsDevice, VertexPositionColor.VertexElements);

        // The circle is a fan with the centre vertex plus segmentCount + 1 rim points. The first
        // rim point is repeated at the end to close the fan. For example, 4 segments give 6
        // vertices.
        _vertices = new VertexPositionColor[segmentCount + 2];
        // The centre is white and the rim black, so the rasterised colour fades from the middle to
        // the edge. The centre also has a different z from the rim.
        _vertices[0].Position = new Vector3(0, 0, 0.1f);
        _vertices[0].Color = Color.White;

        for (var i = 0; i <= segmentCount; i++)
        {
            // i runs up to segmentCount inclusive, so the angle covers 0 through 2π.
            var a = (float)(i * Math.PI * 2 / segmentCount);
            // X uses sine and Y uses cosine, so the first rim point is at (0, radius) and the rim
            // is traced from there.
            _vertices[i + 1].Position = new Vector3((float) (radius*Math.Sin(a)), (float) (radius*Math.Cos(a)),
                                                    0.5f);
            _vertices[i + 1].Color = Color.Black;
        }

        vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionColor.SizeInBytes*_vertices.Length,
                                        BufferUsage.WriteOnly);
        vertexBuffer.SetData(_vertices);


        // Each segment is one triangle of three 16-bit indices. Those indices limit segmentCount
        // + 1 to 32767.
        var indices = new short[segmentCount * 3];

        for (var i = 0; i < segmentCount; i++)
        {
            indices[i * 3] = 0;
            indices[i*3 + 1] = (short) (i + 1);
            indices[i*3 + 2] = (short) (i + 2);
        }

        // The buffer size is in bytes: two per 16-bit index.
        indexBuffer = new IndexBuffer(graphicsDevice, 2 * indices.Length, BufferUsage.WriteOnly,
                                      IndexElementSize.SixteenBits);
        indexBuffer.SetData(indices);
    }

    public void Draw(Effect effect)
    {
        graphicsDevice.VertexDeclaration = vertexDeclaration;
        graphicsDevice.Vertices[0].SetSource(vertexBuffer, 0, VertexPositionColor.SizeInBytes);
        graphicsDevice.Indices = indexBuffer;

        // SaveStateMode.None leaves device state as the effect set it once drawing ends.
        effect.Begin(SaveStateMode.None);
        for (var i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
        {
            var pass = effect.CurrentTechnique.Passes[i];
            pass.Begin();
            // segmentCount + 2 vertices are drawn as segmentCount triangles.
            graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _segmentCount + 2, 0, _segmentCount);
            pass.End();
        }
        effect.End();
    }
}
