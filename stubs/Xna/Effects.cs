// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: effects with no
// compiled code. Parameters and techniques are made on first access by name and keep the values set.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public sealed class EffectPool { }

    public class Effect : GraphicsResource
    {
        EffectTechnique current;

        protected Effect() { }

        // Starts with cloneSource's parameter values, if there is a source.
        protected internal Effect(GraphicsDevice graphicsDevice, Effect cloneSource)
        {
            GraphicsDevice = graphicsDevice;
            if (cloneSource != null)
                foreach (KeyValuePair<string, EffectParameter> p in cloneSource.Parameters.items)
                    Parameters[p.Key].value = p.Value.value;
        }

        public EffectParameterCollection Parameters { get; } = new EffectParameterCollection();
        public EffectTechniqueCollection Techniques { get; } = new EffectTechniqueCollection();
        public EffectTechnique CurrentTechnique { get => current ?? Techniques[0]; set => current = value; }

        public void Begin() { }
        public void Begin(SaveStateMode saveStateMode) { }
        public void End() { }
        public void CommitChanges() { }
        public Effect Clone(GraphicsDevice device) => new Effect(device, this);
    }

    public sealed class EffectParameter
    {
        internal object value;
        internal EffectParameter() { }

        public void SetValue(bool value) => this.value = value;
        public void SetValue(int value) => this.value = value;
        public void SetValue(float value) => this.value = value;
        public void SetValue(float[] value) => this.value = value.Clone();
        public void SetValue(Vector2 value) => this.value = value;
        public void SetValue(Vector3 value) => this.value = value;
        public void SetValue(Vector3[] value) => this.value = value.Clone();
        public void SetValue(Vector4 value) => this.value = value;
        public void SetValue(Vector4[] value) => this.value = value.Clone();
        public void SetValue(Matrix value) => this.value = value;
        public void SetValue(Matrix[] value) => this.value = value.Clone();
        public void SetValue(Texture value) => this.value = value;
        public void SetArrayRange(int start, int end) { }

        // Numbers convert between int, float and bool as the shader's registers would; other types read back as set.
        T Get<T>() => value is T t ? t : value is System.IConvertible c ? (T)System.Convert.ChangeType(c, typeof(T)) : default;
        public int GetValueInt32() => Get<int>();
        public float GetValueSingle() => Get<float>();
        public Vector2 GetValueVector2() => Get<Vector2>();
        public Vector3 GetValueVector3() => Get<Vector3>();
        public Vector4 GetValueVector4() => Get<Vector4>();
        public Matrix GetValueMatrix() => Get<Matrix>();
        public Texture2D GetValueTexture2D() => Get<Texture2D>();
    }

    public sealed class EffectParameterCollection
    {
        internal readonly Dictionary<string, EffectParameter> items = new Dictionary<string, EffectParameter>();

        public EffectParameter this[string name]
        {
            get
            {
                // An unknown name adds a new parameter here, where XNA returns null for it.
                if (!items.TryGetValue(name, out EffectParameter p))
                    items[name] = p = new EffectParameter();
                return p;
            }
        }
    }

    public sealed class EffectPass
    {
        internal EffectPass() { }
        public void Begin() { }
        public void End() { }
    }

    // A technique of an effect with no code has one pass, so the program's pass loops run once.
    public sealed class EffectTechnique
    {
        internal EffectTechnique(string name) => Name = name;
        public string Name { get; }
        public EffectPassCollection Passes { get; } = new EffectPassCollection();
    }

    public sealed class EffectPassCollection
    {
        readonly List<EffectPass> items = new List<EffectPass> { new EffectPass() };
        public EffectPass this[int index] => items[index];
        public int Count => items.Count;
    }

    public sealed class EffectTechniqueCollection
    {
        readonly List<EffectTechnique> items = new List<EffectTechnique> { new EffectTechnique("T0") };
        public EffectTechnique this[int index] => items[index];

        public EffectTechnique this[string name]
        {
            get
            {
                // An unknown name adds a technique here, where XNA returns null for it.
                EffectTechnique t = items.Find(x => x.Name == name);
                if (t == null)
                    items.Add(t = new EffectTechnique(name));
                return t;
            }
        }

        public int Count => items.Count;
    }

    public sealed class BasicDirectionalLight
    {
        public bool Enabled { get; set; }
        public Vector3 Direction { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 SpecularColor { get; set; }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice device, EffectPool effectPool) : base(device, null) { }

        public Matrix World { get; set; } = Matrix.Identity;
        public Matrix View { get; set; } = Matrix.Identity;
        public Matrix Projection { get; set; } = Matrix.Identity;
        public Vector3 DiffuseColor { get; set; } = Vector3.One;
        public Vector3 AmbientLightColor { get; set; }
        public float Alpha { get; set; } = 1;
        public bool LightingEnabled { get; set; }
        public bool VertexColorEnabled { get; set; }
        public bool TextureEnabled { get; set; }
        public Texture2D Texture { get; set; }
        public BasicDirectionalLight DirectionalLight0 { get; } = new BasicDirectionalLight();
        public BasicDirectionalLight DirectionalLight1 { get; } = new BasicDirectionalLight();
        public BasicDirectionalLight DirectionalLight2 { get; } = new BasicDirectionalLight();

        public void EnableDefaultLighting()
        {
            // Only switches the three lights on; XNA also sets their directions and colours and
            // the ambient light colour.
            LightingEnabled = DirectionalLight0.Enabled = DirectionalLight1.Enabled = DirectionalLight2.Enabled = true;
        }
    }
}
