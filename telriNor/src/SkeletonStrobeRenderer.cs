/*
 * Draws a strobe of a character's skeleton over a range of animation frames. Each bone other than
 * index 0, in every sampled frame, becomes one translucent instance of a shared primitive, and all
 * instances are drawn in one batch. Draw renders the previous clip in blue and the active clip in
 * red, each with its frame range clamped to Frames. Initialize must run before Draw because it
 * creates the overlay and the bone transform array.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;

public sealed class SkeletonStrobeRenderer : SceneComponent
{
    public AnimationFrame[] Frames;
    public TimelineClip ActiveClip;
    public TimelineClip PreviousClip;
    public bool ShowPreviousClip;
    private Character3D character;
    private OverlayRenderer overlay;
    private Matrix[] boneTransforms;
    private InstancedMeshRenderer.InstanceData[] instances;
    public bool ShowActiveClip = true;
    /// <summary>
    /// Must be at least 1, since DrawClip divides by it and uses it as the loop step.
    /// </summary>
    public int FrameStep = 1;

    public SkeletonStrobeRenderer(Character3D character)
    {
        this.character = character;
    }

    public override void Initialize(Scene scene)
    {
        overlay = new OverlayRenderer();
        overlay.Initialize(scene);
        overlay.Tint = Color.Blue;
        overlay.IsVisible = false;
        overlay.SetAlpha(0.2f);
        overlay.lightingEnabled = false;
        boneTransforms = new Matrix[character.Bones.Count];
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        if (Frames != null && Frames.Length > 0)
        {
            if (PreviousClip != null && ShowPreviousClip)
            {
                // End is clamped to Frames.Length and begin to end, so a clip reaching past the
                // stored frames is cut off instead of indexing out of range.
                int end = Math.Min(PreviousClip.EndFrame, Frames.Length);
                int begin = Math.Min(PreviousClip.BeginFrame, end);
                Color color = new Color(Color.Blue, 0.2f);
                DrawClip(scene, begin, end, color);
            }
            if (ActiveClip != null && ShowActiveClip && ActiveClip.FramesCount > 0)
            {
                int end = Math.Min(ActiveClip.EndFrame, Frames.Length);
                int begin = Math.Min(ActiveClip.BeginFrame, end);
                Color color = new Color(Color.Red, 0.2f);
                DrawClip(scene, begin, end, color);
            }
        }
    }

    public void DrawClip(Scene scene, int beginFrame, int endFrame, Color color)
    {
        for (int i = 1; i < character.Bones.Count; i++)
        {
            Bone3D bone = character.Bones[i];
            Vector3 up = GradientPrimitive.GetUpOffset();
            // Example: an up offset of length 1 and a bone offset of length 0.4 give a Y scale of
            // 0.4, which stretches the primitive to the bone's length before it is rotated onto
            // the bone's direction.
            float scale = bone.Offset.Length() / up.Length();
            boneTransforms[i] = Matrix.CreateScale(1f, scale, 1f) * VectorMath.RotationMatrixBetween(up, bone.Offset);
        }
        // Example: begin 0, end 10 and step 3 give 10 / 3 + 1 = 4 sampled frames (0, 3, 6 and 9),
        // each contributing one instance per bone except index 0.
        int frameCount = (endFrame - beginFrame) / FrameStep + 1;
        int instanceCount = frameCount * (character.Bones.Count - 1);
        // The instance array is reused across calls and reallocated only when the required count
        // changes.
        if (instances == null || instances.Length != instanceCount)
        {
            instances = new InstancedMeshRenderer.InstanceData[instanceCount];
        }
        int index = 0;
        for (int frame = beginFrame; frame < endFrame; frame += FrameStep)
        {
            Matrix[] absolutePose = character.ToAbsolutePose(Frames[frame].pose);
            for (int i = 1; i < character.Bones.Count; i++)
            {
                // Each bone's local transform is placed at its parent's absolute transform for
                // that frame's pose.
                instances[index].World = boneTransforms[i] * absolutePose[character.Bones[i].Parent.Index];
                instances[index].Tint = color.ToVector4();
                index++;
            }
        }
        // The component's own transform is applied to the whole overlay batch.
        overlay.SetTransform(GetTransform());
        overlay.DrawLit(scene, instances);
    }

    private sealed class OverlayRenderer : InstancedMeshRenderer
    {
        protected override SkinnedVertex2[] CreateVertices()
        {
            return GradientPrimitive.CreateDefaultVertices();
        }
    }
}
