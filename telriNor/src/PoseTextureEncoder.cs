/// <summary>
/// Packs character poses into GPU textures and feeds them to the effect, which renders into three
/// render targets alongside the base class's target. Each pose is one row: the rotation texture
/// holds one quaternion per bone, and the translation texture holds the root translation with scale
/// in w. Skeleton data (bone offsets, normalized parent indices and the deepest chain length) is
/// set up in the constructor, and bone offsets can be re-uploaded with UploadBoneOffsets. The
/// update methods store poses from row 0 onward, upload only those rows and render only that
/// region.
/// </summary>
public sealed class PoseTextureEncoder : PostProcessEffect
{
    private int capacity;
    
    private telriNor.CharacterAnimation.Character3D character;
    
    private int maxDepth;
    
    /// <summary>
    /// Per-bone AdjustedOffset with w = 1, one texel per bone in a single-row texture.
    /// </summary>
    private Microsoft.Xna.Framework.Vector4[] boneOffsets;
    
    private Microsoft.Xna.Framework.Graphics.Texture2D boneOffsetTexture;
    
    /// <summary>
    /// -1 marks a root; other entries hold the parent index as converted by ToNormalized.
    /// </summary>
    private float[] parentIndices;
    
    private Microsoft.Xna.Framework.Graphics.Texture2D parentTexture;
    
    /// <summary>
    /// Staging buffer by row: pose i occupies entries i*boneCount through i*boneCount + boneCount -
    /// 1.
    /// </summary>
    private Microsoft.Xna.Framework.Quaternion[] rotations;
    
    private Microsoft.Xna.Framework.Graphics.Texture2D rotationTexture;
    
    /// <summary>
    /// One entry per pose: root translation in xyz and the character scale in w.
    /// </summary>
    private Microsoft.Xna.Framework.Vector4[] translations;
    
    public Microsoft.Xna.Framework.Graphics.Texture2D TranslationTexture;
    
    public readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D RotationTarget;
    
    public readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D TranslationTarget;
    
    public readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D WeightTarget;
    
    public PoseTextureEncoder(Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice, telriNor.CharacterAnimation.Character3D character, int capacity) : 
            base(graphicsDevice, StringLookup.LoadString(-1634253787), Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4, character.Bones.Count, capacity)
    {
        this.capacity = capacity;
        this.character = character;
        this.rotations = new Microsoft.Xna.Framework.Quaternion[(character.Bones.Count * capacity)];
        this.rotationTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(graphicsDevice, character.Bones.Count, capacity, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4);
        this.translations = new Microsoft.Xna.Framework.Vector4[capacity];
        this.TranslationTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(graphicsDevice, 1, capacity, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4);
        // All three targets share the rotation texture's bones-by-capacity size and use
        // PreserveContents, so their contents survive target switches between partial renders.
        this.RotationTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(graphicsDevice, character.Bones.Count, capacity, 1, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4, Microsoft.Xna.Framework.Graphics.MultiSampleType.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.PreserveContents);
        this.TranslationTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(graphicsDevice, character.Bones.Count, capacity, 1, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4, Microsoft.Xna.Framework.Graphics.MultiSampleType.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.PreserveContents);
        this.WeightTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(graphicsDevice, character.Bones.Count, capacity, 1, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4, Microsoft.Xna.Framework.Graphics.MultiSampleType.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.PreserveContents);
        this.boneOffsets = new Microsoft.Xna.Framework.Vector4[character.Bones.Count];
        this.parentIndices = new float[character.Bones.Count];
        this.maxDepth = 0;
        for (int i = 0; (i < character.Bones.Count); i = (i + 1))
        {
            // Roots keep -1; a parent index is normalized against the bone count before it goes
            // into the float texture.
            this.parentIndices[i] = -1;
            if ((character.Bones[i].Parent != null))
            {
                int j = character.Bones[i].Parent.Index;
                this.parentIndices[i] = PostProcessEffect.ToNormalized(j, character.Bones.Count);
            }
            // maxDepth ends as the longest parent chain: for root, spine, neck, the neck has depth
            // 2.
            this.maxDepth = System.Math.Max(this.maxDepth, this.GetDepth(character.Bones[i], 0));
        }
        this.boneOffsetTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(graphicsDevice, character.Bones.Count, 1, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Vector4);
        this.UploadBoneOffsets();
        this.effect.Parameters[StringLookup.LoadString(-1634253776)].SetValue(this.boneOffsetTexture);
        this.parentTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(graphicsDevice, character.Bones.Count, 1, 1, Microsoft.Xna.Framework.Graphics.TextureUsage.None, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Single);
        this.parentTexture.SetData<float>(this.parentIndices);
        this.effect.Parameters[StringLookup.LoadString(-1634253815)].SetValue(this.parentTexture);
        this.effect.Parameters[StringLookup.LoadString(-1634253713)].SetValue(this.maxDepth);
        this.effect.Parameters[StringLookup.LoadString(-1634253702)].SetValue(this.rotationTexture);
        this.effect.Parameters[StringLookup.LoadString(-1634253739)].SetValue(this.TranslationTexture);
        // Fills every row with the bind pose so the targets hold output for all capacity rows
        // before any update.
        this.ResetToBindPose();
    }
    
