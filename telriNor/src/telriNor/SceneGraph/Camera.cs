using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.XPath;

using Microsoft.Xna.Framework;

using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

namespace telriNor.SceneGraph
{
    /// <summary>
    /// Keeps the pose, lens and resolution and derives the view and projection matrices from them.
    /// Every setter that changes an input rebuilds the matrices, so they stay in step with the
    /// fields.
    /// </summary>
    [Serializable]
    public class Camera
    {
        /// <summary>
        /// Length of the view vector, which is set by Target. The Target getter returns position
        /// plus this length along the view direction, so Target round-trips only while this field
        /// keeps the last length.
        /// </summary>
        float distance = 1f;

        #region fields
        public const float NegativeEpsilon = (float)-1e-45;
        public const float PositiveEpsilon = (float) 1e-45;

        /// <summary>
        /// The non-serialized fields are derived values. OnDeserialized rebuilds them from width,
        /// height, field of view, position and rotation.
        /// </summary>
        [NonSerialized]
        Matrix viewProjection;
        [NonSerialized]
        Matrix inverseViewProjection;

        float fieldOfView;
        [OptionalField]
        protected float k1;
        [OptionalField]
        protected float k2;
        [OptionalField]
        protected float syncDelay;


        [NonSerialized]
        float verticalFov;
        [NonSerialized]
        float unitHeightAtUnitDistance;
        float aspectRatio;

        int width;
        int height;

        Vector3 up;

        Vector3 position;

        Quaternion rotation;

        /// <summary>
        /// Angles are in degrees. ResetView rewrites all three from the rotation, so they always
        /// mirror the current quaternion rather than the last values assigned.
        /// </summary>
        [NonSerialized]
        float altitude;
        [NonSerialized]
        float azimuth;
        [NonSerialized]
        float roll;

        Matrix cwv;
        Matrix cww;
        #endregion

        /// <summary>
        /// Width and height start at 1 so the first aspect ratio division has a non-zero divisor.
        /// The projection is built before Position and Target, because ResetView multiplies by it.
        /// </summary>
        public Camera()
        {
            width = 1;
            height = 1;
            rotation = Quaternion.Identity;
            // FieldOfView is the horizontal angle in degrees, and ResetProjection turns it into a
            // vertical angle.
            FieldOfView = 75f;
            ResolutionWidth = 320;
            ResolutionHeight = 240;
            Position = Vector3.Zero;
            Target = Vector3.Forward;
        }

        #region properties
        public Matrix View
        {
            get { return cwv; }
            protected set { cwv = value; }
        }

        public Matrix Projection
        {
            get { return cww; }
            protected set { cww = value; }
        }

        public float FieldOfView
        {
            get { return fieldOfView; }
            set
            {
                fieldOfView = value;
                ResetProjection();
            }
        }

        public float K1
        {
            get { return k1; }
            set { k1 = value; }
        }

        public float K2
        {
            get { return k2; }
            set { k2 = value; }
        }

        public float SyncDelay
        {
            get { return syncDelay; }
            set { syncDelay = value; }
        }

        public float UnitHeightAtUnitDistance
        {
            get { return unitHeightAtUnitDistance; }
        }
        public float AspectRatio
        {
            get { return aspectRatio; }
        }

        /// <summary>
        /// Setting the width before a valid height yields a stale aspect ratio until the height is
        /// set. The projection is then rebuilt with the new ratio.
        /// </summary>
        public int ResolutionWidth
        {
            get { return width; }
            set
            {
                width = value;
                this.aspectRatio = (float)width / (float)height;
                ResetProjection();
            }
        }
        public int ResolutionHeight
        {
            get { return height; }
            set
            {
                height = value;
                this.aspectRatio = (float)width / (float)height;
                ResetProjection();
            }
        }

        /// <summary>
        /// Assigning Up only triggers a rebuild. ResetView then overwrites up with the rotated
        /// world up, so the assigned value does not persist.
        /// </summary>
        public Vector3 Up
        {
            get { return up; }
            set
            {
                up = value;
                ResetView();
            }
        }

        /// <summary>
        /// Gets or sets the position of the camera in world space.
        /// </summary>
        /// <value>The position.</value>
        public Vector3 Position
        {
            get { return position; }
            set
            {
                position = value;
                ResetView();
            }
        }

        /// <summary>
        /// Gets the heignt of the camera over the ground.
        /// </summary>
        /// <value>The heignt of over ground.</value>
        public float HeightOverGround
        {
            get { return position.Y; }
        }

        /// <summary>
        /// Gets or sets the rotation of the camera.
        /// </summary>
        /// <value>The rotation.</value>
        public Quaternion Rotation
        {
            get { return rotation; }
            set
            {
                rotation = value;
                ResetView();
            }
        }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>The target.</value>
        public Vector3 Target
        {
            // Uses the stored distance, so the target lies at the distance of the last Target
            // assignment, not at unit length.
            get { return position + GetViewDirection(); }
            set
            {
                // The direction must be computed before ResetView, which reads the new rotation
                // and distance.
                ResetDirection(value - position);
                ResetView();
            }
        }

