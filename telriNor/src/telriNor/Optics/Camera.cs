/*
 * Models a pinhole camera with skew, principal point and pixel aspect ratio, and maps between
 * world points and pixel coordinates. Pose is held as a position, a rotation quaternion and a
 * target distance, and the altitude, azimuth and roll angles in degrees mirror that quaternion.
 * Every intrinsic setter calls ResetProjection and every pose setter calls ResetView, and both
 * refresh the cached view-projection matrix and its inverse that Project and Unproject read. The
 * caches and angles are not serialized, so after binary loading OnDeserialized must rebuild them,
 * and Deserialize calls it for each camera read from XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Xna.Framework;
using telriNor.EulerAngles;

namespace telriNor.Optics
{
	[Serializable]
	public class Camera
	{
		#region Constants

		public const float NearPlane = 0.05f;
		public const float FarPlane = 100.0f;

		/// <summary>
		/// Bounds for WithinEpsilon; they sit at the smallest float magnitude, so a difference near
		/// 1 passes only when it is exactly zero.
		/// </summary>
		public const float NegativeEpsilon = -1e-45f;
		public const float PositiveEpsilon = 1e-45f;

		#endregion

		#region Fields

		Matrix view;
		Matrix projection;
		/// <summary>
		/// These caches combine view and projection for Project and Unproject; they are rebuilt by
		/// ResetView and ResetProjection and are not serialized.
		/// </summary>
		[NonSerialized]
		Matrix viewProjection;
		[NonSerialized]
		Matrix inverseViewProjection;

		float fieldOfView;
		protected float k1;
		protected float k2;
		protected Vector2 principalPoint;
		protected float skew;

		[OptionalField]
		protected float syncDelay;

		[NonSerialized]
		private float verticalFov;
		[NonSerialized]
		private float horizontalFov;
		[NonSerialized]
		private float unitHeightAtUnitDistance;
		protected float pixelAspectRatio = 1f;

		[OptionalField]
		MultiCameraSystemCalibrationStatistics stats = new MultiCameraSystemCalibrationStatistics();

		float aspectRatio;
		int width;
		int height;

		Vector3 up;

		Vector3 position;

		Quaternion rotation;
		float targetDistance = 1f; // needed to reset altitude/azimuth to displace by zero distance

		/// <summary>
		/// Derived from rotation in ResetView; each angle setter rebuilds rotation from all three.
		/// </summary>
		[NonSerialized]
		float altitude;
		[NonSerialized]
		float azimuth;
		[NonSerialized]
		float roll;

		private static readonly string AttributeFOV = "_6b70ca6bfca9d6de1b39f3733232f2a2";
		private static readonly string AttributePixelAspectRatio = "_07f7939542028750b8ced6ca42e246af";

		#endregion

		#region Properties

		/// <summary>
		/// This is just a camera position and orientation. Not a real storage for
		/// a camera modified view matrix. Don't use it in your application.
		/// </summary>
		public Matrix View
		{
			get
			{
				return view;
			}
			protected set
			{
				view = value;
			}
		}

		/// <summary>
		/// This is just a FOV and perspective calculations. Not a real storage for
		/// a camera modified projection matrix. Don't use it in your application.
		/// </summary>
		public Matrix Projection
		{
			get
			{
				return projection;
			}
			protected set
			{
				projection = value;
			}
		}

		/// <summary>
		/// Gets or sets the vertical field of view in degrees.
		/// </summary>
		public float FieldOfView
		{
			get
			{
				return fieldOfView;
			}
			set
			{
				fieldOfView = value;
				ResetProjection();
			}
		}

		/// <summary>
		/// Gets or sets the 'k1' in Brown lens distortion model.
		/// </summary>
		public float K1
		{
			get
			{
				return k1;
			}
			set
			{
				k1 = value;
				ResetProjection();
			}
		}

		/// <summary>
		/// Gets or sets the 'k2' in Brown lens distortion model.
		/// </summary>
		public float K2
		{
			get
			{
				return k2;
			}
			set
			{
				k2 = value;
				ResetProjection();
			}
		}

		/// <summary>
		/// Gets or sets the 'u0' and 'v0' in pinhole camera model.
		/// </summary>
		public Vector2 PrincipalPoint
		{
			get
			{
				return principalPoint;
			}
			set
			{
				principalPoint = value;
				ResetProjection();
			}
		}

		/// <summary>
		/// Currently only for debugging purposes.
		/// </summary>
		public Vector2 PrincipalPointInPixels
		{
			get
			{
				// Projects the point one unit along the viewing axis; with zero principal point
				// and skew it lands at the image center, (160, 120) at the default 320x240.
				var principalPointInPixels = Project(Position + Direction);
				return new Vector2(principalPointInPixels.X, principalPointInPixels.Y);
			}
		}

		/// <summary>
		/// Gets or sets the 'gamma' in pinhole camera model (skew).
		/// </summary>
		public float Skew
		{
			get
			{
				return skew;
			}
			set
			{
				skew = value;
				ResetProjection();
			}
		}

		public float PixelAspectRatio
		{
			get
			{
				return pixelAspectRatio;
			}
			set
			{
				pixelAspectRatio = value;
				ResetProjection();
			}
		}

		public float SyncDelay
		{
			get
			{
				return syncDelay;
			}
			set
			{
				syncDelay = value;
			}
		}

		public MultiCameraSystemCalibrationStatistics Stats
		{
			get
			{
				return stats;
			}
		}

		public float VerticalFieldOfViewInDegrees
		{
			get
			{
				return MathHelper.ToDegrees(verticalFov);
			}
		}

		public float HorizontalFieldOfViewInDegrees
		{
			get
			{
				return MathHelper.ToDegrees(horizontalFov);
			}
		}

		public float UnitHeightAtUnitDistance
		{
			get
			{
				return unitHeightAtUnitDistance;
			}
		}

		public float UnitWidthAtUnitDistance
		{
			get
			{
				// Half-width of the view at distance 1; with the defaults 0.4604 × 1.3333 ≈ 0.614.
				return unitHeightAtUnitDistance * aspectRatio;
			}
		}

		public float AspectRatio
		{
			get
			{
				return aspectRatio;
			}
		}

		public int ResolutionWidth
		{
			get
			{
				return width;
			}
			set
			{
				width = value;
				ResetProjection();
			}
		}

		public int ResolutionHeight
		{
			get
			{
				return height;
			}
			set
			{
				height = value;
				ResetProjection();
			}
		}

		public Vector3 Up
		{
			get
			{
				return up;
			}
			set
			{
				up = value;
				ResetView();
			}
		}

		public Vector3 Position
		{
			get
			{
				return position;
			}
			set
			{
				position = value;
				ResetView();
			}
		}

		public float HeightOverGround
		{
			get
			{
				return position.Y;
			}
		}

		public Quaternion Rotation
		{
			get
			{
				return rotation;
			}
			set
			{
				rotation = value;
				ResetView();
			}
		}

		public Vector3 Target
		{
			get
			{
				// Adds the rotated forward vector scaled by targetDistance, so a target assigned
				// through the setter reads back at the same distance while the pose is unchanged.
				return position + GetViewDirection();
			}
			set
			{
				// ResetDirection derives azimuth, altitude and distance from this vector and
				// zeroes roll, then ResetView rebuilds the matrices.
				var viewDirection = value - position;
				ResetDirection(viewDirection);
				ResetView();
			}
		}

		public Vector3 Direction
		{
			get
			{
				var v = Vector3.Forward;
				return Vector3.Transform(v, rotation);
			}
		}

		public float Altitude
		{
			get
			{
				return altitude;
			}
			set
			{
				// The getter afterwards returns the angle ResetView recovers from the quaternion
				// rather than the stored number.
				altitude = value;
				rotation = ToQuaternion(altitude, azimuth, roll);
				ResetView();
			}
		}

		public float Azimuth
		{
			get
			{
				return azimuth;
			}
			set
			{
				azimuth = value;
				rotation = ToQuaternion(altitude, azimuth, roll);
				ResetView();
			}
		}

		public float Roll
		{
			get
			{
				return roll;
			}
			set
			{
				roll = value;
				rotation = ToQuaternion(altitude, azimuth, roll);
				ResetView();
			}
		}

		public Matrix Transform
		{
			get
			{
				// Rotation then translation under row-vector convention: camera-local points are
				// turned, then moved to Position.
				return RotationTransform * Matrix.CreateTranslation(Position);
			}
		}

		public Matrix RotationTransform
		{
			get
			{
				return Matrix.CreateFromQuaternion(rotation);
			}
		}

		#endregion

		#region Constructors

		public Camera()
		{
			// Target is assigned before fieldOfView and the projection are set; ResetProjection
			// runs once at the end and rebuilds the caches with the view built by that assignment.
			width = 320;
			height = 240;

			rotation = Quaternion.Identity;
			position = Vector3.Zero;
			Target = Vector3.Forward;

			skew = 0;
			pixelAspectRatio = 1f;
			principalPoint = Vector2.Zero;

			fieldOfView = 75f;

			ResetProjection();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Writes fields directly so the view is rebuilt once; roll keeps its current value.
		/// </summary>
		public void Set(Vector3 position, float altitude, float azimuth)
		{
			this.position = position;
			this.altitude = altitude;
			this.azimuth = azimuth;
			rotation = ToQuaternion(altitude, azimuth, roll);
			ResetView();
		}

		/// <summary>
		/// Azimuth is negated on the way in and ResetView negates it back, so azimuth keeps one
		/// sign convention.
		/// </summary>
		private Quaternion ToQuaternion(float altitude, float azimuth, float roll)
		{
			var ea = new EulerAngles132();

			ea.RX = MathHelper.ToRadians(altitude);
			ea.RY = MathHelper.ToRadians(-azimuth);
			ea.RZ = MathHelper.ToRadians(roll);
			var q = ea.ToQuaternion();
			return q;
		}

		private float GetRotationY(Vector3 v1, Vector3 v2)
		{
			var v1xz = new Vector2(v1.X, v1.Z);
			var v2xz = new Vector2(v2.X, v2.Z);
			return VectorMath.SignedAngleBetween2D(v1xz, v2xz);
		}

		private float GetRotationX(Vector3 v1, Vector3 v2)
		{
			var v1yz = new Vector2(v1.Y, v1.Z);
			var v2yz = new Vector2(v2.Y, v2.Z);
			return VectorMath.SignedAngleBetween2D(v1yz, v2yz);
		}

		private void ResetDirection(Vector3 viewDirection)
		{
			targetDistance = viewDirection.Length();

			// up × (v × up) removes the part of the view direction along up, leaving its
			// horizontal component for the azimuth.
			var horizontalDirection = Vector3.Cross(up, Vector3.Cross(viewDirection, up));
			var azm = GetRotationY(Vector3.Forward, horizontalDirection);
			azimuth = MathHelper.ToDegrees(azm);

			// Turns the direction by the azimuth so GetRotationX can measure the remaining tilt
			// from the Y and Z components.
			var vd = Vector3.Transform(viewDirection, Matrix.CreateRotationY(azm));

			var altd = GetRotationX(Vector3.Forward, vd);
			altitude = MathHelper.ToDegrees(altd);

			roll = 0;

			rotation = ToQuaternion(altitude, azimuth, roll);
		}

		private Vector3 GetViewDirection()
		{
			var v = Vector3.Forward;
			v *= targetDistance;
			v = Vector3.Transform(v, rotation);
			return v;
		}

		private void ResetView()
		{
			var lookAt = position + GetViewDirection();
			// Up is recomputed from the rotation each time, so the look-at matrix uses the rotated
			// world up.
			up = Vector3.Transform(Vector3.Up, rotation);

			View = Matrix.CreateLookAt(position, lookAt, up);
			viewProjection = View * Projection;
			inverseViewProjection = Matrix.Invert(viewProjection);

			// Re-deriving the angles keeps altitude, azimuth and roll in step after Rotation or
			// Target is set directly.
			var ea = new EulerAngles132(rotation);
			altitude = MathHelper.ToDegrees(ea.RX);
			azimuth = MathHelper.ToDegrees(-ea.RY);
			roll = MathHelper.ToDegrees(ea.RZ);
		}

		private void ResetProjection()
		{
			// Worked example with defaults 320x240, pixel aspect 1, FOV 75: ratio 1.3333;
			// tan(37.5°) = 0.7673 is the half-diagonal at unit distance; half-height = sqrt(0.5888
			// / 2.7778) = 0.4604; vertical FOV = 2·atan(0.4604) ≈ 49.4°; half-width 0.6139 gives
			// horizontal FOV ≈ 63.1°. So fieldOfView is used as the angle across the diagonal.
			var ratio = (double)width / height * pixelAspectRatio;
			aspectRatio = (float)ratio;

			const double opposite = 1;
			var hypotenuse = opposite * Math.Tan(MathHelper.ToRadians(fieldOfView) / 2.0f);
			var adjacent = Math.Sqrt((hypotenuse * hypotenuse) / (1.0 + ratio * ratio));
			unitHeightAtUnitDistance = (float)adjacent;

			// Determine VFOV
			verticalFov = (float)(2 * Math.Atan(adjacent / opposite));

			// Now, take the vertical FOV and compute the horizontal FOV as follows.
			var b = adjacent * ratio;
			horizontalFov = (float)(2 * Math.Atan(b / opposite));

			// Generate projection matrix using graphics API
			projection = Matrix.CreatePerspectiveFieldOfView(verticalFov, aspectRatio, NearPlane, FarPlane);

			// Under row-vector convention M21 adds skew times view-space y to clip x, and M31, M32
			// add the principal point times view-space z to clip x and y; after the divide by w =
			// −z that is a constant shift by minus the principal point in normalized coordinates.
			projection.M21 = skew; // see EOH page 43
			projection.M31 = principalPoint.X;
			projection.M32 = principalPoint.Y;

			// Uses the current view, so changing intrinsics leaves the pose untouched.
			viewProjection = view * projection;
			inverseViewProjection = Matrix.Invert(viewProjection);
		}

		/// <summary>
		/// Returns a deep copy of this object.
		/// </summary>
		public Camera Clone()
		{
			// MemberwiseClone copies struct fields by value but shares references, so stats gets
			// its own clone.
			var c = (Camera)MemberwiseClone();
			c.stats = stats.Clone();
			return c;
		}

		public void CopyTo(Camera c)
		{
			// Copies every instance field declared in this class, caches included, so the target
			// needs no Reset call; fields added by a subclass are not copied.
			c.altitude = altitude;
			c.aspectRatio = aspectRatio;
			c.azimuth = azimuth;
			c.targetDistance = targetDistance;
			c.fieldOfView = fieldOfView;
			c.height = height;
			c.inverseViewProjection = inverseViewProjection;
			c.k1 = k1;
			c.k2 = k2;
			c.principalPoint = principalPoint;
			c.skew = skew;
			c.position = position;
			c.projection = projection;
			c.roll = roll;
			c.rotation = rotation;
			c.syncDelay = syncDelay;
			c.stats = stats.Clone();
			c.unitHeightAtUnitDistance = unitHeightAtUnitDistance;
			c.up = up;
			c.verticalFov = verticalFov;
			c.horizontalFov = horizontalFov;
			c.view = view;
			c.viewProjection = viewProjection;
			c.width = width;
			c.pixelAspectRatio = pixelAspectRatio;
		}

		/// <summary>
		/// source.Z - distance from the screen
		/// </summary>
		public Vector3 Project(Vector3 source)
		{
			var output = Vector3.Transform(source, viewProjection);
			var num = (source.X * viewProjection.M14) + (source.Y * viewProjection.M24) + (source.Z * viewProjection.M34) + viewProjection.M44;
			// The divide is skipped only when w is exactly 1.
			if (!WithinEpsilon(num, 1f))
			{
				output /= num;
			}
			// Maps normalized −1..1 to pixels with Y flipped: NDC (0, 0) becomes (160, 120) at
			// 320x240, and NDC (−1, 1) becomes the top-left corner (0, 0).
			output.X = ((output.X + 1f) * 0.5f) * width;
			output.Y = ((-output.Y + 1f) * 0.5f) * height;
			return output;
		}

		public float Project(float h, float distance)
		{
			// unitHeightAtUnitDistance is a half-height, so h / unitHeight times half the image
			// height gives full pixels. Example with defaults: h = 1 at distance 2 gives 1 /
			// 0.9208 × 120 ≈ 130 pixels. A zero distance yields infinity or NaN, not an exception.
			var unitHeight = unitHeightAtUnitDistance * distance;
			var hFovUnitHeights = h / unitHeight;
			var pixelsHeight = hFovUnitHeights * 0.5f * height;
			return pixelsHeight;
		}

		/// <summary>
		/// source.Z between 0 and 1.
		/// </summary>
		public Vector3 Unproject(Vector3 source)
		{
			// Inverse of the pixel mapping in Project; Z passes through unchanged as depth.
			source.X = (((source.X / width) * 2f) - 1f);
			source.Y = -(((source.Y / height) * 2f) - 1f);

			var output = Vector3.Transform(source, inverseViewProjection);
			var num = (source.X * inverseViewProjection.M14) + (source.Y * inverseViewProjection.M24) + (source.Z * inverseViewProjection.M34) + inverseViewProjection.M44;
			if (!WithinEpsilon(num, 1f))
			{
				output /= num;
			}
			return output;
		}

		private static bool WithinEpsilon(float a, float b)
		{
			var num = a - b;
			return ((NegativeEpsilon <= num) && (num <= PositiveEpsilon));
		}

		public Vector2 ToHomogeneousCoords(Vector2 uv)
		{
			Vector2 hc;
			// Same pixel-to-normalized mapping as Unproject: (0, 0) gives (−1, 1) and (320, 240)
			// gives (1, −1) at the default size.
			hc.X = 2 * uv.X / width - 1;
			hc.Y = -2 * uv.Y / height + 1;
			return hc;
		}

		#endregion

		#region Serialization

		/// <summary>
		/// The caller must invoke this after loading, because it rebuilds all the non-serialized
		/// caches. A zero pixel aspect ratio, from streams without that field, becomes 1; otherwise
		/// the aspect ratio would be 0. Streams without the stats field get empty statistics.
		/// ResetProjection runs last so the caches use the rebuilt projection.
		/// </summary>
		public void OnDeserialized()
		{
			// v1.8.8 backward compatibility
			aspectRatio = (float)width / height;
			if (pixelAspectRatio == 0f)
			{
				pixelAspectRatio = 1f;
			}
			if (stats == null)
			{
				stats = new MultiCameraSystemCalibrationStatistics();
			}

			ResetView();
			ResetProjection();
		}

		public void Serialize(XmlDocument doc, XmlNode node)
		{
			// The element name is the runtime type name, so a subclass writes its own name. Only
			// FOV, pixel aspect ratio, resolution, position and rotation are written.
			var element = doc.CreateElement(GetType().Name);
			node.AppendChild(element);

			PoseXml.AppendFloatAttribute(doc, element, AttributeFOV, FieldOfView);
			PoseXml.AppendFloatAttribute(doc, element, AttributePixelAspectRatio, PixelAspectRatio);

			PoseXml.AppendIntAttribute(doc, element, "_ea47095981f08e5780e49a55104c6cbc", ResolutionWidth);
			PoseXml.AppendIntAttribute(doc, element, "_0ba54cbf6bd3e8db627e10e379aca80b", ResolutionHeight);
			PoseXml.AppendVector3Element(doc, element, Position);
			PoseXml.AppendEulerRotation(doc, element, Rotation);
		}

		public static List<Camera> Deserialize(XPathDocument doc)
		{
			var list = new List<Camera>();

			var nav = doc.CreateNavigator();
			// Moves to the root element; its namespace is used for the lookups only when the root
			// has attributes, otherwise the empty namespace.
			nav.MoveToChild(XPathNodeType.Element);
			var uri = string.Empty;
			if (nav.HasAttributes)
			{
				uri = nav.NamespaceURI;
			}
			// Matches only child elements named Camera; if there are none the list comes back
			// empty.
			var it = nav.SelectChildren(typeof(Camera).Name, uri);
			while (it.MoveNext())
			{
				var c = new Camera();
				var currNode = it.Current;

				// Only FOV and pixel aspect ratio are matched among the attributes. Anything
				// not found keeps the constructor values (75, 1).
				var descIterator = currNode.Select("@*");
				while (descIterator.MoveNext())
				{
					var descName = descIterator.Current.Name;

					if (descName == AttributeFOV)
					{
						// Invariant culture means a '.' decimal separator regardless of system
						// locale; malformed text makes float.Parse throw.
						c.fieldOfView = float.Parse(descIterator.Current.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
					}
					else if (descName == AttributePixelAspectRatio)
					{
						c.pixelAspectRatio = float.Parse(descIterator.Current.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
					}
				}

				c.rotation = PoseXml.ReadRotation(currNode, uri);
				c.position = PoseXml.ReadVector3(currNode, uri);

				// Rebuilds angles, view, projection and caches before the camera is added.
				c.OnDeserialized();
				list.Add(c);
			}
			return list;
		}

		#endregion
	}
}
