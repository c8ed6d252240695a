using Microsoft.Xna.Framework;


namespace telriNor.CharacterAnimation
{
    /// <summary>
    /// physical object with size and transform only for calculating physical shift.
    /// </summary>
    public class MassObject
    {
        private Vector3 size;
        public const float DefaultDensity = 1000.0f;
        public static float Density = DefaultDensity;

        public Matrix Transform;

        public Vector3 Size
        {
            get { return size; }
            set
            {
                size = value;
                
                // works now only for cube
                volumn = 2 * size.X * 2 * size.Y * 2 * size.Z;
                
            }
        }

        private float volumn;

        public float Mass
        {
            get
            {
                // Density is static, so changing it changes Mass for every object.
                return volumn * Density;
            }
        }

        public MassObject Clone()
        {
            // The copy is shallow, but Matrix and Vector3 are structs, so the clone's fields are
            // independent.
            return (MassObject)MemberwiseClone();
        }
    }
}
