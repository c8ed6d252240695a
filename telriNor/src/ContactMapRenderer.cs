/*
 * Computes a self-collision energy term for batches of character poses on the GPU. The constructor
 * gives every bone collision object a global index and lists every object pair of each colliding
 * bone pair. It stores their normalized indices in a pairCount × SampleSize texture.
 * ComputeCollisions encodes poses, renders bone segments with BoneCollisionMap, evaluates pairs in
 * collisionMap, and adds a smoothed cost per frame into the caller's array. ComputePoseMap and
 * ReadPoseValues run the same chain through finalMap, and CopyResult adds the collision texture
 * onto a caller's target.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class ContactMapRenderer : EnergyFunctionBase
{
    protected CharacterModel model;
    protected BoneCollisionMap boneRenderer;
    protected TiledRenderPass collisionMap;
    protected EffectPass2 finalMap;
    private PoseTextureEncoder poseEncoder;
    /// <summary>
    /// After construction this equals the total number of collision objects.
    /// </summary>
    protected int nextCollisionIndex;
    /// <summary>
    /// Maps a bone index and an object index within that bone to the object's global index.
    /// </summary>
    protected int[][] boneCollisionIndices;
    protected int pairCount;
    protected Texture2D pairTexture;
    protected Vector2[] pairCoords;

    private EffectParameter texelRadius;
    private EffectParameter boneOutputParam;

    private EffectPass2 copyPass;
    private EffectParameter averageDistanceParam;
    private Texture2D[] renderTargets;
    private Texture2D[] backTargets;

    /// <summary>
    /// Rows in every pose and pair texture; a batch may hold at most this many frames.
    /// </summary>
    protected readonly int SampleSize = 128;
    protected List<ContactMapRenderer.CollisionPair> pairs = new List<ContactMapRenderer.CollisionPair>();

    public ContactMapRenderer(CharacterModel model)
    {
        this.model = model;
        this.boneRenderer = new BoneCollisionMap(model.GraphicsDevice, model.Character3D, this.SampleSize);

        // Numbering walks bones and objects in the same order as BoneCollisionMap, so a global
        // index addresses its segment column. Bones with 2, 0 and 1 objects get [0,1], [] and [2].
        this.boneCollisionIndices = new int[model.Character3D.Bones.Count][];
        for (int i = 0; i < model.Character3D.Bones.Count; i++)
        {
            this.boneCollisionIndices[i] = new int[model.Character3D.Bones[i].CollisionObjects.Count];
            for (int j = 0; j < model.Character3D.Bones[i].CollisionObjects.Count; j++)
            {
                this.boneCollisionIndices[i][j] = this.nextCollisionIndex;
                this.nextCollisionIndex++;
            }
        }

        for (int i = 0; i < model.Character3D.Collisions.Count; i++)
        {
            // Each entry pairs two bones; every object of Key is crossed with every object of
            // Value, so 2 and 3 objects add 6 pairs.
            this.pairCount +=
                model.Character3D.Collisions[i].Key.CollisionObjects.Count *
                model.Character3D.Collisions[i].Value.CollisionObjects.Count;
            for (int j = 0; j < model.Character3D.Collisions[i].Key.CollisionObjects.Count; j++)
            {
                for (int k = 0; k < model.Character3D.Collisions[i].Value.CollisionObjects.Count; k++)
                {
                    ContactMapRenderer.CollisionPair cr = new ContactMapRenderer.CollisionPair();
                    cr.firstBone = model.Character3D.Collisions[i].Key;
                    cr.secondBone = model.Character3D.Collisions[i].Value;
                    cr.firstIndex = j;
                    cr.secondIndex = k;
                    // Lookup uses Bone3D.Index, while the table above was filled by list position,
                    // so each bone's Index must equal its position in Bones.
                    cr.firstCollisionIndex = this.boneCollisionIndices[cr.firstBone.Index][j];
                    cr.secondCollisionIndex = this.boneCollisionIndices[cr.secondBone.Index][k];
                    this.pairs.Add(cr);
                }
            }
        }

        // The layout is row-major with width pairCount: row i holds all pairs for sample i. Each
        // row repeats the same pair coordinates.
        this.pairCoords = new Vector2[this.pairCount * this.SampleSize];
        for (int i = 0; i < this.SampleSize; i++)
        {
            for (int j = 0; j < this.pairs.Count; j++)
            {
                this.pairCoords[i * this.pairs.Count + j].X = PostProcessEffect.ToNormalized(this.pairs[j].firstCollisionIndex, this.nextCollisionIndex);
                this.pairCoords[i * this.pairs.Count + j].Y = PostProcessEffect.ToNormalized(this.pairs[j].secondCollisionIndex, this.nextCollisionIndex);
            }
        }

        this.pairTexture = new Texture2D(model.GraphicsDevice, this.pairCount, this.SampleSize, 1, TextureUsage.None, SurfaceFormat.Vector2);
        this.pairTexture.SetData<Vector2>(this.pairCoords);

        this.collisionMap = new TiledRenderPass(model.GraphicsDevice, "AbsoluteJointRadiusMap", SurfaceFormat.Single, this.pairCount, this.SampleSize);
        this.collisionMap.GetEffect().Parameters["texelOffset"].SetValue(1e-07f);

        this.finalMap = new EffectPass2(model.GraphicsDevice, "AbsoluteJointRadiusMap", SurfaceFormat.Single, this.pairCount, this.SampleSize);
        this.finalMap.GetEffect().Parameters["texelOffset"].SetValue(1e-07f);

        this.poseEncoder = new PoseTextureEncoder(model.GraphicsDevice, model.Character3D, this.SampleSize);

        // Despite its name, this parameter receives the bone segment texture in RenderPoses.
        this.texelRadius = this.collisionMap.GetEffect().Parameters["texelRadius"];
        this.boneOutputParam = this.collisionMap.GetEffect().Parameters[StringLookup.LoadString(-1634227026)];

        this.copyPass = new EffectPass2(model.GraphicsDevice, StringLookup.LoadString(-1634227015), SurfaceFormat.Single, 1, this.SampleSize);
        this.averageDistanceParam = this.copyPass.GetEffect().Parameters[StringLookup.LoadString(-1634227044)];

        // Filling all slots with the bind pose ensures the pose textures hold valid data before
        // the first batch.
        this.InitializePoses();
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this.renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] value)
    {
        this.renderTargets = value;
    }

    public override Texture2D[] GetBackTargets()
    {
        return this.backTargets;
    }

    public override void SetBackTargets(Texture2D[] value)
    {
        this.backTargets = value;
    }

    /// <summary>
    /// There is no single output texture; results are read through AccumulateCollisions,
    /// ReadPoseValues or CopyResult.
    /// </summary>
    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    private void InitializePoses()
    {
        AnimationFrame[] frames = new AnimationFrame[this.SampleSize];
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i] = new AnimationFrame();
            frames[i].pose = this.model.Character3D.BindPose.Clone();
        }

        this.poseEncoder.UpdateFromStates(frames);
    }

    public override void PrepareFrame(int currentFrame, CharacterModel model)
    {
        base.PrepareFrame(currentFrame, model);
        // AverageDistance is pushed to the copy shader on each frame, after the base preparation.
        this.averageDistanceParam.SetValue((float)this.AverageDistance);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] value)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            // Frames without a pose get a copy of the current pose. This changes the caller's
            // frames.
            if (frames[i].pose == null)
            {
                frames[i].pose = this.model.Character3D.CurrentPose.Clone();
            }
        }

        // The frame count must not exceed SampleSize, and value must hold one entry per frame.
        this.poseEncoder.UpdateFromStates(frames);
        this.RenderPoses(frames.Length, this.poseEncoder);
        this.AccumulateCollisions(frames, value);
    }

    public void RenderPoses(int count, PoseTextureEncoder encoder)
    {
        // The encoder textures must be bound before the segments render. The segment outputs must
        // then be bound before the pair pass reads them.
        this.boneRenderer.poseTextureParam.SetValue(encoder.GetTarget().GetTexture());
        this.boneRenderer.poseTextureA.SetValue(encoder.RotationTarget.GetTexture());
        this.boneRenderer.poseTextureB.SetValue(encoder.TranslationTarget.GetTexture());
        this.boneRenderer.poseTextureC.SetValue(encoder.WeightTarget.GetTexture());
        this.boneRenderer.Render(count);

        this.texelRadius.SetValue(this.boneRenderer.GetTarget().GetTexture());
        this.boneOutputParam.SetValue(this.boneRenderer.outputTarget.GetTexture());
        this.collisionMap.RenderWithTextures((TextureSurface)this.pairTexture, null, count);
    }

    public Texture2D ComputePoseMap(AnimationFrame[] frames)
    {
        this.poseEncoder.UpdateFromStates(frames);

        this.boneRenderer.poseTextureParam.SetValue(this.poseEncoder.GetTarget().GetTexture());
        this.boneRenderer.poseTextureA.SetValue(this.poseEncoder.RotationTarget.GetTexture());
        this.boneRenderer.poseTextureB.SetValue(this.poseEncoder.TranslationTarget.GetTexture());
        this.boneRenderer.poseTextureC.SetValue(this.poseEncoder.WeightTarget.GetTexture());
        this.boneRenderer.Render(frames.Length);

        this.finalMap.GetEffect().Parameters["texelRadius"].SetValue(this.boneRenderer.GetTarget().GetTexture());
        this.finalMap.GetEffect().Parameters[StringLookup.LoadString(-1634227026)].SetValue(this.boneRenderer.outputTarget.GetTexture());
        // Unlike RenderPoses, this uses finalMap and returns its texture to the caller.
        return this.finalMap.Apply(this.pairTexture);
    }

    public float[] ReadPoseValues(AnimationFrame[] frames)
    {
        Texture2D retVal;
        float[] floats;

        retVal = this.ComputePoseMap(frames);
        // One float per texel; for example, 6 pairs × 128 rows gives 768 values.
        floats = new float[retVal.Width * retVal.Height];
        retVal.GetData<float>(floats);
        return floats;
    }

    public void AccumulateCollisions(AnimationFrame[] frames, double[] opt)
    {
        float[] retArr = new float[opt.Length];

        // Unbinding target 0 ensures the collision target is no longer attached when its texture
        // is read.
        this.model.GraphicsDevice.SetRenderTarget(0, null);

        Texture2D collisionTex = this.collisionMap.GetTarget().GetTexture();
        // If the height matches, the whole texture is read. Otherwise only the first column is
        // read, one row per entry; for 40 frames the rectangle is (0, 0, 1, 40).
        if (collisionTex.Height == retArr.Length)
        {
            collisionTex.GetData<float>(retArr);
        }
        else
        {
            Rectangle sourceRect = new Rectangle(0, 0, 1, retArr.Length);

            collisionTex.GetData<float>(0, sourceRect, retArr, 0, retArr.Length);
        }

        for (int i = 0; i < opt.Length; i++)
        {
            // The cost is added rather than assigned, so the caller's array can accumulate several
            // energy terms.
            opt[i] += CollisionCostEvaluator.SmoothCost(retArr[i], this.AverageDistance);
        }

        EnergyFunctionBase.Discard(opt);
    }

    public void CopyResult(RenderTarget2D output)
    {
        this.model.GraphicsDevice.SetRenderTarget(0, null);

        Texture2D collisionTex = this.collisionMap.GetTarget().GetTexture();
        Rectangle sourceRect = new Rectangle(0, 0, collisionTex.Width, collisionTex.Height);

        // The draw is additive, so the collision values are summed onto what output already holds.
        this.copyPass.DrawAdditive((TextureSurface)collisionTex, output, sourceRect, sourceRect);
    }

    /// <summary>
    /// The indices say which object within each bone is meant; the collision indices are the global
    /// numbers used in the pair texture.
    /// </summary>
    protected sealed class CollisionPair
    {
        public Bone3D firstBone;
        public int firstIndex;
        public int firstCollisionIndex;
        public Bone3D secondBone;
        public int secondIndex;
        public int secondCollisionIndex;
    }
}