        /// <summary>
        /// Gets the direction in which the camera is facing.
        /// </summary>
        /// <value>The direction.</value>
        public Vector3 Direction
        {
            get
            {
                Vector3 v = Vector3.Forward;
                Vector3 r = Vector3.Transform(v, rotation);
                return r;
            }
        }

        /// <summary>
        /// Gets or sets the altitude angle.
        /// </summary>
        /// <value>The altitude.</value>
        public float Altitude
        {
            get { return altitude; }
            // Assigning a single angle rebuilds the quaternion from all three angles. ResetView
            // then recomputes them, which can normalize the values just stored.
            set
            {
                altitude = value;
                rotation = ToQuaternion(altitude, azimuth, roll);
                ResetView();
            }
        }

        /// <summary>
        /// Gets or sets the azimuth angle.
        /// </summary>
        /// <value>The azimuth.</value>
        public float Azimuth
        {
            get { return azimuth; }
            set
            {
                azimuth = value;
                rotation = ToQuaternion(altitude, azimuth, roll);
                ResetView();
            }
        }

        /// <summary>
        /// Gets or sets the roll angle.
        /// </summary>
        /// <value>The roll.</value>
        public float Roll
        {
            get { return roll; }
            set
            {
                roll = value;
                rotation = ToQuaternion(altitude, azimuth, roll);
                ResetView();
            }
        }

        /// <summary>
        /// Gets the transform of the camera. Can be used for world transforms.
        /// </summary>
        /// <value>The transform.</value>
        public Matrix Transform
        {
            get
            {
                Matrix rotation = RotationTransform;
                return rotation * Matrix.CreateTranslation(Position);
            }
        }

        /// <summary>
        /// Gets the rotation transform of the camera.
        /// </summary>
        /// <value>The rotation transform.</value>
        public Matrix RotationTransform
        {
            get { return Matrix.CreateFromQuaternion(rotation); }
        }

        /// <summary>
        /// Resets the camera position and viewing angles. 
        /// </summary>
        /// <param name="position">The camera position.</param>
        /// <param name="altitude">The altitude angle.</param>
        /// <param name="azimuth">The azimuth angle.</param>
        public void Set(Vector3 position, float altitude, float azimuth)
        {
            this.position = position;
            this.altitude = altitude;
            this.azimuth = azimuth;

            rotation = ToQuaternion(altitude, azimuth, roll);
            ResetView();
        }
        #endregion

        /// <summary>
        /// To the quaternion.
        /// </summary>
        /// <param name="altitude">The altitude.</param>
        /// <param name="azimuth">The azimuth.</param>
        /// <param name="roll">The roll.</param>
        /// <returns></returns>
        Quaternion ToQuaternion(float altitude, float azimuth, float roll)
        {
            // Altitude maps to the X angle, negated azimuth to Y, and roll to Z. ResetView
            // reverses the same mapping, so the sign on azimuth must match in both places.
            EulerAngles132 rot = new EulerAngles132();
            rot.RX = MathHelper.ToRadians(altitude);
            rot.RY = MathHelper.ToRadians(-azimuth);
            rot.RZ = MathHelper.ToRadians(roll);

            Quaternion pr = rot.ToQuaternion();

            return pr;
        }

        /// <summary>
        /// Gets the rotation Y.
        /// </summary>
        /// <param name="v1">The v1.</param>
        /// <param name="v2">The v2.</param>
        float GetRotationY(Vector3 v1, Vector3 v2)
        {
            // Compares only the XZ components, which gives the heading around the vertical axis.
            Vector2 vz = new Vector2(v1.X, v1.Z);
            Vector2 vb = new Vector2(v2.X, v2.Z);

            return VectorMath.SignedAngleBetween2D(vz, vb);
        }

        /// <summary>
        /// Gets the rotation X.
        /// </summary>
        /// <param name="v1">The v1.</param>
        /// <param name="v2">The v2.</param>
        /// <returns></returns>
        float GetRotationX(Vector3 v1, Vector3 v2)
        {
            // Compares only the YZ components, which gives the pitch after the heading has been
            // removed.
            Vector2 vz = new Vector2(v1.Y, v1.Z);
            Vector2 vb = new Vector2(v2.Y, v2.Z);

            return VectorMath.SignedAngleBetween2D(vz, vb);
        }

