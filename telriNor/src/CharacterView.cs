/*
 * Draws one animated character in a scene as a skin mesh, per-bone visuals, a center-of-mass
 * marker, ghost and skeleton strobes, a bounding rectangle and a motion trajectory, each behind
 * its own toggle. The Model constructor creates a SkinMesh. Its Initialize supplies the character,
 * and the marker, skeleton strobe and bounding renderers are built on that character. The
 * Character3D constructor has no skin and only optional ghost strobes. Initialize must run before
 * Update or Draw, because it allocates boneTransforms and the bone visuals, and both of those
 * first refresh the bone transforms so every helper works on the current pose.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;

public sealed class CharacterView : SceneComponent
{
    Model model;
    Character3D character3D;
    /// <summary>
    /// Absolute bone matrices copied from character3D on each Update and Draw; Initialize sizes the
    /// array to the bone count.
    /// </summary>
    Matrix[] boneTransforms;
    ColoredModel joints;
    CenterOfMassMarker centerOfMassMarker;

    public bool highlightBones;
    public bool showCenterOfMass;

    TimelineClip strobeRange;
    List<BoneVisual> boneVisualizers = new List<BoneVisual>();
    public bool showBoneVisuals = true;
    public bool showSkin = true;
    public bool showSkinDepth = true;
    /// <summary>
    /// Alpha applied to the skin and ghost strobes only while they draw. A value of 0 hides them,
    /// and any value below 1 also lets bone visuals draw when there is no skin.
    /// </summary>
    public float skinOpacity = 0.7f;
    GhostStrobeRenderer strobesAnimation;
    SkinMesh skin3D;
    BoundingRectRenderer boundingBoxVisualizer;
    TrajectoryRenderer trajectory;
    SkeletonStrobeRenderer strobeVisualizer;

    /// <summary>
    /// Handed to the trajectory as its blend clip and to the skeleton strobes as the previous clip
    /// on every Draw.
    /// </summary>
    public TimelineClip currentClip;

    public CharacterView(Model model)
        : base()
    {
        // This range becomes the active clip of the trajectory and of the skeleton strobes.
        StrobeRange = new TimelineClip(StringLookup.dun(-1634224076));
        this.model = model;
        skin3D = new SkinMesh();
    }
    public CharacterView(Character3D charS, List<Bone> tM)
        : base()
    {
        model = null;
        skin3D = null;
        character3D = charS;
        // Without a skin, bone direction display (ShowDirection is driven by showSkinDepth) and
        // collision highlighting start switched off.
        showSkinDepth = false;
        highlightBones = false;
        // Ghost strobes are created only when a bone list is given; Draw and Initialize skip them
        // when it is null.
        if (tM != null)
        {
            strobesAnimation = new GhostStrobeRenderer(charS, tM.ToArray());
        }
    }
    public Character3D Character
    {
        get { return character3D; }
    }
    public BoundingRectRenderer BoundingRectVisualizer
    {
        get { return boundingBoxVisualizer; }
        protected set { boundingBoxVisualizer = value; }
    }
    public SkinMesh Skin
    {
        get { return skin3D; }
    }
    public TrajectoryRenderer Trajectory
    {
        get { return trajectory; }
        protected set { trajectory = value; }
    }
    public SkeletonStrobeRenderer SkeletonStrobeVisualizer
    {
        get { return strobeVisualizer; }
        protected set { strobeVisualizer = value; }
    }
    public TimelineClip StrobeRange
    {
        get { return strobeRange; }
        protected set { strobeRange = value; }
    }
    public bool DepthEnabled
    {
        // Reads and writes the skin's reflective flag, so it relies on the skin created by the
        // Model constructor.
        get { return skin3D.IsReflective(); }
        set { skin3D.SetReflective(value); }
    }
    public AnimationFrame[] Frames
    {
        // Delegates to the skeleton strobe renderer, which is assigned only in Initialize and only
        // when a skin exists.
        get
        {
            return strobeVisualizer.Frames;
        }
        set
        {
            strobeVisualizer.Frames = value;
        }
    }
    public int LevelOfDetail
    {
        get
        {
            // Maps to the skin's secondary render pass; without a skin it reads 0 and ignores
            // writes.
            if (skin3D!=null)
                return skin3D.GetSecondaryRenderPass();
            return 0;
        }
        set
        {
            if (skin3D != null)
                skin3D.SetSecondaryRenderPass(value);
        }
    }


    public override void Initialize(Scene scene)
    {
        if (skin3D != null)
        {
            // The skin is initialized first because every later helper is built on the character
            // it then exposes.
            skin3D.Initialize(scene);
            character3D = skin3D.Character;

            joints = new ColoredModel(scene.Content.Load<Model>("DepthSenseVisualizer/Joint"));
            joints.Tint = Color.OrangeRed;

            centerOfMassMarker = new CenterOfMassMarker(character3D);
            centerOfMassMarker.Initialize(scene);

            SkeletonStrobeVisualizer = new SkeletonStrobeRenderer(character3D);
            SkeletonStrobeVisualizer.Initialize(scene);

            BoundingRectVisualizer = new BoundingRectRenderer(character3D);
            BoundingRectVisualizer.Initialize(scene);
        }
        // One transform slot per bone; UpdateBoneTransforms() relies on index i here matching
        // boneVisualizers[i].
        boneTransforms = new Matrix[character3D.Bones.Count];
        for (int i = 0; i < character3D.Bones.Count; i++)
        {
            BoneVisual bv = new BoneVisual(character3D.Bones[i]);
            // Without a model the bones get a green and orange palette; with one, BoneVisual keeps
            // its own defaults.
            if (model == null)
            {
                bv.DefaultColor = Color.Green;
                bv.HighlightColor = Color.Orange;
            }
            boneVisualizers.Add(bv);
            bv.Initialize(scene);
        }
        Trajectory = new TrajectoryRenderer();
        Trajectory.Initialize(scene);
        // The trajectory shares this character and StrobeRange, so changes to either show up in
        // its next Draw.
        Trajectory.character = character3D;
        Trajectory.activeClip = StrobeRange;
        if (strobesAnimation != null)
            strobesAnimation.Load(scene.Content);
    }

    public override void Update(Scene scene)
    {
        UpdateBoneTransforms();
        // When the skin is shown, each bone visual updates with collisions and mass forced on. The
        // loop after the updates restores both flags from highlightBones and showCenterOfMass.
        if (showSkin)
        {
            for (int i = 0; i < boneVisualizers.Count; i++)
            {
                boneVisualizers[i].ShowCollisions = true;
                boneVisualizers[i].ShowMass = true;
            }
        }
        for (int i = 0; i < boneVisualizers.Count; i++)
            boneVisualizers[i].Update(scene);
        for (int i = 0; i < boneVisualizers.Count; i++)
        {
            boneVisualizers[i].ShowCollisions = highlightBones;
            boneVisualizers[i].ShowMass = showCenterOfMass;
        }
    }

    public override void Draw(Scene scene)
    {
        UpdateBoneTransforms();
        if (BoundingRectVisualizer != null)
            BoundingRectVisualizer.Draw(scene);

        // Mass > 0 guards the center-of-mass computation; joints and the marker exist only when a
        // skin was initialized.
        if (character3D.Mass > 0 && showCenterOfMass && joints != null && centerOfMassMarker != null)
        {
            Vector3 comPosition = character3D.GetCenterOfMass(boneTransforms);
            // Example: a center of mass at (1, 0.9, 2) gives a ground point (1, 0, 2). The joint
            // mesh is drawn there flattened by scale (0.07, 0.01, 0.07), then at the center itself
            // scaled uniformly by 0.05.
            Vector3 comOnGround = comPosition;
            comOnGround.Y = 0;
            joints.SetTransform(Matrix.CreateScale(0.07f, 0.01f, 0.07f) * Matrix.CreateTranslation(comOnGround));
            joints.Draw(scene);
            joints.SetTransform(Matrix.CreateScale(0.05f, 0.05f, 0.05f) * Matrix.CreateTranslation(comPosition));
            joints.Draw(scene);
            centerOfMassMarker.Draw(scene);
        }
        if (showBoneVisuals)
        {
            // Bone visuals draw when a skin exists or the skin is partly transparent. Each draw
            // reapplies the display flags, because Update may have changed them.
            if (skin3D != null || skinOpacity<1)
            {
                for (int i = 0; i < boneVisualizers.Count; i++)
                {
                    boneVisualizers[i].ShowDirection = showSkinDepth;
                    boneVisualizers[i].ShowCollisions = highlightBones;
                    boneVisualizers[i].ShowMass = showCenterOfMass;
                    boneVisualizers[i].Draw(scene);
                }
            }
        }
        if (showSkin && skinOpacity>0)
        {
            if (skin3D!=null)
            {
                // The skin's own alpha is saved and restored so that skinOpacity affects only this
                // draw.
                float savedAlpha = skin3D.GetAlpha();
                skin3D.SetAlpha(skinOpacity);
                skin3D.Draw(scene);
                skin3D.SetAlpha(savedAlpha);
            }
            if (strobesAnimation!=null)
            {
                // Ghost strobes take their matrices and lighting from the scene and this
                // component, then draw the character's current pose.
                strobesAnimation.worldMatrix = GetTransform();
                strobesAnimation.viewMatrix = scene.View;
                strobesAnimation.projectionMatrix = scene.Projection;
                strobesAnimation.SetAlpha(skinOpacity);
                strobesAnimation.SetLightPosition(scene.Light.Position);
                strobesAnimation.SetAmbientLight(scene.Light.AmbientLightIntencity);
                strobesAnimation.Draw(character3D.CurrentPose);
            }
        }
        // Renders the skin at every FrameStep-th recorded pose inside StrobeRange at alpha 0.2,
        // but only when the range is non-empty.
        if (StrobeRange!=null  && StrobeRange.EndFrame>StrobeRange.BeginFrame && trajectory.poseSequence!=null 
            && strobeVisualizer.ShowActiveClip)
        {
            skin3D.SetAlpha(0.2f);
            int d = strobeVisualizer.FrameStep; 
            // Clamps the range to the recorded poses. Example: BeginFrame 0, EndFrame 100, 50
            // poses and FrameStep 10 give f = 49, so poses 0, 10, 20, 30 and 40 are drawn.
            int f = Math.Min(StrobeRange.EndFrame, trajectory.poseSequence.GetCount() - 1);
            int h;
            for (h = StrobeRange.BeginFrame; h <= f; h += d)
            {
                if (trajectory.poseSequence.GetPose(h)!=null && showSkin)
                    skin3D.RenderPose(scene, trajectory.poseSequence.GetPose(h));
            }
            // Skin alpha goes back to 1 rather than to a saved value, and every bone visual's
            // alpha is also set to 1.
            skin3D.SetAlpha(1);
            for (int i = 0; i < boneVisualizers.Count; i++)
                boneVisualizers[i].SetAlpha(1);
        }
        if (trajectory.isEnabled)
        {
            trajectory.blendClip = currentClip;
            trajectory.Draw(scene);
        }
        if (strobeVisualizer!=null && showBoneVisuals)
        {
            // The skeleton strobes receive the active range and the current clip on every draw,
            // before they render.
            strobeVisualizer.ActiveClip = StrobeRange;
            strobeVisualizer.PreviousClip = currentClip;
            strobeVisualizer.Draw(scene);
        }
    }
    void UpdateBoneTransforms()
    {
        // Places each bone visual at its bone's absolute matrix followed by this component's
        // transform. Index i must match between boneTransforms and boneVisualizers, as Initialize
        // builds them.
        character3D.CopyAbsoluteBoneTransformsTo(boneTransforms);
        for (int i = 0; i < boneVisualizers.Count; i++)
        {
            boneVisualizers[i].SetTransform(boneTransforms[i]*GetTransform());
        }
    }
}