    private void ResetToBindPose()
    {
        for (int i = 0; (i < this.capacity); i = (i + 1))
        {
            telriNor.CharacterAnimation.Pose3D pose = this.character.BindPose;
            // Bind-pose rotations go into row i, and the w of the translation takes the
            // character's scale.
            pose.Rotations.CopyTo(this.rotations, (i * this.character.Bones.Count));
            this.translations[i] = new Microsoft.Xna.Framework.Vector4(pose.Translation, 0);
            this.translations[i].W = this.character.Scale;
        }
        this.UploadPoseData(this.capacity);
        this.RenderPoses(this.capacity);
    }
    
    public void UploadBoneOffsets()
    {
        for (int i = 0; (i < this.character.Bones.Count); i = (i + 1))
        {
            this.boneOffsets[i] = new Microsoft.Xna.Framework.Vector4(this.character.Bones[i].AdjustedOffset, 1);
        }
        this.boneOffsetTexture.SetData<Microsoft.Xna.Framework.Vector4>(this.boneOffsets);
    }
    
    public void UpdateFromStates(AnimationFrame[] frames)
    {
        // Textures are unbound from the device first, since XNA does not allow SetData on a
        // texture that is still set on the device.
        telriNor.XnaIntegration.XnaBitmapConverter.UnbindAllTextures(this.device);
        // frames.Length must not exceed capacity, or the translations index goes out of range.
        for (int i = 0; (i < frames.Length); i = (i + 1))
        {
            this.StorePose(frames[i].pose, i, this.character.Scale);
        }
        this.UploadPoseData(frames.Length);
        this.RenderPoses(frames.Length);
    }
    
    public void UpdateFromPoses(telriNor.CharacterAnimation.Pose3D[] importPose)
    {
        telriNor.XnaIntegration.XnaBitmapConverter.UnbindAllTextures(this.device);
        for (int i = 0; (i < importPose.Length); i = (i + 1))
        {
            this.StorePose(importPose[i], i, this.character.Scale);
        }
        this.UploadPoseData(importPose.Length);
        this.RenderPoses(importPose.Length);
    }
    
    /// <summary>
    /// Wraps the single pose so it is written to row 0 and only that row is rendered.
    /// </summary>
    public void UpdateFromPose(telriNor.CharacterAnimation.Pose3D pose)
    {
        telriNor.CharacterAnimation.Pose3D[] poses = new telriNor.CharacterAnimation.Pose3D[] {
                pose};
        this.UpdateFromPoses(poses);
    }
    
    private void StorePose(telriNor.CharacterAnimation.Pose3D pose, int index, double scale)
    {
        // Assumes pose.Rotations has one entry per bone; a longer array would run into the next
        // pose's row.
        pose.Rotations.CopyTo(this.rotations, (index * this.character.Bones.Count));
        this.translations[index] = new Microsoft.Xna.Framework.Vector4(pose.Translation, 0);
        this.translations[index].W = ((float)(scale));
    }
    
    private void UploadPoseData(int len)
    {
        // Only the first len rows are written; e.g. 20 bones and 5 poses update a 20 by 5
        // rectangle from the first 100 quaternions.
        Microsoft.Xna.Framework.Rectangle updateRect = new Microsoft.Xna.Framework.Rectangle(0, 0, this.character.Bones.Count, len);
        this.rotationTexture.SetData<Microsoft.Xna.Framework.Quaternion>(0, updateRect, this.rotations, 0, (this.character.Bones.Count * len), Microsoft.Xna.Framework.Graphics.SetDataOptions.None);
        this.TranslationTexture.SetData<Microsoft.Xna.Framework.Vector4>(0, new Microsoft.Xna.Framework.Rectangle(0, 0, 1, len), this.translations, 0, len, Microsoft.Xna.Framework.Graphics.SetDataOptions.None);
    }
    
    private void RenderPoses(int len)
    {
        // Blending is off so the effect's outputs overwrite the targets instead of mixing with
        // earlier contents.
        this.device.RenderState.AlphaBlendEnable = false;
        base.BindTarget();
        // The rotation, translation and weight targets take slots 1 to 3, alongside the target
        // bound just above.
        this.device.SetRenderTarget(1, this.RotationTarget);
        this.device.SetRenderTarget(2, this.TranslationTarget);
        this.device.SetRenderTarget(3, this.WeightTarget);
        // A full batch processes the whole texture; a smaller one limits both source and
        // destination to the top len rows.
        if ((len == this.capacity))
        {
            this.ProcessSource((TextureSurface)this.rotationTexture);
        }
        else
        {
            Microsoft.Xna.Framework.Rectangle destinationRectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, this.character.Bones.Count, len);
            this.ProcessSourceRegion((TextureSurface)this.rotationTexture, destinationRectangle, destinationRectangle);
        }
        base.RestoreTarget();
        // Slots 1 to 3 are cleared after restoring so later drawing does not keep writing into
        // these targets.
        this.device.SetRenderTarget(1, null);
        this.device.SetRenderTarget(2, null);
        this.device.SetRenderTarget(3, null);
    }
    
    private int GetDepth(telriNor.CharacterAnimation.Bone3D bone, int depth)
    {
        // Counts parent steps up to the root, which has depth 0.
        if ((bone.Parent == null))
        {
            return depth;
        }
        return this.GetDepth(bone.Parent, (depth + 1));
    }
}
