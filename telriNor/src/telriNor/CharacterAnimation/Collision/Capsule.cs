namespace telriNor.CharacterAnimation.Collision
{
    #region Using Statements
    using System;
    using Microsoft.Xna.Framework;
    #endregion
    /// <summary>
    /// A capsule is every point within Radius of the segment from StartPoint to EndPoint. Because
    /// it is a struct, setting Origin or Height on a copy leaves the original unchanged.
    /// </summary>
    public struct Capsule
    {
        private static Vector3 defaultAxis = Vector3.UnitY;
        #region Constructors
        public const float EPSILON = 1e-7f;

        // Capsule has a radius and StartPoint and EndPoint as initial and final points of capsule cylinder
        public float Radius;
        public Vector3 StartPoint;
        public Vector3 EndPoint;

        /// <summary>
        /// Constructs a new capsule.
        /// </summary>
        /// <param name="height">Height of the capsule, in points.</param>
        /// <param name="radius">Radius of the capsule.</param>
        public Capsule(float height, float radius)
        {
            this.Radius = radius;
            this.StartPoint = Vector3.Zero;
            // The capsule starts at the origin and runs along +Y. For example, height 2 gives
            // EndPoint (0,2,0), and a negative height points it down.
            this.EndPoint = this.StartPoint + defaultAxis * height;
        }

        /// <summary>
        /// Constructs a new capsule.
        /// </summary>
        /// <param name="point0">The first point of the capsule.</param>
        /// <param name="point1">The second point of the capsule.</param>
        /// <param name="radius">Radius of the capsule.</param>
        public Capsule(Vector3 point0, Vector3 point1, float radius)
        {
            this.Radius = radius;
            this.StartPoint = point0;
            this.EndPoint = point1;
        }

        #endregion

        #region Public Properties

        #region OriginProperty
        /// <summary>
        /// Returns or sets the origin of the capsule. Setting this property
        /// means that both points move by change in value.
        /// </summary>
        public Vector3 Origin
        {
            get { return StartPoint; }
            set
            {
                // Both ends move by the same offset, so Direction and Height stay the same.
                Vector3 diff = value - StartPoint;
                StartPoint += diff;
                EndPoint += diff;
            }
        }
        #endregion

        #region DirectionProperty
        /// <summary>
        /// Returns the direction the capsule is facing.
        /// </summary>
        public Vector3 Direction
        {
            get
            {
                // This is not normalized; its length is the Height.
                return EndPoint - StartPoint;
            }
        }
        #endregion

        #region HeightProperty
        /// <summary>
        /// Returns or sets the height of the capsule. This property
        /// can be set.
        /// </summary>
        public float Height
        {
            get { return Direction.Length(); }
            set
            {
                Vector3 dir = Direction;
                // The current direction is kept and only its length is replaced. This needs
                // StartPoint and EndPoint to differ, because a zero vector has no direction to
                // keep.
                dir.Normalize();
                dir *= value;
                this.EndPoint = this.StartPoint + dir;
            }
        }
        #endregion

        #endregion
        #region Public Methods

        #region StaticTransform
        /// <summary>
        /// Transforms an existing capsule using a 4x4 matrix.
        /// </summary>
        /// <param name="c">The capsule to transform.</param>
        /// <param name="matrix">The matrix to transform by.</param>
        /// <returns>A new capsule that is the result of transforming the supplied capsule
        /// by the supplied matrix.</returns>
        public static Capsule Transform(Capsule c, Matrix matrix)
        {
            // Generate new Position and transform 1 and transform2 of capsule
            Vector3 p1 = Vector3.Transform(c.StartPoint, matrix);
            // Radius is copied unchanged, so a scaling matrix scales the core segment but not the
            // radius.
            Vector3 p2 = Vector3.Transform(c.EndPoint, matrix);

            // Return it as a new capsule
            return new Capsule(p1, p2, c.Radius);
        }
        #endregion
        #endregion

        #region Intersection Tests
        // functions to test whether capsules intersect
        /// <summary>
        /// Tests whether two capsules intersect.
        /// </summary>
        /// <param name="S1">The first capsule.</param>
        /// <param name="S2">The second capsule.</param>
        /// <returns>A float indicating the amount by which the shapes intersect.
        /// If the value returned is greater than zero, the shapes are interesecting.</returns>
        public static float Intersect(Capsule S1, Capsule S2)
        {
            // Get the distance between the two points that make
            // up the core lines of the capsules.
            Vector3 u = S1.EndPoint - S1.StartPoint;
            // Closest points: S1 is at StartPoint + s*u and S2 at StartPoint + t*v, with s and t
            // each kept in [0,1]. a and c are the squared segment lengths.
            Vector3 v = S2.EndPoint - S2.StartPoint;
            Vector3 w = S1.StartPoint - S2.StartPoint;
            float a = Vector3.Dot(u, u);     // always >= 0
            float b = Vector3.Dot(u, v);
            float c = Vector3.Dot(v, v);     // always >= 0
            float d = Vector3.Dot(u, w);
            float e = Vector3.Dot(v, w);
            float D = a * c - b * b;    // always >= 0
            float sc, sN, sD = D;       // sc = sN / sD, default sD = D >= 0
            float tc, tN, tD = D;       // tc = tN / tD, default tD = D >= 0

            // compute the line parameters of the two closest points
            if (D < EPSILON)
            {
                // the lines are almost parallel
                sN = 0.0f;    // force using point StartPoint on segment S1
                sD = 1.0f;   // to prevent possible division by 0.0 later
                tN = e;
                tD = c;
            }
            else
            {
                // get the closest points on the infinite lines
                sN = (b * e - c * d);
                tN = (a * e - b * d);
                // An s outside [0,1] is clamped to that edge. t is then recomputed for it: e/c at
                // s = 0, (e+b)/c at s = 1.
                if (sN < 0.0f)        // sc < 0 => the s=0 edge is visible
                {
                    sN = 0.0f;
                    tN = e;
                    tD = c;
                }
                else if (sN > sD)   // sc > 1 => the s=1 edge is visible
                {
                    sN = sD;
                    tN = e + b;
                    tD = c;
                }
            }

            // If t falls outside [0,1], it is clamped and s is recomputed for that edge, clamped
            // to [0,1]: -d/a at t = 0, (b-d)/a at t = 1.
            if (tN < 0.0f)            // tc < 0 => the t=0 edge is visible
            {
                tN = 0.0f;
                // recompute sc for this edge
                if (-d < 0.0f)
                {
                    sN = 0.0f;
                }
                else if (-d > a)
                {
                    sN = sD;
                }
                else
                {
                    sN = -d;
                    sD = a;
                }
            }
            else if (tN > tD)      // tc > 1 => the t=1 edge is visible
            {
                tN = tD;
                // recompute sc for this edge
                if ((-d + b) < 0.0)
                {
                    sN = 0;
                }
                else if ((-d + b) > a)
                {
                    sN = sD;
                }
                else
                {
                    sN = (-d + b);
                    sD = a;
                }
            }

            // finally do the division to get sc and tc
            sc = (Math.Abs(sN) < EPSILON ? 0.0f : sN / sD);
            tc = (Math.Abs(tN) < EPSILON ? 0.0f : tN / tD);

            // get the difference of the two closest points
            Vector3 dP = w + (sc * u) - (tc * v);  // =  S1(sc) - S2(tc)

            // length of diff, subtract radiuses
            float length = dP.Length();
            // Penetration depth. With radii 0.5 and 0.3 and closest distance 0.6, the result is
            // 0.2. Touching and separated capsules both give 0.
            float intersection = (S1.Radius + S2.Radius) - length;
            if (intersection < 0)
                intersection = 0;

            // Return the result
            return intersection;
        }
        #endregion
    }
}
