using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
namespace telriNor.SceneGraph
{
	
	/// <summary>
	/// This component draw a model being animated with a skeleton. The model is animated following the skeleton
	/// </summary>
	public sealed class SkinVisualiserHelper
	{
		private float scaleValue = 1.0f;

		#region Data in memory
		public Model SkinModel; // the model being animated

		private Vector3 rootPosition; // root position
		private Quaternion[] boneRotations;// array of quaternions for each bone
		private Matrix rootTransform; // original matrix of the root node
		public Effect CurrentEffect; // effect used for rendering

		private GraphicsDevice graphicsDevice;
		private int rootBoneIndex; //index of the model root bone
		private int basicTechnique; //BasicTechnique;
		private int basicTechniqueWithNormal; //BasicTechniqueWithNormal;
		private int depthMapTechnique; //DepthMapGenerationTechnique
		private int basicTechniqueSkinned; //BasicTechniqueSkinned;
		private int basicTechniqueWithNormalSkinned; //BasicTechniqueWithNormalSkinned;
		
		private RenderTarget2D depthRenderTarget; // render target for generating the texture map
		private Texture2D depthTexture; // depth texutre map

		private int depthMapResolution; //the depth texture map resolution
		public Matrix ViewMatrix; // camera view matrix
		public Matrix ProjectionMatrix;// camera projection matrix
		private EffectParameter radiusParameter; // radius parameter
		private Vector3 cameraPosition; // camera position
		private Vector3 lightDir; // light dir
		private float depthThreshold; // depth threshold
		private EffectParameter offsetXParameter; //_OffsetX parameter
		private EffectParameter offsetYParameter; //_OffsetY parameter
		private Matrix[] bindTransforms; // matrix of each bone
		private Matrix[] inverseBindTransforms; //inverse global matrix at the bind time
		private Matrix[] skinTransforms; // matrix of each bone multiplied by inverse bind time multiplied by global
		public Matrix WorldMatrix = Matrix.Identity; // the world matrix of the skinned charater
		private List<EffectParameter> depthTextureParameters = new List<EffectParameter>(); // depth map texture in the effect
		private List<EffectParameter> worldViewInverseParameters = new List<EffectParameter>(); // for wvi matrix in effect
		private List<EffectParameter> worldViewProjectionParameters = new List<EffectParameter>(); // for wvp matrix in effect
		private List<EffectParameter> worldLightProjectionParameters = new List<EffectParameter>(); // for wlp matrix in effect
		private List<EffectParameter> eyePositionParameters = new List<EffectParameter>(); // eyepos
		private List<EffectParameter> lightDirectionParameters = new List<EffectParameter>(); // light dir
		private List<EffectParameter> thresholdParameters = new List<EffectParameter>(); // _DepthThreshold
		private List<EffectParameter> poseParameters = new List<EffectParameter>(); // pose
		public static Vector4[] PaletteColors; // default colors
		/// <summary>
		/// Each instance copies the palette, so the color setters never change PaletteColors. The
		/// static constructor fills it before the first instance exists.
		/// </summary>
		private Vector4[] colors = PaletteColors.Clone() as Vector4[]; // colors
		private EffectParameter colorsParameter;
		private int skinnedBoneCount; //count of join involved in the suface deformation
		private int jointCount; //count of joint in the skeleton
		private EffectParameter vertexInfoParameter; // blending weights texture
		private EffectParameter blendWeightsParameter; // blending weights array
		private float[] blendWeights; // array with blend weight
		private EffectParameter boneImportanceParameter; // bone importances array
		private float[] boneImportances; // bone impotances array 
		public bool UseAlternate; // show blend weights if true
		private SkinnedVertex[] vertices; // vertices of the mesh
		private float maxHeight; // the largest height of the mesh
		#endregion
		public SkinVisualiserHelper()
		{
		}
		
		static SkinVisualiserHelper()
		{
			// Nine entries are uploaded, but only entries 0 to 6 have setters.
			var px = new Vector4[9];
			px[0] = Color.Violet.ToVector4();
			px[1] = Color.Indigo.ToVector4();
			px[2] = Color.Yellow.ToVector4();
			px[3] = Color.Gray.ToVector4();
			px[4] = Color.Magenta.ToVector4();
			px[5] = Color.Cyan.ToVector4();
			px[6] = Color.Orange.ToVector4();
			px[7] = Color.White.ToVector4();
			px[8] = Color.Black.ToVector4();
			PaletteColors = px;
		}
		#region Public methods
		public float GetScale()
		{
			return this.scaleValue;
		}


