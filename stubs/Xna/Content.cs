// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: content loading
// and models. No content files exist here, so Load gives a blank placeholder and never reads a stream.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        readonly IServiceProvider serviceProvider;

        public ContentManager(IServiceProvider serviceProvider) => this.serviceProvider = serviceProvider;

        // A model with one empty mesh (one part drawn by a BasicEffect) and one root bone, a 1x1
        // texture, an effect with no code, a font with no glyphs.
        public virtual T Load<T>(string assetName)
        {
            // Unlike XNA, which reads the asset's .xnb file through OpenStream and returns the
            // same instance when a name is loaded again, each call here builds a new placeholder,
            // and a missing file never throws ContentLoadException.
            GraphicsDevice device = null;
            try
            {
                device = ((IGraphicsDeviceService)serviceProvider.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
            }
            catch (Exception)
            {
                // No provider or no device service: the placeholder gets no device.
            }
            object asset = null;
            if (typeof(T) == typeof(Model))
                asset = new Model(device);
            else if (typeof(T) == typeof(Texture2D))
                asset = new Texture2D(device, 1, 1, 1, TextureUsage.None, SurfaceFormat.Color);
            else if (typeof(T) == typeof(Effect))
                asset = new Effect(device, null);
            else if (typeof(T) == typeof(SpriteFont))
                asset = new SpriteFont();
            return (T)asset;
        }

        protected virtual Stream OpenStream(string assetName) => File.OpenRead(assetName + ".xnb");
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public sealed class Model
    {
        internal Model(GraphicsDevice device)
        {
            ModelBone root = new ModelBone { Name = "Root", Transform = Matrix.Identity };
            Bones = new ModelBoneCollection(new List<ModelBone> { root });
            ModelMesh mesh = new ModelMesh { Name = "" };
            mesh.MeshParts.Add(new ModelMeshPart { Effect = new BasicEffect(device, null) });
            Meshes = new ModelMeshCollection(new List<ModelMesh> { mesh });
        }

        public ModelBoneCollection Bones { get; }
        public ModelMeshCollection Meshes { get; }

        public void CopyAbsoluteBoneTransformsTo(Matrix[] destinationBoneTransforms)
        {
            for (int i = 0; i < Bones.Count; i++)
            {
                ModelBone b = Bones[i];
                destinationBoneTransforms[i] = b.Parent == null ? b.Transform : b.Transform * destinationBoneTransforms[b.Parent.Index];
            }
        }
    }

    public sealed class ModelBone
    {
        internal ModelBone() { }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public ModelBone Parent { get; internal set; }
        public Matrix Transform { get; set; }
    }

    public sealed class ModelBoneCollection : ReadOnlyCollection<ModelBone>
    {
        internal ModelBoneCollection(IList<ModelBone> bones) : base(bones) { }
        public ModelBone this[string boneName] => this.FirstOrDefault(b => b.Name == boneName) ?? throw new KeyNotFoundException(boneName);
    }

    public sealed class ModelMesh
    {
        internal ModelMesh() { }
        public string Name { get; internal set; }
        public BoundingSphere BoundingSphere { get; internal set; }
        public VertexBuffer VertexBuffer { get; internal set; }
        public IndexBuffer IndexBuffer { get; internal set; }
        public List<ModelMeshPart> MeshParts { get; } = new List<ModelMeshPart>();
        public List<Effect> Effects => MeshParts.ConvertAll(p => p.Effect);
        /// <summary>
        /// Draws nothing, unlike XNA.
        /// </summary>
        public void Draw() { }
        public void Draw(SaveStateMode saveStateMode) { }
    }

    public sealed class ModelMeshPart
    {
        internal ModelMeshPart() { }
        public Effect Effect { get; set; }
        public VertexDeclaration VertexDeclaration { get; internal set; }
        public int NumVertices { get; internal set; }
        public int PrimitiveCount { get; internal set; }
    }

    public sealed class ModelMeshCollection : ReadOnlyCollection<ModelMesh>
    {
        internal ModelMeshCollection(IList<ModelMesh> meshes) : base(meshes) { }
    }
}