        /// <summary>
        /// Resets the direction.
        /// </summary>
        /// <param name="viewDirection">The view direction.</param>
        void ResetDirection(Vector3 viewDirection)
        {
            // A zero-length direction makes the cross products zero, so the angles are then
            // determined only by what AngleBetween returns for zero vectors.
            this.distance = viewDirection.Length();

            Vector3 up = Up;
            Vector3 direction = viewDirection;

            // Removes the part of the direction along up, which leaves its horizontal projection
            // for the azimuth.
            Vector3 axis = Vector3.Cross(up, Vector3.Cross(direction, Up));

            float azimuthRadians = GetRotationY(Vector3.Forward, axis);
            azimuth = MathHelper.ToDegrees(azimuthRadians);

            //rotate about y
            Vector3 vc = Vector3.Transform(viewDirection, Matrix.CreateRotationY(azimuthRadians));

            float altitudeRadians = GetRotationX(Vector3.Forward, vc);

            altitude = MathHelper.ToDegrees(altitudeRadians);
            // Aiming at a target always clears roll.
            roll = 0;

            rotation = ToQuaternion(altitude, azimuth, roll);
        }

        /// <summary>
        /// Gets the view direction.
        /// </summary>
        /// <returns></returns>
        Vector3 GetViewDirection()
        {
            Vector3 view = Vector3.Forward * distance;
            view = Vector3.Transform(view, this.rotation);
            
            return view;
        }

        /// <summary>
        /// Resets the view.
        /// </summary>
        void ResetView()
        {
            Vector3 target = position + GetViewDirection();

            // Up is derived from the rotation, not taken from the caller, so roll is carried into
            // the look-at matrix.
            this.up = Vector3.Transform(Vector3.Up, this.rotation);

            //LookAt
            View = Matrix.CreateLookAt(position, target, this.up);

            // Uses the current Projection. During construction it already exists, because
            // FieldOfView is set first.
            viewProjection = View * Projection;
            inverseViewProjection = Matrix.Invert(viewProjection);

            EulerAngles132 e = new EulerAngles132(this.rotation);
            this.altitude = MathHelper.ToDegrees(e.RX);
            this.azimuth = MathHelper.ToDegrees(-e.RY);
            this.roll = MathHelper.ToDegrees(e.RZ);
        }