		/// <summary>
		/// Sets the scale of the model.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetScale(float value)
		{
			// Takes effect at the next ApplyPose, where scale is applied before the bone
			// transform.
			scaleValue = value;
		}

		/// <summary>
		/// Gets the depth texture map.
		/// </summary>
		/// <returns>The depth texture map.</returns>
		public Texture2D GetDepthTexture()
		{
			return this.depthTexture;
		}

		/// <summary>
		/// Gets the radius of kernel.
		/// </summary>
		/// <returns>The radius of kernel.</returns>
		public float GetRadius()
		{
			return this.radiusParameter.GetValueSingle();
		}

		/// <summary>
		/// Sets the radius of kernel.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetRadius(float value)
		{
			this.radiusParameter.SetValue(value);
		}

		/// <summary>
		/// Gets the light direction.
		/// </summary>
		/// <returns>The light direction.</returns>
		public Vector3 GetLightDirection()
		{
			// Reads and writes only the first part's parameter, and RenderDepthMap later
			// overwrites all of them.
			return this.lightDirectionParameters[0].GetValueVector3();
		}

		/// <summary>
		/// Sets the light direction.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetLightDirection(Vector3 value)
		{
			this.lightDirectionParameters[0].SetValue(value);
		}

		/// <summary>
		/// Gets the _OffsetX parameter in the kernel depth texture map
		/// </summary>
		/// <returns>The offset x.</returns>
		public float GetOffsetX()
		{
			return this.offsetXParameter.GetValueVector4().X;
		}

		/// <summary>
		/// Sets the _OffsetX parameter in the kernel depth textture map.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetOffsetX(float value)
		{
			// The value fills x, y and z with w fixed at 1, and the getter reads x back.
			this.offsetXParameter.SetValue(new Vector4(value, value, value, 1));
		}

		/// <summary>
		/// Gets the _OffsetY parameter in the kernel depth texture map
		/// </summary>
		/// <returns>The offset y.</returns>
		public float GetOffsetY()
		{
			return this.offsetYParameter.GetValueVector4().X;
		}

		/// <summary>
		/// Sets the _OffsetY parameter in the kernel depth textture map.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetOffsetY(float value)
		{
			this.offsetYParameter.SetValue(new Vector4(value, value, value, 1));
		}

		/// <summary>
		/// Gets the color[0];
		/// </summary>
		/// <returns>The color0.</returns>
		public Color GetPaletteColor0()
		{
			// Color stores bytes, so a value read back is rounded to steps of 1/255. Setters take
			// effect on the next ApplyPose.
			return new Color(this.colors[0]);
		}

