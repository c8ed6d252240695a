/*
 * Skins many poses of one character mesh on the GPU in a single post-process pass, so that each
 * row of the output holds one frame's skinned vertices. The constructor uploads each vertex's rest
 * position, normal, blend weights, blend indices and mix weight into one-row textures that are
 * vertex-count wide. It then builds the two pose encoders and binds the effect's textures.
 * Transform runs a fixed order: AbsPoseBatch.UpdateFromStates, then
 * DualQuaternionPoseBatch.DrawPose from that encoder, then Apply, which reads both encoders'
 * textures. Init runs the same path once with bind poses, so the outputs hold valid data before
 * the first Transform.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.CharacterAnimation;

namespace telriNor.Skinning
{
    public class BatchSkinningFilter : PostProcessEffect
    {
        #region Fields

        Character3D character;
        ModelSkinner model;

        Vector4[] positions;
        Texture2D positionsTexture;

        Vector4[] normals;
        Texture2D normalsTexture;

        HalfVector4[] weights;
        Texture2D weightsTexture;

        //Indices can be in the form of vector4's of halfs, but as far as I understand, the indices there should 
        //be normal floats themselves, not offests in array data. So they can be stored as the data without any cast directly from the float4.
        HalfVector4[] indices;
        Texture2D indicesTexture;

        /// <summary>
        /// Holds one float per vertex, copied from model.GetVertexWeights and uploaded as a
        /// single-channel texture bound to MixTexture.
        /// </summary>
        float[] mixWeights;
        Texture2D mixTexture;

        EffectParameter dual0Param;
        EffectParameter dual1Param;
        /// <summary>
        /// Serves only as the source surface that sets the size of the draw: vertex count wide and
        /// maxBatchSize tall, matching the size passed to the base constructor. Its pixel data is
        /// never set here.
        /// </summary>
        Texture2D dummyTexture;

        EffectParameter translationsAndScalesParam;

        EffectParameter normalsTextureParam;
        EffectParameter positionsTextureParam;

        private bool enableNormals = true;

        EffectTechnique techniqueMain;
        EffectTechnique techniqueNoNormals;

        #endregion

        /// <summary>
        /// Sets the number of output rows, one per animation frame; both pose encoders are sized
        /// with it.
        /// </summary>
        public readonly int MaxBatchSize;
        public readonly PoseTextureEncoder AbsPoseBatch;
        public readonly SkinPoseRenderTarget DualQuaternionPoseBatch;

        private readonly RenderTarget2D normalsRT;

        #region Constructors

        /// <summary>
        /// The base effect is given the vertex count as width and maxBatchSize as height, so one
        /// texel stands for one vertex in one frame.
        /// </summary>
        public BatchSkinningFilter(GraphicsDevice device, Character3D character, ModelSkinner model, int maxBatchSize)
            : base(device, "MultiSkinning_DualQuaternion*", SurfaceFormat.Vector4, model.GetVertexCount(), maxBatchSize)
        {
            this.character = character;
            this.model = model;
            this.MaxBatchSize = maxBatchSize;

            SkinnedVertex[] skinnedVertices = model.BuildSkinnedVertices();
            
            positions = new Vector4[skinnedVertices.Length];
            normals = new Vector4[skinnedVertices.Length];
            weights = new HalfVector4[skinnedVertices.Length];
            indices = new HalfVector4[skinnedVertices.Length];
            mixWeights = new float[skinnedVertices.Length];

            positionsTexture = new Texture2D(device, skinnedVertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
            normalsTexture = new Texture2D(device, skinnedVertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Vector4);
            weightsTexture = new Texture2D(device, skinnedVertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.HalfVector4);
            indicesTexture = new Texture2D(device, skinnedVertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.HalfVector4);

            mixTexture = new Texture2D(device, skinnedVertices.Length, 1, 1, TextureUsage.None, SurfaceFormat.Single);
            
            for (int i = 0; i < skinnedVertices.Length; i++)
            {
                // A w of 1 makes each rest position a homogeneous point; normals are stored the
                // same way.
                positions[i] = new Vector4(skinnedVertices[i].Position, 1);
                normals[i] = new Vector4(skinnedVertices[i].Normal, 1);
                weights[i] = skinnedVertices[i].BlendWeight;
                indices[i] = new HalfVector4(skinnedVertices[i].BlendIdices.ToVector4());
                this.mixWeights[i] = model.GetVertexWeights()[i];
            }

            positionsTexture.SetData(positions);
            normalsTexture.SetData(normals);
            weightsTexture.SetData(weights);
            indicesTexture.SetData(indices);

            mixTexture.SetData(mixWeights);

            AbsPoseBatch = new PoseTextureEncoder(device, character, maxBatchSize);
            DualQuaternionPoseBatch = new SkinPoseRenderTarget(device, character, maxBatchSize);

            // Copies the main target's size and multisampling so the two can be bound together as
            // targets 0 and 1. PreserveContents keeps rows that a partial batch does not redraw.
            normalsRT = new RenderTarget2D(device, GetTarget().Width, GetTarget().Height, 1, SurfaceFormat.Vector4, GetTarget().MultiSampleType, GetTarget().MultiSampleQuality, RenderTargetUsage.PreserveContents);

            positionsTextureParam = effect.Parameters["PositionsTexture"];
            positionsTextureParam.SetValue(positionsTexture);

            normalsTextureParam = effect.Parameters["NormalsTexture"];
            normalsTextureParam.SetValue(normalsTexture);
                        
            effect.Parameters["Bones"].SetValue(character.Bones.Count);
            effect.Parameters["WeightsTexture"].SetValue(weightsTexture);
            effect.Parameters["IndicesTexture"].SetValue(indicesTexture);
            effect.Parameters["MixTexture"].SetValue(mixTexture);

            dual0Param = effect.Parameters["Dual0Texture"];
            dual1Param = effect.Parameters["Dual1Texture"];

            translationsAndScalesParam = effect.Parameters["TranslationsAndScalesTexture"];

            techniqueMain = effect.Techniques[0];
            // Technique 0 writes normals; this one skips them, and EnableNormals switches between
            // the two.
            techniqueNoNormals = effect.Techniques["MultiSkinningNoNormals_DualQuaternion"];

            dummyTexture = new Texture2D(device, skinnedVertices.Length, maxBatchSize, 1, TextureUsage.None, SurfaceFormat.Color);

            // Must run last, because Apply needs the textures, parameters and encoders set up
            // above.
            Init();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Enables or disables transformation of the normal vectors. TRUE by default. Disable it if you don't need transformed normals for better performance. 
        /// You can see the transformed normals by calling GetTransformedNormals().
        /// </summary>
        public bool EnableNormals
        {
            get { return enableNormals; }
            // Changes only the technique; Apply and GetTransformedNormals read the same flag to
            // decide whether normalsRT is bound or returned.
            set { enableNormals = value; effect.CurrentTechnique = enableNormals ? techniqueMain : techniqueNoNormals; }
        }

        /// <summary>
        /// Returns the texture with the transformed normals of the last processed batch.
        /// </summary>
        /// <returns>Transformed normals, or null if normals are disabled.</returns>
        public Texture2D GetTransformedNormals()
        {
            if (!enableNormals)
                return null;

            return normalsRT.GetTexture();
        }

        /// <summary>
        /// Pushes the bone offsets first, then refreshes the bind matrices of the dual quaternion
        /// encoder; the change shows up in the next Transform.
        /// </summary>
        public void UploadAdjustedJointOffsets()
        {
            AbsPoseBatch.UploadBoneOffsets();
            DualQuaternionPoseBatch.UpdateBindMatrices();
        }

        /// <summary>
        /// Rebinds the rest-pose source textures for later passes without touching the ones built
        /// in the constructor. Replacements need the same one-texel-per-vertex layout.
        /// </summary>
        public void Set(Texture2D positionsTexture, Texture2D normalsTexture)
        {
            this.positionsTextureParam.SetValue(positionsTexture);
            this.normalsTextureParam.SetValue(normalsTexture);
        }

        #endregion

        #region Private methods

        private void Init()
        {
            AnimationFrame[] frames = new AnimationFrame[MaxBatchSize];
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i] = new AnimationFrame();
                // Each frame gets its own clone, so the batch frames do not share the character's
                // bind pose object.
                frames[i].pose = character.BindPose.Clone();
            }
            
            AbsPoseBatch.UpdateFromStates(frames);
            DualQuaternionPoseBatch.DrawPose(AbsPoseBatch, frames.Length);

            Apply(frames);
        }

        public void Transform(AnimationFrame[] frames)
        {
            this.AbsPoseBatch.UpdateFromStates(frames);
            this.DualQuaternionPoseBatch.DrawPose(AbsPoseBatch, frames.Length);

            Apply(frames);
        }

        /// <summary>
        /// Expects both encoders to have been updated with the same frames just before this call.
        /// </summary>
        private void Apply(AnimationFrame[] frames)
        {
            // Blending is turned off so each output texel is written as computed, not mixed with
            // what the target held before.
            device.RenderState.AlphaBlendEnable = false;

            base.BindTarget();

            if (enableNormals)
                device.SetRenderTarget(1, normalsRT);

            // The two dual quaternion textures come from two different render targets of the pose
            // encoder.
            dual0Param.SetValue(DualQuaternionPoseBatch.GetTarget().GetTexture());
            dual1Param.SetValue(DualQuaternionPoseBatch.PoseRenderTarget.GetTexture());

            translationsAndScalesParam.SetValue(AbsPoseBatch.TranslationTexture);

            //Replace texture for rendering only the requested number of frames.
            if (frames.Length == MaxBatchSize)
            {
                ProcessSource((TextureSurface)dummyTexture);
            }
            else
            {
                // With 500 vertices and 3 frames this clips to 500x3, so only rows 0 to 2 are
                // drawn and the other rows keep their old contents.
                Rectangle clip = new Rectangle(0, 0, positions.Length, frames.Length);
                ProcessSourceRegion((TextureSurface)dummyTexture, clip, clip);
            }

            base.RestoreTarget();
                        
            // Unbinds target 1 once the pass is done, so later draws do not write into normalsRT.
            if (enableNormals)
                device.SetRenderTarget(1, null);
        }

        #endregion
    }
}