        /// <summary>
        /// Resets the projection.
        /// </summary>
        void ResetProjection()
        {
            const float sensorWidthUnitDist = 1f;
            // With a horizontal FOV of 75°, widthOverDist is tan(37.5°), about 0.767.
            float widthOverDist = sensorWidthUnitDist * (float)Math.Tan(MathHelper.ToRadians(fieldOfView) / 2f);

            // Treats the FOV as spanning the image diagonal split by the aspect ratio. Width² =
            // height²·(1+a²), so at 4:3 the height is 0.767/√(1+1.78), about 0.460.
            float heightOverDist =
                (float)Math.Sqrt(widthOverDist * widthOverDist / (1f + aspectRatio * aspectRatio));

            // Gives a vertical angle of 2·atan(0.460), about 49.4°, for the example above.
            verticalFov = 2 * (float)Math.Atan(heightOverDist / sensorWidthUnitDist);
            unitHeightAtUnitDistance = heightOverDist;

            // The near and far planes are fixed at 0.1 and 100 scene units.
            Projection = Matrix.CreatePerspectiveFieldOfView(verticalFov, aspectRatio, 0.1f, 100f);
            viewProjection = View * Projection;
            inverseViewProjection = Matrix.Invert(viewProjection);
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public Camera Clone()
        {
            // Makes a shallow copy, and since every field is a value type the copy is fully
            // independent.
            return (Camera)this.MemberwiseClone();
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="c">The c.</param>
        public void CopyTo(Camera c)
        {
            c.altitude = this.altitude;
            c.aspectRatio = this.aspectRatio;
            c.azimuth = this.azimuth;
            c.distance = this.distance;
            c.fieldOfView = this.fieldOfView;
            c.height = this.height;
            c.inverseViewProjection = this.inverseViewProjection;
            c.k1 = this.k1;
            c.k2 = this.k2;
            c.position = this.position;
            c.Projection = this.Projection;
            c.roll = this.roll;
            c.rotation = this.rotation;
            c.syncDelay = this.syncDelay;
            c.unitHeightAtUnitDistance = this.unitHeightAtUnitDistance;
            c.up = this.up;
            c.verticalFov = this.verticalFov;
            c.View = this.View;
            c.viewProjection = this.viewProjection;
            c.width = this.width;
        }

        /// <summary>
        /// Projects the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        public Vector3 Project(Vector3 source)
        {
            Vector3 vec = Vector3.Transform(source, viewProjection);
            // This is the homogeneous w of the transform, and the division is skipped when w is
            // exactly 1.
            float z = source.X * viewProjection.M14 + source.Y * viewProjection.M24 +
                source.Z * viewProjection.M34 + viewProjection.M44;

            if (!WithinEpsilon(z, 1f))
            {
                vec /= z;
            }

            // Maps NDC from [-1,1] to pixels with Y pointing down. For example, x=0 with width 320
            // gives 160.
            vec.X = (vec.X + 1f) * 0.5f * width;
            vec.Y = (-vec.Y + 1f) * 0.5f * height;
            return vec;
        }

        /// <summary>
        /// Projects the specified h.
        /// </summary>
        /// <param name="h">The h.</param>
        /// <param name="distance">The distance.</param>
        /// <returns></returns>
        public float Project(float h, float distance)
        {
            // Gives the pixel height of an object of height h at the given distance. With hf 0.46,
            // h 1, d 5 and height 240, the result is 1/2.3·120, about 52 px.
            float hf = this.unitHeightAtUnitDistance;
            float den = hf * distance;
            float ret = h / den;
            float ph = ret * 0.5f * this.height;
            return ph;
        }

        /// <summary>
        /// Unprojects the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        public Vector3 Unproject(Vector3 source)
        {
            // This is the inverse of the pixel mapping in Project. Source Z stays a depth value in
            // the [0,1] clip range.
            source.X = (source.X / this.width) * 2f - 1f;
            source.Y = -((source.Y / this.height) * 2f - 1f);
            Vector3 vec = Vector3.Transform(source, inverseViewProjection);

            float z = source.X * inverseViewProjection.M14 + source.Y * inverseViewProjection.M24 + 
                source.Z * inverseViewProjection.M34 + inverseViewProjection.M44;

            if (!WithinEpsilon(z, 1f))
            {
                vec /= z;
            }
            return vec;
        }

        /// <summary>
        /// Indicates whether the specified single points are within a specified distance of one another.
        /// </summary>
        /// <param name="a">A single-precision floating-point number to compare with b.</param>
        /// <param name="b">A single-precision floating-point number to compare with a.</param>
        /// <returns>
        /// true if the value of a minus b is between the values of NegativeEpsilon and PositiveEpsilon; otherwise, false.
        /// </returns>
        static bool WithinEpsilon(float a, float b)
        {
            float num = a - b;
            // The tolerance is at the smallest float magnitude, so this is effectively an exact
            // equality test.
            return ((NegativeEpsilon <= num) && (num <= PositiveEpsilon));
        }

        /// <summary>
        /// Converts pixel coordinates to homogeneous coordinates.
        /// </summary>
        /// <param name="uv">The uv.</param>
        public Vector2 ToHomogeneousCoords(Vector2 uv)
        {
            // Uses the same NDC mapping as Unproject. Pixel (0,0) maps to (-1,1).
            Vector2 res;
            float x = 2.0f * uv.X;
            res.X = x / width - 1.0f;

            float y = -2.0f * uv.Y;
            res.Y = y / height + 1.0f;

            return res;
        }

        /// <summary>
        /// Called when [deserialized].
        /// </summary>
        public void OnDeserialized()
        {
            this.aspectRatio = (float)this.width / this.height;
            ResetView();
            ResetProjection();
        }

        #region Serialization
        static string AttributeFOV = "fieldOfView";

        public void Serialize(XmlDocument doc, XmlNode node)
        {
            XmlElement element = doc.CreateElement(this.GetType().Name);
            node.AppendChild(element);

            // Only the FOV, position and rotation are written. Resolution, k1, k2, sync delay and
            // distance fall back to their defaults on load.
            PoseXml.AppendFloatAttribute(doc, element, AttributeFOV, this.FieldOfView);
            PoseXml.AppendVector3Element(doc, element, this.Position);
            PoseXml.AppendEulerRotation(doc, element, this.Rotation);
        }

        public static List<Camera> Deserialize(XPathDocument doc)
        {
            List<Camera> ret = new List<Camera>();

            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToChild(XPathNodeType.Element);

            string nspace = string.Empty;
            // The namespace is taken from the root element only when the root carries attributes,
            // and it then scopes every child lookup.
            if (nav.HasAttributes)
                nspace = nav.NamespaceURI;

            XPathNodeIterator iter = nav.SelectChildren(typeof(Camera).Name, nspace);

            while (iter.MoveNext())
            {
                Camera cam = new Camera();

                XPathNavigator node = iter.Current;
                XPathNodeIterator attriter = node.Select("@*");

                while (attriter.MoveNext())
                {
                    string name = attriter.Current.Name;

                    if (name == AttributeFOV)
                        cam.fieldOfView = float.Parse(
                            attriter.Current.Value,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture.NumberFormat);
                }

                // Position and rotation are read after the attribute loop and set directly, with
                // OnDeserialized then rebuilding all the matrices.
                cam.rotation = PoseXml.ReadRotation(node, nspace);
                cam.position = PoseXml.ReadVector3(node, nspace);
                cam.OnDeserialized();

                ret.Add(cam);
            }

            return ret;
        }
        #endregion
    }
}