		/// <summary>
		/// Sets the color[0];
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor0(Color value)
		{
			this.colors[0] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color1
		/// </summary>
		/// <returns>The color1.</returns>
		public Color GetPaletteColor1()
		{
			return new Color(this.colors[1]);
		}

		/// <summary>
		/// Sets the color1
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor1(Color value)
		{
			this.colors[1] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color2
		/// </summary>
		/// <returns>The color2.</returns>
		public Color GetPaletteColor2()
		{
			return new Color(this.colors[2]);
		}

		/// <summary>
		/// Sets the color2
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor2(Color value)
		{
			this.colors[2] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color3
		/// </summary>
		/// <returns>The color3.</returns>
		public Color GetPaletteColor3()
		{
			return new Color(this.colors[3]);
		}

		/// <summary>
		/// Sets the color3
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor3(Color value)
		{
			this.colors[3] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color4
		/// </summary>
		/// <returns>The color4.</returns>
		public Color GetPaletteColor4()
		{
			return new Color(this.colors[4]);
		}

		/// <summary>
		/// Sets the color4
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor4(Color value)
		{
			this.colors[4] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color5
		/// </summary>
		/// <returns>The color5.</returns>
		public Color GetPaletteColor5()
		{
			return new Color(this.colors[5]);
		}

		/// <summary>
		/// Sets the color5
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor5(Color value)
		{
			this.colors[5] = value.ToVector4();
		}

		/// <summary>
		/// Gets the color6
		/// </summary>
		/// <returns>The color6.</returns>
		public Color GetPaletteColor6()
		{
			return new Color(this.colors[6]);
		}

		/// <summary>
		/// Sets the color6.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetPaletteColor6(Color value)
		{
			this.colors[6] = value.ToVector4();
		}

		/// <summary>
		/// Gets the blending weights texture.
		/// </summary>
		/// <returns>The blending weights texture.</returns>
		private Texture2D GetVertexInfoTexture()
		{
			return this.vertexInfoParameter.GetValueTexture2D();
		}

		/// <summary>
		/// Gets array of blending weights
		/// </summary>
		/// <returns>The blending weights.</returns>
		public float[] GetBoneWeights()
		{
			// Returns the live array, so edits apply at the next ApplyPose upload and SkinVertices
			// call.
			return this.blendWeights;
		}

		/// <summary>
		/// Gets array of bone influances
		/// </summary>
		/// <returns>The bone influances.</returns>
		public float[] GetBoneImportances()
		{
			return this.boneImportances;
		}

		#endregion
		#region Preparing data 
		/// <summary>
		/// This function must be called once when the actual data is allocated.
		/// </summary>
		/// <param name="baseEffect">Effect.</param>
		/// <param name="vertexInfoTexture">Blending weights texture.</param>
		public void Initialize(Effect baseEffect, Texture2D vertexInfoTexture)
		{
			this.CurrentEffect = baseEffect;
			this.graphicsDevice = CurrentEffect.GraphicsDevice;
			this.rootBoneIndex = this.SkinModel.Bones[StringLookup.LoadString(-1634223605)].Index; // get index of the model root bone
			var root = this.SkinModel.Bones[StringLookup.LoadString(-1634223599)]; // name of the facebone - for now it is In the middle of hips
			this.rootTransform = root.Transform; // root node orginal transform matrix
			// Counts the bones from rootBoneIndex to the end, or stops just before the second
			// looked-up bone if it lies past the first. With 30 bones, rootBoneIndex 2 and that
			// bone at 20, this gives 18.
			this.skinnedBoneCount = this.SkinModel.Bones.Count - this.rootBoneIndex; //how much bones do we have? total count  - the number of ignored bones from the root
			if (root.Index > this.rootBoneIndex)
				this.skinnedBoneCount = root.Index - this.rootBoneIndex;
			this.skinTransforms = new Matrix[skinnedBoneCount]; //allocate space for practical matrix from the root
			this.boneRotations = new Quaternion[skinnedBoneCount]; // array of quaternions for the model rotation
			for (int i = 0; i < this.boneRotations.Length; i++)
				boneRotations[i] = Quaternion.Identity; //set the orientation of the model to identity
			this.bindTransforms = new Matrix[this.SkinModel.Bones.Count]; // bind time matrix
			this.SkinModel.CopyAbsoluteBoneTransformsTo(bindTransforms); // copy all bind matrix for every bone
			this.inverseBindTransforms = new Matrix[this.SkinModel.Bones.Count]; // new array
			for (int i = 0; i < this.SkinModel.Bones.Count; i++) // for every bone
				inverseBindTransforms[i] = rootTransform * Matrix.Invert(bindTransforms[i]); //set invers matrix taking into account the orignal node matrix

			// The parameter lists gain one entry per mesh part. Single-value fields such as
			// offsetXParameter, colorsParameter and radiusParameter end up pointing at the last
			// part's clone.
			foreach (var mesh in SkinModel.Meshes)
				foreach (var part in mesh.MeshParts) {
					// Each part must still hold a BasicEffect. After Initialize the parts carry
					// the cloned effect, so a second call would get null here and throw.
					var effectBase = part.Effect as BasicEffect;
					var effect = baseEffect.Clone(effectBase.GraphicsDevice);
					for (int i = 0; i < effect.Techniques.Count; i++) {//clone the effect and for every technique
						if (effect.Techniques[i].Name == StringLookup.LoadString(-1634223516))
							this.basicTechnique = i;
						if (effect.Techniques[i].Name == StringLookup.LoadString(-1634223489))
							this.basicTechniqueWithNormal = i;
						if (effect.Techniques[i].Name == StringLookup.LoadString(-1634223524))
							this.basicTechniqueSkinned = i;
						if (effect.Techniques[i].Name == StringLookup.LoadString(-1634223447))
							this.depthMapTechnique = i;
						if (effect.Techniques[i].Name == StringLookup.LoadString(-1634223474))
							this.basicTechniqueWithNormalSkinned = i;
					} // find indexes of the traniques
					this.depthTextureParameters.Add(effect.Parameters[StringLookup.LoadString(-1634223385)]); // parameter of depth texture
					// Also sets the width and height of the square depth render target.
					this.depthMapResolution = effect.Parameters[StringLookup.LoadString(-1634223362)].GetValueInt32();//texture width
					this.offsetXParameter = effect.Parameters[StringLookup.LoadString(-1634223924)]; // _OffsetX
					// Must follow the assignment above, since it writes through offsetXParameter.
					SetOffsetX(0.5f); // set default value
					this.offsetYParameter = effect.Parameters[StringLookup.LoadString(-1634223414)]; // _OffsetY
					SetOffsetY(0.5f); // set default value
					this.poseParameters.Add(effect.Parameters[StringLookup.LoadString(-1634253534)]); // pose
					this.worldViewInverseParameters.Add(effect.Parameters[StringLookup.LoadString(-1634223961)]); // WorldViewInverse
					this.worldViewProjectionParameters.Add(effect.Parameters[StringLookup.LoadString(-1634253506)]); // WorldViewProjection
					this.worldLightProjectionParameters.Add(effect.Parameters[StringLookup.LoadString(-1634253548)]); // WorldLight Projection
					this.eyePositionParameters.Add(effect.Parameters[StringLookup.LoadString(-1634223875)]); // EyePosition
					this.cameraPosition = this.eyePositionParameters[this.eyePositionParameters.Count - 1].GetValueVector3(); // store camera position
					this.lightDirectionParameters.Add(effect.Parameters[StringLookup.LoadString(-1634253451)]); // LightDirection
					this.lightDir = new Vector3(0.3f, -0.7f, -1.0f);
					this.lightDirectionParameters[this.lightDirectionParameters.Count - 1].SetValue(lightDir); // set default value
					this.thresholdParameters.Add(effect.Parameters[StringLookup.LoadString(-1634253500)]); // Threshold
					this.depthThreshold = this.thresholdParameters[this.thresholdParameters.Count - 1].GetValueSingle(); // store the default value
					this.colorsParameter = effect.Parameters[StringLookup.LoadString(-1634253487)]; // Colors
					part.Effect = effect; // and set the effect to the cirrent part of mesh
					this.jointCount = effect.Parameters[StringLookup.LoadString(-1634253396)].GetValueInt32(); // Default joint count
					this.vertexInfoParameter = effect.Parameters[StringLookup.LoadString(-1634253434)]; // VertexInfo
					this.vertexInfoParameter.SetValue(vertexInfoTexture); // set the importance texture
					this.blendWeightsParameter = effect.Parameters[StringLookup.LoadString(-1634253412)];
					blendWeights = new float[jointCount];
					// jointCount must be at least 3. Only slot 2 is nonzero, so SkinVertices
					// initially builds every vertex from that joint's rows alone.
					blendWeights[2] = 1.0f;

					this.blendWeightsParameter.SetValue(blendWeights);
					this.boneImportanceParameter = effect.Parameters[StringLookup.LoadString(-1634253333)]; // BoneImportance
					// Starts at zero, so the normal offset in SkinVertices adds nothing until
					// these values are changed.
					boneImportances = new float[skinnedBoneCount];
					this.radiusParameter = effect.Parameters[StringLookup.LoadString(-1634223232)]; // radius

				}
			this.rootPosition = SkinModel.Bones[this.rootBoneIndex].Transform.Translation; //default root node position
			for (int i = 0; i < boneRotations.Length; i++) // for every joint that is belongs to the tracker
				boneRotations[i] = Quaternion.CreateFromRotationMatrix(SkinModel.Bones[i + this.rootBoneIndex].Transform); // init quaternions
										
			// Camera at z = -4 looking at the origin, with a 4:3 aspect below.
			ViewMatrix = Matrix.CreateLookAt(new Vector3(0.0f, 0.0f, -4f), Vector3.Zero, Vector3.Up);
			ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 4.0f / 3.0f, 0.1f, 100f);
			// Must follow the loop, because UpdatePose uses the transform arrays and the colors
			// and blend-weight parameters set up there.
			UpdatePose();
			this.depthRenderTarget = new RenderTarget2D(graphicsDevice, depthMapResolution, depthMapResolution, 1, SurfaceFormat.Vector4, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
			this.depthTexture = null; // init as null
			LoadVertices();
			// Reads the vertices array, so it must run after LoadVertices.
			SkinVertices();
		}

		#endregion
		#region Update every frame
		/// <summary>
		/// This function will be called each frame
		/// </summary>
		/// <param name="matrices">Matrices.</param>
		internal void UpdateSkinMatrices(Matrix[] matrices)
		{
			// matrices must hold at least skinTransforms.Length entries, and extra entries are
			// ignored. ApplyPose then adds scale and inverse bind to the copied matrices.
			Array.Copy(matrices, this.skinTransforms, skinTransforms.Length);
			ApplyPose();
		}

		/// <summary>
		/// Updates the pose.
		/// </summary>
		private void UpdatePose()
		{
			for (int i = 0; i < skinTransforms.Length; i++) {// for every bone w are tracking
				if (i == 0) {
					// The root bone's own translation is replaced by rootPosition.
					skinTransforms[i] = Matrix.CreateFromQuaternion(boneRotations[0]) * Matrix.CreateTranslation(this.rootPosition);
					// for the root bone we only rotate and move it
				} else {
					skinTransforms[i] = Matrix.CreateFromQuaternion(boneRotations[i]); //set orientation
					skinTransforms[i].Translation = this.SkinModel.Bones[i + this.rootBoneIndex].Transform.Translation;
					//next row sets the total orienation of the parent multiler the child 
					int baseIndex = this.SkinModel.Bones[i + this.rootBoneIndex].Parent.Index - rootBoneIndex;
					// Row-vector order: child local times parent global.
					Matrix.Multiply(ref this.skinTransforms[i], ref this.skinTransforms[baseIndex], out this.skinTransforms[i]);
				}
			}
			ApplyPose();
		}

		private void ApplyPose()
		{
			var scale = Matrix.CreateScale(this.GetScale());
			for (int i = 0; i < skinTransforms.Length; i++) {
				// Multiplies in place, so every call builds inverseBind * scale * skin on top of
				// the current contents. skinTransforms must be refilled by UpdateSkinMatrices or
				// UpdatePose before each call, or the scale and inverse bind compound.
				Matrix.Multiply(ref scale, ref this.skinTransforms[i], out this.skinTransforms[i]);
				Matrix.Multiply(ref this.inverseBindTransforms[i + this.rootBoneIndex], ref this.skinTransforms[i], out this.skinTransforms[i]);
				//we take into account the inverse bind time matrix and thatm transform from the offset
			}
			// Resets the eye to (0, 0, 4) on every pose, and RenderDepthMap places the light
			// there.
			this.cameraPosition = new Vector3(0, 0, 4);
			foreach (var val in this.poseParameters)
				val.SetValue(skinTransforms); //transfere the matrices to the shader
			foreach (var val in this.worldViewInverseParameters) {
				// Inverse transpose of the world matrix alone, without the view.
				var wvi = Matrix.Transpose(Matrix.Invert(this.WorldMatrix));
				val.SetValue(wvi);
			}
			foreach (var val in this.worldViewProjectionParameters)
				val.SetValue(WorldMatrix * this.ViewMatrix * this.ProjectionMatrix);
			colorsParameter.SetValue(colors);
			if (UseAlternate) {
				blendWeightsParameter.SetValue(blendWeights);
				boneImportanceParameter.SetValue(boneImportances);
				SetTechnique(this.basicTechniqueWithNormalSkinned);
			} else
				SetTechnique(this.basicTechnique);
		}

		public void Draw()
		{
			if (SkinModel != null) {
				foreach (var mesh in SkinModel.Meshes) {
					// SaveStateMode.None leaves render states as the effect set them.
					mesh.Draw(SaveStateMode.None);
				}
			}
		}

		private void SetTechnique(int techniqueIndex)
		{
			foreach (var mesh in SkinModel.Meshes) { // for all the meshes - this is just one in our case

				foreach (var effect in mesh.Effects) // for all effect objects of the mesh
					effect.CurrentTechnique = effect.Techniques[techniqueIndex]; // set the technique
			}
		}


		#endregion
		#region Depth map
		/// <summary>
		/// This function bakes the deapth map
		/// </summary>
		private void RenderDepthMap()
		{
			foreach (var val in eyePositionParameters) {
				val.SetValue(this.cameraPosition); // transfer current view vector
			}
			// If the camera and root coincide this vector is zero, Normalize yields NaN and the
			// look-at below has no defined direction.
			lightDir = this.rootPosition - this.cameraPosition; // get normalized directional light from camera position
			lightDir = Vector3.Transform(lightDir, ViewMatrix);
			lightDir.Normalize();
			foreach (var lightDirection in lightDirectionParameters)
				lightDirection.SetValue(lightDir);
			foreach (var lightDirection in lightDirectionParameters)
				lightDirection.SetValue(lightDir);
			var lightView = Matrix.CreateLookAt(this.cameraPosition, this.rootPosition, Vector3.Up); // create view matrix for the light, ignoring the vertical rotation
			// TwoPi / 4 is a 90 degree field of view, and aspect 1 matches the square render
			// target.
			var lightPerf = Matrix.CreatePerspectiveFieldOfView(MathHelper.TwoPi / 4 /*(angle) */, 1f, 0.01f, 100); // for now we suppose that the light' field of view == PI / 2
			var wlp = this.WorldMatrix * lightView * lightPerf;
			foreach (var val in worldLightProjectionParameters)
				val.SetValue(wlp);
			var renderTarget = (RenderTarget2D)graphicsDevice.GetRenderTarget(0);
			graphicsDevice.SetRenderTarget(0, this.depthRenderTarget);
			SetTechnique(this.depthMapTechnique);
			// Texels the mesh does not cover keep this clear value.
			graphicsDevice.Clear(Color.Red); // red is also the max value
			foreach (var val in SkinModel.Meshes) {
				val.Draw(SaveStateMode.None);
			}
			// Switching back to the previous target resolves depthRenderTarget, so GetTexture has
			// to come after it.
			graphicsDevice.SetRenderTarget(0, renderTarget);
			this.depthTexture = depthRenderTarget.GetTexture();
			foreach (var val in depthTextureParameters)
				val.SetValue(depthTexture);

		}
		/// <summary>
		/// Gets the largest height of the mesh
		/// </summary>
		/// <returns>The largest height</returns>
		public float GetMaxHeight()
		{
			return this.maxHeight;
		}

		#endregion
		#region Importance texture
		/// <summary>
		/// This function is being called once when the model data is allocated and reads the mesh vertices
		/// </summary>
		private void LoadVertices()
		{
			var elements = SkinModel.Meshes[0].MeshParts[0].VertexDeclaration.GetVertexElements();
			var buffer = SkinModel.Meshes[0].VertexBuffer;
			var part = SkinModel.Meshes[0].MeshParts[0];
			vertices = new SkinnedVertex[part.NumVertices]; // allocate data for the mesh
			var factor = buffer.SizeInBytes / part.NumVertices; // cound vertex size in bytes
			var size = Marshal.SizeOf(typeof(SkinnedVertex));
			// Reads vertices.Length elements from the start of the buffer, so SkinnedVertex must
			// match the stride of the first mesh's vertex data.
			buffer.GetData(vertices); // retrieve the mesh data
			for (int i = 0; i < vertices.Length; i++) // check all vertices
				maxHeight = Math.Max(vertices[i].Position.Y, maxHeight); // check for the largest height. This height is used fo the depth map generation so We get threashold to find fine details
		}

		public void SkinVertices()
		{
			var colors = new Vector4[GetVertexInfoTexture().Width * GetVertexInfoTexture().Height]; //allocate array
			// Reading into Vector4 needs a texture with 16-byte texels such as
			// SurfaceFormat.Vector4. It must hold at least 2 * GetBoneWeights().Length * vertex
			// count texels.
			GetVertexInfoTexture().GetData(colors);// retrieve texture colors of the texture
			var newSkinnedVertex = new SkinnedVertex[vertices.Length];
			var colorList = new List<Color>();
			for (int i = 0; i < newSkinnedVertex.Length; i++) {
				if (!colorList.Contains(vertices[i].Color))
					colorList.Add(vertices[i].Color);
				// The copy keeps blend indices, weights, color and VertexIndex, and only position
				// and normal are rebuilt below.
				newSkinnedVertex[i] = vertices[i]; // according to the color index.
				newSkinnedVertex[i].Position = Vector3.Zero;
				newSkinnedVertex[i].Normal = Vector3.Zero;
				// VertexIndex is scaled by the texture width and rounded to the nearest texel, so
				// 0.25 with width 1024 gives 256.
				float index = vertices[i].VertexIndex * GetVertexInfoTexture().Width;
				var indexInChannel = (int)Math.Round(index);

				for (int j = 0; j < GetBoneWeights().Length; j++) {
					// The texture holds blocks of N texels each, N being the vertex count. Joint
					// j's positions start at j*2*N and its normals at (j*2+1)*N. With N = 500, j =
					// 1 and index 7, the position is read at 1007 and the normal at 1507.
					var p = ToVector3(colors[j * 2 * newSkinnedVertex.Length + indexInChannel]);
					var n = ToVector3(colors[(j * 2 + 1) * newSkinnedVertex.Length + indexInChannel]);

					newSkinnedVertex[i].Position += GetBoneWeights()[j] * p;
					newSkinnedVertex[i].Normal += GetBoneWeights()[j] * n;
				}
				// The blended normal is not normalized, so its length also scales the offsets
				// below.
				var originalPosition = newSkinnedVertex[i].Position;
				var originalNormal = newSkinnedVertex[i].Normal;
				// Byte4 unpacks to whole numbers from 0 to 255, which are rounded below to array
				// indices.
				var blendIndex = newSkinnedVertex[i].BlendIdices.ToVector4();
				var blendWeight = newSkinnedVertex[i].BlendWeight;
				var index1 = (int)Math.Round(blendIndex.X);
				var weight1 = blendWeight.X;
				// Each of the four influences pushes the vertex along that normal by
				// boneImportances[index] times its weight, so indices must be below
				// skinnedBoneCount.
				newSkinnedVertex[i].Position += originalNormal * GetBoneImportances()[index1] * weight1;
				var index2 = (int)Math.Round(blendIndex.Y);
				var weight2 = blendWeight.Y;
				newSkinnedVertex[i].Position += originalNormal * GetBoneImportances()[index2] * weight2;
				var index3 = (int)Math.Round(blendIndex.Z);
				var weight3 = blendWeight.Z;
				newSkinnedVertex[i].Position += originalNormal * GetBoneImportances()[index3] * weight3;
				var index4 = (int)Math.Round(blendIndex.W);
				var weight4 = blendWeight.W;
				newSkinnedVertex[i].Position += originalNormal * GetBoneImportances()[index4] * weight4;
			}

			var buffer = SkinModel.Meshes[0].VertexBuffer;
			// Overwrites the first mesh's buffer from its start. vertices still holds the loaded
			// data, so calling this again starts from it rather than from the last result.
			buffer.SetData(newSkinnedVertex);

		}

		private Vector3 ToVector3(Vector4 value)
		{
			return new Vector3(value.X, value.Y, value.Z);
		}
		#endregion
		/// <summary>
		/// Field order sets the byte layout: 12 + 4 + 16 + 12 + 4 + 4 = 52 bytes per vertex, which
		/// must match the mesh's vertex declaration.
		/// </summary>
		[Serializable]
		public struct SkinnedVertex
		{
			public Vector3 Position;
			public Microsoft.Xna.Framework.Graphics.PackedVector.Byte4 BlendIdices;
			public Vector4 BlendWeight;
			public Vector3 Normal;
			public Color Color;
			public float VertexIndex;

		}
	}
}
