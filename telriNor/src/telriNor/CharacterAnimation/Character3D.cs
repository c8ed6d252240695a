/*
 * Models a jointed character as a flat list of bones, holding a bind pose, a current pose and
 * named references to particular bones that InitDefaultCharacter assigns. The pose code converts
 * between local per-bone rotations and absolute matrices or quaternions by walking Bones in list
 * order and combining each bone with its parent's already-filled entry, so a parent must come
 * before its children in the list. InitDefaultCharacter runs after the bones and BindPose exist;
 * it builds joint limits, collision capsules, mass objects, the four limbs and the bone pairs that
 * GetCostOfCollision tests. Setting Height or Scale rescales the bones, mass and bind translation
 * and refreshes the support measures that the balance checks read. Setters raise PropertyChanged.
 */
using System;
using System.Windows;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation.Collision;
using telriNor.EulerAngles;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace telriNor.CharacterAnimation
{
    public class Character3D : INotifyPropertyChanged
    {
        public const string DefaultModelPath = "Content/DefaultMan";
        public const string DefaultMorphsPath = "Content/DefaultManMorphs";

        public object OpaqueImporterData;
        
        /// <summary>
        /// List position is the bone's identity: InitDefaultCharacter sets each Bone3D.Index to its
        /// position, and Pose3D.Rotations and every absolute-pose array are indexed in parallel
        /// with this list.
        /// </summary>
        private readonly List<Bone3D> bones = new List<Bone3D>();
        private Bone3D selection;
        /// <summary>
        /// Backing field for CurrentPose; Diff and the Matrix[] overload of
        /// CopyAbsoluteBoneTransformsFrom read or write it directly, so those paths raise no change
        /// notification.
        /// </summary>
        private Pose3D currentPose;
        
        /// <summary>
        /// Rest pose; InitDefaultCharacter seeds joint limits from its rotations, and the Scale
        /// setter replaces its Translation with scale times DefaultBindPoseTranslation.
        /// </summary>
        public Pose3D BindPose;

        public Bone3D Root;
        public Bone3D Footsteps;
        public Bone3D Chest;
        public Bone3D MiddleSpine;
        public Bone3D LowerSpine;
        public Bone3D Neck;
        public Bone3D Head;
        public Bone3D LClavicle;
        public Bone3D RClavicle;
        public Bone3D LShoulder;
        public Bone3D RShoulder;
        public Bone3D LForearm;
        public Bone3D RForearm;
        public Bone3D LHand;
        public Bone3D RHand;
        public Bone3D LThigh;
        public Bone3D RThigh;
        public Bone3D LShin;
        public Bone3D RShin;
        public Bone3D LFoot;
        public Bone3D RFoot;
        public Bone3D LToe;
        public Bone3D RToe;

        // Used by inverse kinematics solver
        public Limb3D RightArm;
        public Limb3D LeftArm;
        public Limb3D RightLeg;
        public Limb3D LeftLeg;
        /// <summary>
        /// Filled by InitDefaultCharacter in the order right arm, left arm, right leg, left leg.
        /// </summary>
        public List<Limb3D> Limbs = new List<Limb3D>();
        /// <summary>
        /// Unscaled bind translation, captured once in InitDefaultCharacter; the Scale setter
        /// multiplies it to rebuild BindPose.Translation, so it must be set before Scale or Height
        /// is assigned.
        /// </summary>
        public Vector3 DefaultBindPoseTranslation;
        
        /// <summary>
        /// Stores default height of the character.
        /// </summary>
        private float height = 1.7f;

        /// <summary>
        /// Written only by the Scale setter and returned by the Height getter.
        /// </summary>
        private float scaledHeight;

        /// <summary>
        /// Grown point by point through UpdateBoundingBox; if it is never set first, both struct
        /// default corners sit at the origin, so the box keeps the origin inside it.
        /// </summary>
        public BoundingBox SkinBoundingBox;

        /// <summary>
        /// Sum of the bones' MassObject.Mass values taken in InitDefaultCharacter.
        /// </summary>
        protected float defaultMass;
        /// <summary>
        /// Total mass used as the divisor in GetCenterOfMass; the Scale setter replaces it with the
        /// sum of Bone3D.Mass over all bones.
        /// </summary>
        private float mass;

        /// <summary>
        /// Ordered bone pairs whose Key.Intersect(Value) results GetCostOfCollision adds; null
        /// until InitDefaultCharacter creates the list.
        /// </summary>
        public List<KeyValuePair<Bone3D, Bone3D>> Collisions;

        /// <summary>
        /// Notifies UI that character data changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given property name; when no handler is attached it does
        /// nothing.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #region XNA<->WPF3D Converters

        /// <summary>
        /// Narrow WPF double-precision sizes and vectors to XNA float vectors.
        /// </summary>
        Vector2 Size2Vector(System.Windows.Size s)
        {
            return new Vector2((float)s.Width, (float)s.Height);
        }

        Vector2 V2Vector(System.Windows.Vector v)
        {
            return new Vector2((float)v.X, (float)v.Y);
        }

        #endregion

        #region 2D to 3D Pose lifting
        /// <summary>
        /// Backing field for Scale; 1.0 means the character is at DefaultHeight.
        /// </summary>
        private float scale = 1.0f;

        /// <summary>
        /// Builds a 3D pose from a 2D pose by placing the bind pose in the camera's view and
        /// bending the shoulders and forearms to match 2D part orientations. The pixel height of
        /// the head, times the 2D scale, sets the world-per-pixel ratio. A point half a head below
        /// the head centre is offset from the viewport centre to give X and Y. Depth comes from the
        /// 2D character's foot distance. Shoulder and elbow angles are orientation differences,
        /// written into the pose after passing through each bone's Limit.Clamp.
        /// </summary>
        public Pose3D LiftTo3D(CloneableProfile pose2d, Character2D character2D, int viewportWidth, int viewportHeight, float distanceToCamera)
        {
            Vector2 headSize = new Vector2(character2D.HeadBoundingBox.Width, character2D.HeadBoundingBox.Height);

            headSize.X = headSize.X * pose2d.Scale;
            headSize.Y = headSize.Y * pose2d.Scale;

            // Centre of the head part in the 2D pose; Y grows downward here, which is why adding
            // half the head height moves the point below the head.
            var headCenter = pose2d.Items[character2D.HeadBoundingBox.PartIndex].Coordinate;

            // Simulate necklace position
            var necklace = headCenter + new Vector2(0, headSize.Y / 2);

            // Dividing by the 2D scale makes a figure drawn smaller sit deeper.
            float depth = character2D.DistanceToFoot / pose2d.Scale;

            // Distance relative to the camera: with depth 5 and distanceToCamera 3 this is -2.
            float depthOffset = -(depth - distanceToCamera);

            // Head height is the yardstick: a head 40 pixels tall with LiftingHeight 0.2 gives
            // 0.005 world units per pixel.
            var worldUnitsPerPixel = character2D.LiftingHeight / headSize.Y;

            // Horizontal offset from the viewport centre. viewportWidth / 2 is integer division,
            // so 801 gives 400; with 0.005 units per pixel, a point at x = 500 in an 800-wide view
            // gives 0.5.
            float xOffset = worldUnitsPerPixel * (necklace.X - (viewportWidth / 2));
            // Screen Y grows downward and world Y grows upward, so the subtraction is reversed
            // compared with X.
            float yOffset = worldUnitsPerPixel * ((viewportHeight / 2) - necklace.Y);

            // X and Y are added to the cloned bind translation, while Z below replaces it
            // outright.
            var pose = BindPose.Clone();
            pose.Translation.X += xOffset;
            pose.Translation.Y += yOffset;
            pose.Translation.Z = depthOffset;

            // ====================
            // LEFT SHOULDER
            EulerAngles123 leftClavicleAngles = new EulerAngles123(pose.Rotations[LShoulder.Index]);

            // Rotates the left shoulder about Z by how far the 2D part on the anchor's Secondary
            // side has turned from the reference pose: reference 90 and current 60 add 30 degrees.
            int leftShoulderPartIndex = character2D.LShoulderIKAnchor.Secondary.PartIndex;
            leftClavicleAngles.RZDegrees += character2D.ReferencePose.Items[leftShoulderPartIndex].Orientation - pose2d.Items[leftShoulderPartIndex].Orientation;
            Quaternion leftClavicleQuaternion = leftClavicleAngles.ToQuaternion();
            pose.Rotations[LShoulder.Index] = LShoulder.Limit.Clamp(leftClavicleQuaternion);

            // RIGHT SHOULDER
            EulerAngles123 rightClavicleAngles = new EulerAngles123(pose.Rotations[RShoulder.Index]);

            // Mirror of the left shoulder step using the right anchor; the sign of the difference
            // is the same, so the mirroring comes from the skeleton rather than from this code.
            int rightShoulderPartIndex = character2D.RShoulderIKAnchor.Secondary.PartIndex;
            rightClavicleAngles.RZDegrees += character2D.ReferencePose.Items[rightShoulderPartIndex].Orientation - pose2d.Items[rightShoulderPartIndex].Orientation;
            Quaternion rightClavicleQuaternion = rightClavicleAngles.ToQuaternion();
            pose.Rotations[RShoulder.Index] = RShoulder.Limit.Clamp(rightClavicleQuaternion);

            // ====================
            // LEFT ARM

            EulerAngles123 leftLowerArmAngles = new EulerAngles123();
            LayoutPair leftAnchor = character2D.LShoulderIKAnchor;
            // Elbow bend is the orientation of the Secondary part relative to the Primary part;
            // above 180 it is wrapped, so 200 becomes -160. Only the upper wrap is applied on this
            // side.
            leftLowerArmAngles.RYDegrees = pose2d.Items[leftAnchor.Secondary.PartIndex].Orientation - pose2d.Items[leftAnchor.Primary.PartIndex].Orientation;
            if (leftLowerArmAngles.RYDegrees > 180)
                leftLowerArmAngles.RYDegrees -= 360;

            Bone3D leftElbow = LForearm;
            // With a parent twist size of 110 degrees, as InitDefaultCharacter gives both
            // shoulders, the spin is 90 degrees.
            var spinAngleDegrees = leftElbow.Parent.Limit.TwistSizeInDegrees - 20; // To avoid wrong quaternion
            // Reads the parent's rotation from pose; if that parent is the shoulder adjusted
            // above, this builds on the Z change written there, so the shoulder step must run
            // first.
            EulerAngles123 leftClavicleAnglesComplement = new EulerAngles123(pose.Rotations[leftElbow.Parent.Index]);
            {
                // The forearm keeps a non-positive Y bend and the side of the bend moves into the
                // parent's X twist: a bend of 30 becomes -30 with the parent twisted by -spin,
                // while a bend of -30 stays and the parent gets +spin.
                if (leftLowerArmAngles.RYDegrees > 0)
                {
                    leftLowerArmAngles.RYDegrees = -leftLowerArmAngles.RYDegrees;
                    leftClavicleAnglesComplement.RXDegrees = -spinAngleDegrees;
                }
                else
                {
                    leftClavicleAnglesComplement.RXDegrees = spinAngleDegrees;
                }
            }

            pose.Rotations[LForearm.Index] = leftElbow.Limit.Clamp(leftLowerArmAngles.ToQuaternion());
            // The parent rotation written here overwrites the value stored in the earlier shoulder
            // step.
            pose.Rotations[leftElbow.Parent.Index] = leftElbow.Parent.Limit.Clamp(leftClavicleAnglesComplement.ToQuaternion());

            // ====================
            // RIGHT ARM
            EulerAngles123 rightLowerArmAngles = new EulerAngles123();
            LayoutPair rightAnchor = character2D.RShoulderIKAnchor;
            // Right-side bend; only values below -180 are wrapped, so -200 becomes 160.
            rightLowerArmAngles.RYDegrees = pose2d.Items[rightAnchor.Secondary.PartIndex].Orientation - pose2d.Items[rightAnchor.Primary.PartIndex].Orientation;
            if (rightLowerArmAngles.RYDegrees < -180)
                rightLowerArmAngles.RYDegrees += 360;

            Bone3D rightElbow = RForearm;
            spinAngleDegrees = rightElbow.Parent.Limit.TwistSizeInDegrees - 20; // To avoid wrong quaternion

            EulerAngles123 rightClavicleAnglesComplement = new EulerAngles123(pose.Rotations[rightElbow.Parent.Index]);

            {
                // Mirror of the left case: the right forearm keeps a non-negative bend, and a
                // negative bend is flipped with the parent twisted by -spin.
                if (rightLowerArmAngles.RYDegrees < 0)
                {
                    rightLowerArmAngles.RYDegrees = -rightLowerArmAngles.RYDegrees;
                    rightClavicleAnglesComplement.RXDegrees = -spinAngleDegrees;
                }
                else
                {
                    rightClavicleAnglesComplement.RXDegrees = spinAngleDegrees;
                }
            }

            pose.Rotations[rightElbow.Index] = rightElbow.Limit.Clamp(rightLowerArmAngles.ToQuaternion());
            // As on the left, this replaces the parent rotation written in the right shoulder
            // step.
            pose.Rotations[rightElbow.Parent.Index] = rightElbow.Parent.Limit.Clamp(rightClavicleAnglesComplement.ToQuaternion());

            return pose;
        }
        #endregion

        #region REFLECTION
        /// <summary>
        /// Rotates Selection passing throuth its first child.
        /// </summary>
        public void ZReflect(Vector3 cameraPosition)
        {
            // Obtain old absolute orientation
            Matrix parentAbsolute = Selection.GetAbsoluteTransform();
            // Needs a Selection with at least one child. The bone's direction runs from its origin
            // to its first child's origin; Vector3.Reflect flips the component along the unit ray
            // from the camera to the bone's midpoint, mirroring the bone in depth while its
            // sideways components stay the same.
            Matrix childAbsolute = Selection.Children[0].GetAbsoluteTransform();
            Vector3 oldDirection = childAbsolute.Translation - parentAbsolute.Translation;

            // Obtain the new orientation
            Vector3 center = (childAbsolute.Translation + parentAbsolute.Translation) / 2;
            Vector3 observer = center - cameraPosition;
            observer.Normalize();
            Vector3 newDirection = Vector3.Reflect(oldDirection, observer);

            // The rotation taking the old direction to the reflected one is applied on top of the
            // selection's absolute rotation.
            Quaternion zReflection = VectorMath.RotationBetween(oldDirection, newDirection);

            var newSelectionAbsoluteRotation = zReflection * Selection.GetAbsoluteRotation();

            // Only the selection's absolute rotation is replaced; when converted back to local
            // rotations, the descendants keep their previous absolute orientation because their
            // local rotations are recomputed against the new parent. No joint limit is applied
            // here, and assigning CurrentPose raises the pose notifications.
            Quaternion[] absRotations = new Quaternion[Bones.Count];
            CopyAbsoluteBoneTransformsTo(absRotations);
            
            absRotations[Selection.Index] = newSelectionAbsoluteRotation;

            CurrentPose = CopyAbsoluteBoneTransformsFrom(absRotations);
        }

        /// <summary>
        /// Turns the selected bone toward its first child's position moved by absDelta, but only
        /// within the plane that holds the bone and the camera ray, so the drag changes the bone's
        /// depth and leaves its sideways tilt alone. The result is clamped by the bone's limit and
        /// written straight into CurrentPose.Rotations without notification. If the bone points
        /// exactly along the camera ray the cross product is zero and the plane is undefined.
        /// </summary>
        public void ZCorrect(Vector3 cameraPosition, Vector3 absDelta)
        {
            // Obtain old absolute orientation
            Matrix parentAbsolute = Selection.GetAbsoluteTransform();
            Matrix childAbsolute = Selection.Children[0].GetAbsoluteTransform();
            Vector3 oldDirection = childAbsolute.Translation - parentAbsolute.Translation;
            oldDirection.Normalize();

            // Obtain the normal of the plane described the other two vectors
            Vector3 center = (childAbsolute.Translation + parentAbsolute.Translation) / 2;
            Vector3 observerDir = center - cameraPosition;
            observerDir.Normalize();
            // Unit normal of the plane spanned by the bone direction and the view ray.
            Vector3 planeXZ = Vector3.Cross(oldDirection, observerDir);
            planeXZ.Normalize();

            var oldAbsolute = childAbsolute.Translation + absDelta - parentAbsolute.Translation;
            // For a unit normal n, n × (v × n) equals v minus its component along n, which is the
            // dragged vector projected into the bone/view plane.
            Vector3 gamma = Vector3.Cross(planeXZ, Vector3.Cross(oldAbsolute, planeXZ));

            // Create normal rotation
            Quaternion normal = VectorMath.RotationBetween(oldDirection, gamma);
            normal.Normalize();

            // Bone new orientation
            var newSelectionAbsoluteRotation = normal * Selection.GetAbsoluteRotation();

            // Bone new relative position
            var outRot = Selection.ToLocalRotation(newSelectionAbsoluteRotation);
            outRot = Selection.Limit.Clamp(outRot);
            CurrentPose.Rotations[Selection.Index] = outRot; 
        }
        #endregion

        /// <summary>
        /// Angle in degrees between the selected bone's absolute rotation in pose1 and in pose2;
        /// Selection must be set. A difference quaternion with |W| = 0.9659 gives acos 0.2618 rad,
        /// doubled to 0.5236 rad, which is 30 degrees.
        /// </summary>
        public float Diff(Pose3D pose1, Pose3D pose2)
        {
            // Assigning the field swaps poses without notifications. The character's current pose
            // is restored before this method returns.
            var savedPose = currentPose;
            currentPose = pose1;
            Quaternion[] selectionAbsOri1 = new Quaternion[Bones.Count];
            CopyAbsoluteBoneTransformsTo(selectionAbsOri1);

            var selectionQuat1 = selectionAbsOri1[selection.Index];

            currentPose = pose2;
            Quaternion[] selectionAbsOri2 = new Quaternion[Bones.Count];
            CopyAbsoluteBoneTransformsTo(selectionAbsOri2);

            var selectionQuat2 = Quaternion.Inverse(selectionAbsOri2[selection.Index]);

            // q1 times the inverse of q2 is the relative rotation between the two orientations.
            // Taking |W| chooses the shorter of the two equivalent quaternions, and Math.Min keeps
            // acos inside its domain when rounding pushes W just above 1.
            var dif = selectionQuat1 * selectionQuat2;
            dif.Normalize();
            currentPose = savedPose;
            // This converts |W| of the normalized difference quaternion to its rotation angle in
            // degrees.
            return MathHelper.ToDegrees(2f * (float)Math.Acos(Math.Min(1f, Math.Abs(dif.W))));
        }

        /// <summary>
        /// Adds Intersect over every registered pair, using absolutePose indexed by bone index; an
        /// empty list gives 0, and calling this before InitDefaultCharacter fails because
        /// Collisions is null.
        /// </summary>
        public float GetCostOfCollision(Matrix[] absolutePose)
        {
            float sum = 0;
            for (int i = 0; i < Collisions.Count; i++)
            {
                var pair = Collisions[i];

                sum = sum + pair.Key.Intersect(Collisions[i].Value, absolutePose);
            }
            return sum;
        }

        #region Properties
        /// <summary>
        /// List of this character bones.
        /// </summary>
        public List<Bone3D> Bones
        {
            get { return bones; }
        }

        /// <summary>
        /// Changes only the base height; Height and Scale keep their old values until Height is
        /// assigned again, which Clone does right after calling this.
        /// </summary>
        public void SetDefaultHeight(float defaultHeight)
        {
            height = defaultHeight;
        }

        public float DefaultHeight
        {
            get { return height; }
        }

        /// <summary>
        /// Defines character average height.
        /// </summary>
        public float Height
        {
            get { return scaledHeight; }
            set
            {
                // Height is stored as a ratio: with DefaultHeight 1.7, setting 1.87 gives Scale
                // 1.1 and Height then reads 1.87.
                Scale = value / DefaultHeight;
            }
        }

        public float Scale
        {
            get { return scale; }
            // Requires BindPose to be set, because its Translation is rewritten below.
            set
            {
                scale = value;
                // scaledHeight is written only here, so Height always reads DefaultHeight × Scale.
                scaledHeight = DefaultHeight * scale;

                int count = Bones.Count;
                float totalMass = 0;
                for (int i = 0; i < count; i++)
                {
                    // Each bone is scaled before its Mass is read, so the total reflects whatever
                    // Bone3D.Mass reports at the new scale.
                    this.Bones[i].Scale = scale;
                    totalMass = totalMass + Bones[i].Mass;
                }
                Mass = totalMass;

                this.BindPose.Translation = scale * DefaultBindPoseTranslation;

                // Runs after the bind translation changes, so ankle height, toe height and support
                // radius come from the rescaled bind pose; before limbs exist it does nothing.
                ResetExtraFields();

                NotifyPropertyChanged(StringLookup.LoadString(-1634217365));
                // This name is the same one the Mass setter has just raised, so it is announced
                // twice per Scale change.
                NotifyPropertyChanged(StringLookup.LoadString(-1634217348));
                NotifyPropertyChanged(StringLookup.LoadString(-1634217405));
            }
        }

        /// <summary>
        /// Stretches SkinBoundingBox just enough to contain v, one axis at a time.
        /// </summary>
        public void UpdateBoundingBox(ref Vector3 v)
        {
            UpdateBoundingBox(ref this.SkinBoundingBox, ref v);
        }

        private static void UpdateBoundingBox(ref BoundingBox SkinBoundingBox, ref Vector3 v)
        {
            SkinBoundingBox.Max.X = Math.Max(SkinBoundingBox.Max.X, v.X);
            SkinBoundingBox.Max.Y = Math.Max(SkinBoundingBox.Max.Y, v.Y);
            SkinBoundingBox.Max.Z = Math.Max(SkinBoundingBox.Max.Z, v.Z);

            SkinBoundingBox.Min.X = Math.Min(SkinBoundingBox.Min.X, v.X);
            SkinBoundingBox.Min.Y = Math.Min(SkinBoundingBox.Min.Y, v.Y);
            SkinBoundingBox.Min.Z = Math.Min(SkinBoundingBox.Min.Z, v.Z);
        }

        /// <summary>
        /// Defines total character mass.
        /// </summary>
        public float Mass
        {
            get { return mass; }
            set
            {
                mass = value;
                NotifyPropertyChanged(StringLookup.LoadString(-1634217348));
            }
        }

        /// <summary>
        /// Mass-weighted mean of the world positions of the bones' mass objects, with absolutePose
        /// indexed by bone index. Bones without a MassObject add nothing, but the divisor is still
        /// the Mass property. Example: mass 10 at y = 1 and mass 30 at y = 0.5 with Mass 40 give y
        /// = 25 / 40 = 0.625. A Mass of zero or below returns the origin.
        /// </summary>
        public Vector3 GetCenterOfMass(Matrix[] absolutePose)
        {
            if (this.Mass > 0)
            {
                Vector3 com = Vector3.Zero;

                for (int i = 0; i < Bones.Count; i++)
                {
                    Bone3D bone = Bones[i];
                    if (bone.MassObject != null)
                    {
                        // The mass object's own transform is applied first and then the bone's
                        // absolute matrix, following the XNA row-vector order of local times
                        // parent.
                        Vector3 massCenter = (bone.MassObject.Transform * absolutePose[i]).Translation;
                        com = com + (massCenter * bone.Mass);
                    }
                }
                com = com / Mass;
                return com;
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Stores current pose configuration.
        /// </summary>
        public Pose3D CurrentPose
        {
            get { return currentPose; }
            set
            {
                currentPose = value;
                // The second name raised here is the same one the Selection setter raises.
                OnCurrentPoseChanged();
            }
        }

        /// <summary>
        /// Public, so code that edits the pose's arrays in place, as ZCorrect and the Matrix[]
        /// overload of CopyAbsoluteBoneTransformsFrom do, can raise the same notifications
        /// afterwards.
        /// </summary>
        public void OnCurrentPoseChanged()
        {
            NotifyPropertyChanged(StringLookup.LoadString(-1634217385));
            NotifyPropertyChanged(StringLookup.LoadString(-1634217307));
        }

        /// <summary>
        /// Stores selected bone.
        /// </summary>
        public Bone3D Selection
        {
            get { return selection; }
            set
            {
                selection = value;
                NotifyPropertyChanged(StringLookup.LoadString(-1634217307));
            }
        }

        /// <summary>
        /// Look for a bone with given name.
        /// </summary>
        public Bone3D this[string boneName]
        {
            get
            {
                // Exact, case-sensitive linear search; the first bone with that name wins and null
                // means no match.
                for (int i = 0; i < Bones.Count; i++)
                {
                    if (boneName == Bones[i].Name)
                    {
                        return Bones[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Look for a bone with given name case insensitively.
        /// </summary>
        public Bone3D FindBoneCaseInsensitive(string boneName)
        {
            // Both names are lower-cased on each comparison; a null boneName throws on the first
            // iteration.
            for (int i = 0; i < Bones.Count; i++)
            {
                if (boneName.ToLowerInvariant() == Bones[i].Name.ToLowerInvariant())
                {
                    return Bones[i];
                }
            }
            return null;
        }

        /// <summary>
        /// List position found by reference equality, or -1 when the bone is not in this character;
        /// it does not read bone.Index.
        /// </summary>
        public int BoneIndex(Bone3D bone)
        {
            for (int i = 0; i < Bones.Count; i++)
            {
                if (bone == Bones[i])
                {
                    return i;
                }
            }
            return -1;
        }

        public int BoneIndex(string boneName)
        {
            for (int i = 0; i < Bones.Count; i++)
            {
                if (boneName == Bones[i].Name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True when some bone has exactly this name.
        /// </summary>
        public bool Contains(string boneName)
        {
            int index = BoneIndex(boneName);
            if (index >= 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region CopyTransformation

        /// <summary>
        /// Returns one absolute matrix per bone for any pose, not only the current one.
        /// </summary>
        public Matrix[] ToAbsolutePose(Pose3D pose)
        {
            Matrix[] result = new Matrix[Bones.Count];
            CopyAbsoluteBoneTransformsTo(pose, result);
            return result;
        }

        public void CopyAbsoluteBoneTransformsTo(Matrix[] destinationBoneTransforms)
        {
            CopyAbsoluteBoneTransformsTo(CurrentPose, destinationBoneTransforms);
        }

        /// <summary>
        /// Each matrix is the bone's rotation with its Offset as translation. The root also gets
        /// the pose translation, and every other bone is multiplied by its parent's entry, which
        /// must already be filled because the loop runs in list order. Example with identity
        /// rotations: a root Offset of (0,1,0) and pose translation (2,0,0) give (2,1,0), and a
        /// child Offset of (0,0.5,0) then lands at (2,1.5,0).
        /// </summary>
        public void CopyAbsoluteBoneTransformsTo(Pose3D sourcePose, Matrix[] destinationBoneTransforms)
        {
            for (int i = 0; i < Bones.Count; i++)
            {
                CopyAbsoluteBoneTransform(sourcePose, destinationBoneTransforms, Bones[i]);

                destinationBoneTransforms[i] = Matrix.CreateFromQuaternion(sourcePose.Rotations[i]);

                destinationBoneTransforms[i].Translation = Bones[i].Offset;
                if (Bones[i].Parent == null)
                {
                    destinationBoneTransforms[i].Translation = destinationBoneTransforms[i].Translation + sourcePose.Translation;
                }
                else
                {
                    int parentIndex = Bones[i].Parent.Index;
                    Matrix.Multiply(ref destinationBoneTransforms[i], ref destinationBoneTransforms[parentIndex], out destinationBoneTransforms[i]);
                }
            }
        }

        /// <summary>
        /// Single-bone form of the same formula; the parent's entry in destinationBoneTransforms
        /// must already hold its absolute matrix.
        /// </summary>
        public static void CopyAbsoluteBoneTransform(Pose3D sourcePose, Matrix[] destinationBoneTransforms, Bone3D bone)
        {
            destinationBoneTransforms[bone.Index] = Matrix.CreateFromQuaternion(sourcePose.Rotations[bone.Index]);

            destinationBoneTransforms[bone.Index].Translation = bone.Offset;
            if (bone.Parent == null)
            {
                destinationBoneTransforms[bone.Index].Translation = destinationBoneTransforms[bone.Index].Translation + sourcePose.Translation;
            }
            else
            {
                Matrix.Multiply(ref destinationBoneTransforms[bone.Index], ref destinationBoneTransforms[bone.Parent.Index], out destinationBoneTransforms[bone.Index]);
            }
        }

        /// <summary>
        /// Turns absolute matrices back into local rotations by removing the parent's absolute
        /// matrix and decomposing the result; the scale part is discarded. The results go straight
        /// into the currentPose field without notification. For the root, the decomposed
        /// translation, which still includes the root bone's Offset, becomes the pose translation.
        /// </summary>
        public void CopyAbsoluteBoneTransformsFrom(Matrix[] absTransforms)
        {
            Matrix[] relTransforms = new Matrix[Bones.Count];
            for (int i = 0; i < Bones.Count; i++)
            {
                Matrix parentAbs = Matrix.Identity;
                if (Bones[i].Parent != null)
                {
                    int parentIndex = BoneIndex(Bones[i].Parent);
                    parentAbs = absTransforms[parentIndex];
                }
                relTransforms[i] = absTransforms[i] * Matrix.Invert(parentAbs);
                var relScale = new Vector3(1, 1, 1);
                var relOffset = Vector3.Zero;
                var relQuat = Quaternion.Identity;
                relTransforms[i].Decompose(out relScale, out relQuat, out relOffset);

                currentPose.Rotations[i] = relQuat;
                if (Bones[i].Parent == null)
                {
                    currentPose.Translation = relOffset;
                }
            }
        }

        /// <summary>
        /// Absolute rotations of CurrentPose, with no translations.
        /// </summary>
        public void CopyAbsoluteBoneTransformsTo(Quaternion[] absRotations)
        {
            CopyAbsoluteRotations(CurrentPose, absRotations);
        }

        /// <summary>
        /// Each absolute rotation combines the parent's already-computed absolute rotation with the
        /// bone's local rotation, in list order; the parent's position is found with a linear
        /// BoneIndex search.
        /// </summary>
        public void CopyAbsoluteRotations(Pose3D poseFrom, Quaternion[] absRotations)
        {
            for (var i = 0; i < Bones.Count; i++)
            {
                absRotations[i] = poseFrom.Rotations[i];
                if (Bones[i].Parent != null)
                {
                    var index = BoneIndex(Bones[i].Parent);
                    absRotations[i] = absRotations[index] * poseFrom.Rotations[i];
                }
            }
        }

        /// <summary>
        /// The output is sized by the pose's rotation count, which must cover every bone.
        /// </summary>
        public Quaternion[] ToAbsoluteRotations(Pose3D pose)
        {
            Quaternion[] outRotations = new Quaternion[pose.Rotations.Length];
            CopyAbsoluteRotations(pose, outRotations);
            return outRotations;
        }

        /// <summary>
        /// Takes absolute Rotations and transform it to local rotations layout.
        /// </summary>
        public Pose3D CopyAbsoluteBoneTransformsFrom(Quaternion[] absRotations)
        {
            // The result is a new pose that keeps CurrentPose's translation; CurrentPose itself is
            // not reassigned.
            Pose3D newPose = CurrentPose.Clone();
            for (int i = 0; i < Bones.Count; i++)
            {
                newPose.Rotations[i] = absRotations[i];
                // Index 0 is treated as the root, and every other bone must have a Parent;
                // multiplying by the inverse of the parent's absolute rotation undoes the
                // composition used in CopyAbsoluteRotations.
                if (i != 0)
                {
                    int parentIndex = Bones[i].Parent.Index;
                    Quaternion invert = Quaternion.Inverse(absRotations[parentIndex]);
                    newPose.Rotations[i] = invert * absRotations[i];
                }
            }
            return newPose;
        }
        #endregion

        #region COMPATIBLITY
        /// <summary>
        /// Two characters match when they have the same bone count, indices, parent indices and
        /// child counts, and the same offsets once scaled to a common size. The scale is this
        /// character's total offset length divided by the other's: totals of 1.7 and 0.85 give 2,
        /// so an offset of (0,0.1,0) on the other character must equal (0,0.2,0) here. A bone that
        /// is a root in the other character skips the parent test.
        /// </summary>
        public bool IsCompatible(Character3D character)
        {
            if (character.Bones.Count != Bones.Count)
            {
                return false;
            }

            float lenBind1 = 0;
            float lenBind2 = 0;
            int i;
            for (i = 0; i < character.Bones.Count; i++)
            {
                lenBind2 = lenBind2 + character.Bones[i].Offset.Length();
                lenBind1 = lenBind1 + Bones[i].Offset.Length();
            }
            // lenBind2 is reused to hold the size ratio from here on.
            lenBind2 = lenBind1 / lenBind2;

            for (i = 0; i < character.Bones.Count; i++)
            {
                var bone2 = character.Bones[i];
                var bone1 = Bones[i];

                if (bone2.Index != bone1.Index)
                {
                    return false;
                }
                if (VectorsDiffer(bone2.Offset * lenBind2, bone1.Offset))
                {
                    return false;
                }
                if (bone2.Parent != null
                    && bone2.Parent.Index != bone1.Parent.Index)
                {
                    return false;
                }
                if (bone2.Children.Count != bone1.Children.Count)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Components are compared one at a time with an absolute tolerance of 1e-5 and no relative
        /// scaling.
        /// </summary>
        private bool VectorsDiffer(Vector3 v2, Vector3 v1)
        {
            double epsilon = 1e-5;
            if (Math.Abs(v2.X - v1.X) > epsilon)
            {
                return true;
            }
            if (Math.Abs(v2.Y - v1.Y) > epsilon)
            {
                return true;
            }
            if (Math.Abs(v2.Z - v1.Z) > epsilon)
            {
                return true;
            }
            return false;
        }

        private bool QuaternionsDiffer(Quaternion q1, Quaternion q2)
        {
            return !SplineSmoother.AreEquivalent(q1, q2);
        }
        #endregion

        /// <summary>
        /// Clone design time character into separate future instances.
        /// </summary>
        public Character3D Clone()
        {
            // Builds a new character in two passes: first it copies each bone's plain fields, then
            // it links parents and children by looking bones up by name, so duplicate names would
            // all resolve to the first match. Only the limit's Orientation is copied.
            Character3D character = new Character3D();
            for (int i = 0; i < Bones.Count; i++)
            {
                var otherBone = Bones[i];
                var cloneBone = new Bone3D();
                cloneBone.Character = character;
                cloneBone.Name = otherBone.Name;
                cloneBone.Index = otherBone.Index;
                cloneBone.IsEndSite = otherBone.IsEndSite;
                cloneBone.DefaultOffset = otherBone.DefaultOffset;
                cloneBone.Limit.Orientation = otherBone.Limit.Orientation;
                cloneBone.LocalScale = otherBone.LocalScale;
                cloneBone.ExtraOffset = otherBone.ExtraOffset;
                character.Bones.Add(cloneBone);
            }
            for (int i = 0; i < Bones.Count; i++)
            {
                var otherBoneParent = Bones[i];
                if (otherBoneParent.Parent != null)
                {
                    character.Bones[i].Parent = character[otherBoneParent.Parent.Name];
                }
                for (int childIdx = 0; childIdx < otherBoneParent.Children.Count; childIdx++)
                {
                    var child = character[otherBoneParent.Children[childIdx].Name];
                    character.Bones[i].Children.Add(child);
                }
            }
            // Every public instance field of type Bone3D, such as Chest or LFoot, is redirected to
            // the clone's bone with the same name. The Limb3D fields stay null, so
            // ResetExtraFields does nothing for the clone.
            var fields = typeof(Character3D).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(Bone3D))
                {
                    object value = field.GetValue(this);
                    if (value != null)
                    {
                        var otherBone = (Bone3D)value;
                        field.SetValue(character, character[otherBone.Name]);
                    }
                }
            }
            // Order matters: the Height assignment runs the Scale setter, which needs
            // DefaultHeight, BindPose and DefaultBindPoseTranslation to be in place already.
            character.SetDefaultHeight(DefaultHeight);
            character.BindPose = this.BindPose.Clone();
            character.Root = character.Bones[this.Root.Index];
            character.DefaultBindPoseTranslation = DefaultBindPoseTranslation;
            character.CurrentPose = character.BindPose.Clone();
            character.Height = this.Height;
            return character;
        }

        /// <summary>
        /// Rotate body to align with ground.
        /// </summary>
        public Character3D Transform(Quaternion q)
        {
            // Returns a clone whose bind skeleton is re-expressed in the basis given by q. Each
            // bind-pose absolute matrix is conjugated by the rotation, and the translation of each
            // non-root bone relative to its parent becomes that bone's new DefaultOffset. The
            // clone's BindPose is converted with the pose overload, using this character's
            // hierarchy.
            var clone = Clone();

            Matrix toBasis = Matrix.CreateFromQuaternion(q);
            Matrix toSpace = Matrix.Invert(toBasis);

            Matrix[] absolutePose = ToAbsolutePose(this.BindPose);

            // Apply transformation to absolute pose
            for (int i = 0; i < this.Bones.Count; i++)
            {
                // Multiplying by the inverse on the left and the rotation on the right changes the
                // basis of each absolute matrix rather than simply rotating the figure.
                absolutePose[i] = toSpace * absolutePose[i] * toBasis;
            }

            Matrix[] relativePose = new Matrix[this.Bones.Count];

            for (int i = 0; i < this.Bones.Count; i++)
            {
                var parentBone = clone.Bones[i].Parent;
                if (parentBone != null)
                {
                    var parentPoseAbsolute = absolutePose[parentBone.Index];
                    var inverseParentAbsolute = Matrix.Invert(parentPoseAbsolute);
                    relativePose[i] = absolutePose[i] * inverseParentAbsolute;

                    var offset = relativePose[i].Translation;
                    clone.Bones[i].DefaultOffset = offset;
                }
                else
                {
                    relativePose[i] = absolutePose[i];
                }
            }

            clone.BindPose = this.Transform(BindPose, q);
            return clone;
        }

        /// <summary>
        /// Rotates a whole pose by q: the translation is rotated directly, and each absolute
        /// rotation is conjugated as q·R·q⁻¹ and then converted back to local form using the
        /// inverse of the parent's new absolute rotation. The root takes its conjugated absolute
        /// rotation as is. Every quaternion is renormalized to limit drift.
        /// </summary>
        public Pose3D Transform(Pose3D pose, Quaternion q)
        {
            Pose3D outPose = pose.Clone();
            outPose.Translation = Vector3.Transform(pose.Translation, q);
            Quaternion[] absolutePose = ToAbsoluteRotations(pose);

            for (int i = 0; i < this.Bones.Count; i++)
            {
                absolutePose[i] = q * absolutePose[i] * Quaternion.Inverse(q);
                absolutePose[i].Normalize();
            }

            for (int i = 0; i < this.Bones.Count; i++)
            {
                var parentBone = Bones[i].Parent;
                if (parentBone != null)
                {
                    var parentPoseAbsolute = absolutePose[parentBone.Index];
                    var inverseParentAbsolute = Quaternion.Inverse(parentPoseAbsolute);
                    outPose.Rotations[i] = inverseParentAbsolute * absolutePose[i];
                }
                else
                {
                    outPose.Rotations[i] = absolutePose[i];
                }
                outPose.Rotations[i].Normalize();
            }

            return outPose;
        }

        /// <summary>
        /// This part is an hack to cope a better solution that should be inserted into imitation module.
        /// What is done here is get shoulder angle and fix the clavicle angle imports from raw player skeleton
        /// do not match with actual character proportions on saved posture for better arm kinematics.
        /// </summary>
        public float GetPreferedClavicleAngleInRadians(Bone3D clavicle, Pose3D pose)
        {
            // The clavicle needs a child and a grandchild. The arm direction is the grandchild's
            // DefaultOffset rotated by the clavicle's and child's local rotations only, so it lies
            // in the clavicle's parent frame, and it is compared with the reversed Neck offset.
            // The angle found is passed on to the overload below.
            Bone3D child = clavicle.Children[0];
            Bone3D child1 = child.Children[0];
            Vector3 from = -Neck.Offset;
            Quaternion quat = pose.Rotations[clavicle.Index] * pose.Rotations[child.Index];
            Vector3 to = Vector3.Transform(child1.DefaultOffset, quat);
            to.Normalize();
            float radians = VectorMath.AngleBetween3D(from, to);

            return GetPreferedClavicleAngleInRadians(clavicle, radians);
        }

        /// <summary>
        /// Maps the upper-arm angle linearly onto a clavicle angle: at 0 rad the result is 18
        /// degrees (0.314 rad), at 90 degrees it is 0, and at 180 degrees it is -38 degrees (-0.663
        /// rad). The result is multiplied by +1 for the right clavicle and -1 for the left, and any
        /// other bone throws ArgumentException. At 45 degrees the result is 9 degrees.
        /// </summary>
        public float GetPreferedClavicleAngleInRadians(Bone3D clavicle, float upperArmAngleInRadians)
        {
            // if right clavicle then 1 if left -1.
            float sign;

            // Determine which clavicle we are talking about.
            if (clavicle == RClavicle)
                sign = 1;
            else if (clavicle == LClavicle)
                sign = -1;
            else
                throw new ArgumentException();

            // Compute some coefficients, upper bound and lower bound that clavicle can raise. 
            var upperBound = 18.0f;
            var lowerBound = 38.0f;

            // Max compression, new epsilon computed from arm angle and this bound.
            var minClavicleAngleRad = MathHelper.ToRadians(lowerBound);

            // Max extension, new epsilon computed from arm angle and this bound.
            var maxClavicleAngleRad = MathHelper.ToRadians(upperBound);

            // Positive when the arm is below horizontal relative to the reference direction,
            // negative when it is raised past it.
            var shrink = MathHelper.PiOver2 - upperArmAngleInRadians;

            float clavicleAngleInRad;

            if (shrink > 0)
                clavicleAngleInRad = sign * maxClavicleAngleRad * (shrink / MathHelper.PiOver2);
            else
                clavicleAngleInRad = sign * -minClavicleAngleRad * (-shrink / MathHelper.PiOver2);

            return clavicleAngleInRad;
        }

        public float GetPreferedClavicleAngleInDegrees(Bone3D clavicle, Pose3D pose)
        {
            return MathHelper.ToDegrees(GetPreferedClavicleAngleInRadians(clavicle, pose));
        }

        /// <summary>
        /// Set by ResetExtraFields to twice the ankle height; beyond this distance
        /// ComputeBalanceViolation starts charging.
        /// </summary>
        private float supportAreaRadius;
        public float SupportAreaRadius
        {
            get { return supportAreaRadius; }
        }

        /// <summary>
        /// Support points are the first children of the two shins, taken from their
        /// GetAbsoluteTransform.
        /// </summary>
        public Vector3 SupportP0
        {
            get { return RShin.Children[0].GetAbsoluteTransform().Translation; }
        }

        public Vector3 SupportP1
        {
            get { return LShin.Children[0].GetAbsoluteTransform().Translation; }
        }

        private float ankleHeight;
        public float AnkleHeight
        {
            get { return ankleHeight; }
        }

        /// <summary>
        /// Three times the bind-pose ankle height; a foot above this counts as lifted in
        /// IsStandingOn.
        /// </summary>
        private float maxAnkleHeight;
        public float MaxAnkleHeight
        {
            get
            {
                return maxAnkleHeight;
            }
        }

        private float toeHeight;
        public float ToeHeight
        {
            get { return toeHeight; }
        }

        private Vector3 feetOffset;

        /// <summary>
        /// Position of the bone's first child in a precomputed absolute pose; for a shin this is
        /// the joint at its lower end.
        /// </summary>
        public Vector3 GetSupportPoint(Bone3D bone, Matrix[] pose)
        {
            Matrix rs = pose[bone.Children[0].Index];
            return rs.Translation;
        }

        /// <summary>
        /// Evaluates the current pose by building its absolute matrices first.
        /// </summary>
        public bool IsStandingOnGround()
        {
            Matrix[] pose = ToAbsolutePose(CurrentPose);

            var rightLegSupport = GetSupportPoint(RShin, pose);
            var leftLegSupport = GetSupportPoint(LShin, pose);
            return IsStandingOn(pose, rightLegSupport, leftLegSupport);
        }

        /// <summary>
        /// Standing fails only when both support points are above MaxAnkleHeight or both are below
        /// 0; one foot in the band, or one above and one below, counts as standing. With ankle
        /// height 0.08 the band top is 0.24, so heights 0.3 and 0.1 still count as standing.
        /// </summary>
        private bool IsStandingOn(Matrix[] absolutePose, Vector3 rShinPos, Vector3 lShinPos)
        {
            var y1 = MaxAnkleHeight;
            var y2 = 0f;

            if (rShinPos.Y > y1 && lShinPos.Y > y1)
                return false;

            if (rShinPos.Y < y2 && lShinPos.Y < y2)
                return false;

            return true;
        }

        /// <summary>
        /// Zero unless the pose counts as standing. Otherwise the centre of mass and both support
        /// points are projected onto the ground plane (X, Z), and the distance from the centre of
        /// mass to the segment between the feet is compared with SupportAreaRadius. Any excess is
        /// increased by 1, so every violation costs at least 1: with radius 0.16 and distance 0.2
        /// the cost is 1.04, and a distance exactly equal to the radius costs 1.
        /// </summary>
        internal double ComputeBalanceViolation(Matrix[] absolutePose, Matrix[] absolutePoseClone, Vector3 com)
        {
            // SHIN //
            var rightLegSupport = GetSupportPoint(RShin, absolutePose);
            var leftLegSupport = GetSupportPoint(LShin, absolutePose);

            bool stand = IsStandingOn(absolutePose, rightLegSupport, leftLegSupport);

            if (stand == false)
                return 0;

            Vector3 centerOfMass = GetCenterOfMass(absolutePose);
            Vector2 p = new Vector2(centerOfMass.X, centerOfMass.Z);
            Vector2 s0 = new Vector2(rightLegSupport.X, rightLegSupport.Z);
            Vector2 s1 = new Vector2(leftLegSupport.X, leftLegSupport.Z);
            var dist = DistancePointToLineSegment(p, s0, s1);

            float penalty = dist - SupportAreaRadius;
            if (penalty < 0)
                penalty = 0;
            else
                penalty++;

            return penalty;
        }

        /// <summary>
        /// Projects p onto the line through a and b and clamps to the ends: a non-positive
        /// projection returns the distance to a, and a projection at least as long as the segment
        /// returns the distance to b. For a = (0,0), b = (2,0), p = (1,1): num = 2, den = 4, t =
        /// 0.5, so the closest point is (1,0) and the distance is 1. When a equals b, num is 0 and
        /// the distance to a is returned.
        /// </summary>
        private float DistancePointToLineSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var ap = p - a;
            var num = Vector2.Dot(ap, ab);

            if (num <= 0)
                return (p - a).Length();

            var den = Vector2.Dot(ab, ab);
            if (den <= num)
                return (p - b).Length();

            var t = num / den;
            var par = a + t * ab;
            return (p - par).Length();
        }

        /// <summary>
        /// Sets up the skeleton after loading: it seeds joint limits from the bind pose, indexes
        /// the bones, creates default collision and mass objects, and then reshapes them bone by
        /// bone. The named bones are fetched by looked-up names. BoneIndex returns -1 for a missing
        /// name, which makes Bones[-1] throw, so every named bone must exist. The shape defaults
        /// are then saved, the character is scaled to its default height, and the collision pairs
        /// are registered. The later steps rely on Index and Character set in the first loop.
        /// </summary>
        public void InitDefaultCharacter()
        {
            // Collect informatio of bind pose
            DefaultBindPoseTranslation = BindPose.Translation;

            for (int i = 0; i < Bones.Count; i++)
            {
                Bone3D bone3D = Bones[i];
                // Each limit starts at the bind rotation; for bones with children it is then
                // turned so the X axis lines up with the first child's offset.
                bone3D.Limit.Orientation = BindPose.Rotations[i];
                bone3D.Limit.DefaultRotation = BindPose.Rotations[i];
                if (bone3D.Children.Count > 0)
                {
                    bone3D.Limit.BoneDirection = bone3D.Children[0].Offset;
                    var dotRight = bone3D.Limit.DefaultRotation * VectorMath.RotationBetween(Vector3.UnitX, bone3D.Limit.BoneDirection);
                    bone3D.Limit.Orientation = dotRight;
                }
                else
                {
                    // Leaf bones get a FreeJointLimit built from their current limit instead of a
                    // directional one.
                    bone3D.Limit = new FreeJointLimit(bone3D.Limit);
                }

                bone3D.Index = i;
                bone3D.Character = this;
                bone3D.CreateDefaultCollisionObject();
                bone3D.CreateDefaultMassObject();

                if (bone3D.Children.Count == 0)
                {
                    bone3D.IsEndSite = true;
                }
            }
            // Overrides the orientation computed in the loop for the root.
            Root.Limit.Orientation = Quaternion.Identity;

            // ====
            var capsule = Root.CollisionObjects[0];
            // With root capsule height h, r = h/2 and the radius becomes 1.5r, and the origin is
            // lowered by r/2. The two added entries are shifted cumulatively: +1.5r in X, then
            // -3r, which lands at -1.5r from the lowered origin. For h = 0.2: radius 0.15, y
            // -0.05, x ±0.15.
            var previousRadius = capsule.Height * 0.5f;
            capsule.Radius = previousRadius * 1.5f;
            capsule.Origin += new Vector3(0, -previousRadius * 0.5f, 0);
            Root.CollisionObjects[0] = capsule;
            capsule.Origin += new Vector3(previousRadius * 1.5f, 0, 0);
            Root.CollisionObjects.Add(capsule);
            capsule.Origin += new Vector3(-2 * (previousRadius * 1.5f), 0, 0);
            Root.CollisionObjects.Add(capsule);
            // ====

            Root.MassObject.Transform = Matrix.Identity;
            // The root's mass object becomes a cube with the X size on all sides and no local
            // offset.
            Vector3 mSize = Root.MassObject.Size;
            mSize.Y = mSize.X;
            mSize.Z = mSize.X;
            Root.MassObject.Size = mSize;

            // ==================
            Chest = Bones[BoneIndex(StringLookup.LoadString(-1634217291))];
            // ra is twice the original radius, captured before the radius is enlarged. For a
            // radius of 0.05: ra = 0.1, the main capsule gets radius 0.175, height reduced by 0.11
            // and origin lowered by 0.025, and the two side capsules get radius 0.14 at x = ±0.14.
            var ra = Chest.CollisionObjects[0].Radius * 2;

            var cap = Chest.CollisionObjects[0];
            cap.Radius = cap.Radius * 3.5f;
            cap.Height -= ra * 1.1f;
            cap.Origin += new Vector3(0, -0.5f * ra / 2, 0);
            Chest.CollisionObjects[0] = cap;
            var cap2 = Chest.CollisionObjects[0];
            cap2.Radius *= 0.8f;
            cap2.Origin += new Vector3(ra * 1.4f, 0, 0);
            Chest.CollisionObjects.Add(cap2);
            var cap3 = Chest.CollisionObjects[0];
            cap3.Radius *= 0.8f;
            cap3.Origin += new Vector3(-ra * 1.4f, 0, 0);
            Chest.CollisionObjects.Add(cap3);

            // Chest mass becomes a cube of half the original X size, moved up by half its new
            // size.
            Vector3 chestMassSize = Chest.MassObject.Size;
            chestMassSize.X = (chestMassSize.X / 2);
            chestMassSize.Y = chestMassSize.X;
            chestMassSize.Z = chestMassSize.X;
            Chest.MassObject.Size = chestMassSize;

            Vector3 t = Chest.MassObject.Transform.Translation;
            t.Y = chestMassSize.Y / 2;
            Chest.MassObject.Transform = Matrix.CreateTranslation(t);

            //==================

            MiddleSpine = Bones[BoneIndex(StringLookup.LoadString(-1634217287))];

            // Copies every chest capsule, now three, using the middle spine's own length as height
            // and pulling the origins inward to 0.8 of X and 0.9 of Z.
            MiddleSpine.CollisionObjects.Clear();
            for (int index = 0; index < Chest.CollisionObjects.Count; index++)
            {
                Capsule cth = Chest.CollisionObjects[index];
                cth.Height = MiddleSpine.Offset.Length();
                cth.Origin = new Vector3(cth.Origin.X * 0.8f, cth.Origin.Y, cth.Origin.Z * 0.9f);
                MiddleSpine.CollisionObjects.Add(cth);
            }

            // Middle-spine mass becomes a half-size cube, raised by its full new size.
            Vector3 middleSpineMassSize = MiddleSpine.MassObject.Size;
            middleSpineMassSize.X = (middleSpineMassSize.X / 2);
            middleSpineMassSize.Y = middleSpineMassSize.X;
            middleSpineMassSize.Z = middleSpineMassSize.X;
            MiddleSpine.MassObject.Size = middleSpineMassSize;

            Vector3 m = MiddleSpine.MassObject.Transform.Translation;
            m.Y = middleSpineMassSize.Y;
            MiddleSpine.MassObject.Transform = Matrix.CreateTranslation(m);

            //==================

            LowerSpine = Bones[BoneIndex(StringLookup.LoadString(-1634217321))];

            // Reuses the middle-spine capsules, already narrowed, with the lower spine's length as
            // height and the origins unchanged.
            LowerSpine.CollisionObjects.Clear();
            for (int index = 0; index < MiddleSpine.CollisionObjects.Count; index++)
            {
                Capsule cth = MiddleSpine.CollisionObjects[index];
                cth.Height = LowerSpine.Offset.Length();
                LowerSpine.CollisionObjects.Add(cth);
            }

            Vector3 lowerSpineSpineMassSize = LowerSpine.MassObject.Size;
            // Lower-spine mass becomes a cube of 0.7 times the original X size, raised by its full
            // new size.
            lowerSpineSpineMassSize.X = (lowerSpineSpineMassSize.X * 0.7f);
            lowerSpineSpineMassSize.Y = lowerSpineSpineMassSize.X;
            lowerSpineSpineMassSize.Z = lowerSpineSpineMassSize.X;
            LowerSpine.MassObject.Size = lowerSpineSpineMassSize;

            Vector3 ls = LowerSpine.MassObject.Transform.Translation;
            ls.Y = lowerSpineSpineMassSize.Y;
            LowerSpine.MassObject.Transform = Matrix.CreateTranslation(ls);

            Neck = Bones[BoneIndex(StringLookup.LoadString(-1634217244))];

            Head = Bones[BoneIndex(StringLookup.LoadString(-1634217237))];
            // Order matters: mainRadius is read before the radius changes, and the new radius is
            // taken from the height before the height is replaced. For radius 0.03 and height
            // 0.25: mainRadius 0.12, radius 0.1, origin raised 0.05, height 0.072.
            var capHead = Head.CollisionObjects[0];
            var mainRadius = capHead.Radius * 4;
            capHead.Radius = capHead.Height * 0.4f;
            capHead.Origin += new Vector3(0, capHead.Radius * 0.5f, 0);
            capHead.Height = mainRadius * 0.6f;
            Head.CollisionObjects[0] = capHead;
            // The head's first child loses its capsules, so only the reshaped head capsule covers
            // the head.
            Head.Children[0].CollisionObjects.Clear();
            // The mass centre sits at the midpoint of the head capsule's end points.
            Head.MassObject.Transform.Translation = (Head.CollisionObjects[0].StartPoint + Head.CollisionObjects[0].EndPoint) / 2;
            Vector3 s = Head.MassObject.Size;
            s.X = (s.X * 0.5f);
            s.Y = s.X;
            s.Z = s.X;
            Head.MassObject.Size = s;
            Head.Limit.Orientation = Quaternion.Identity;

            // The indexer returns null for a missing name, and the next line would then throw.
            var lClavicle = LClavicle = this[StringLookup.LoadString(-1634217218)];
            lClavicle.Limit.Orientation = Quaternion.Identity;
            var capLClavicle = lClavicle.CollisionObjects[0];
            capLClavicle.Radius = capLClavicle.Radius * 2;
            lClavicle.CollisionObjects[0] = capLClavicle;
            var rClavicle = RClavicle = this[StringLookup.LoadString(-1634217266)];
            rClavicle.Limit.Orientation = Quaternion.Identity;
            var capRClavicle = rClavicle.CollisionObjects[0];
            // The right clavicle copies the left's doubled radius instead of doubling its own.
            capRClavicle.Radius = LClavicle.CollisionObjects[0].Radius;
            rClavicle.CollisionObjects[0] = capRClavicle;

            LShoulder = Bones[BoneIndex(StringLookup.LoadString(-1634217250))];
            var LShl = LShoulder;
            // Shoulders allow 110 degrees of twist; LiftTo3D subtracts 20 from a forearm's parent
            // twist size to get its spin angle.
            LShl.Limit.TwistSizeInDegrees = 110;
            EulerAngles123 eu2 = new EulerAngles123();
            eu2.RYDegrees = -40;
            eu2.RZDegrees = -5;
            // The Euler offset is applied before the existing orientation; the right side uses +40
            // about Y where the left uses -40.
            LShl.Limit.Orientation = eu2.ToQuaternion() * LShl.Limit.Orientation;
            // Rebuilt after the limit change; the capsule is then halved in height and its origin
            // moved by its Direction.
            LShl.CreateDefaultCollisionObject();
            var sd = LShl.CollisionObjects[0];
            sd.Height *= 0.5f;
            sd.Origin += sd.Direction;
            LShl.CollisionObjects[0] = sd;

            RShoulder = Bones[BoneIndex(StringLookup.LoadString(-1634214610))];
            var RShl = RShoulder;
            RShl.Limit.TwistSizeInDegrees = 110;
            EulerAngles123 eu3 = new EulerAngles123();
            eu3.RYDegrees = 40;
            eu3.RZDegrees = -5;
            RShl.Limit.Orientation = eu3.ToQuaternion() * RShl.Limit.Orientation;

            RShl.CreateDefaultCollisionObject();
            var sd2 = RShl.CollisionObjects[0];
            sd2.Height *= 0.5f;
            sd2.Origin += sd2.Direction;
            RShl.CollisionObjects[0] = sd2;

            LForearm = Bones[BoneIndex(StringLookup.LoadString(-1634214594))];
            var ll = LForearm;
            // Forearm limits are replaced, not combined with the loop's orientation: twist 20,
            // swings 80 and 10, and a Y bend of -83 degrees on the left and -97 on the right.
            ll.Limit.TwistSizeInDegrees = 20;
            ll.Limit.Swing1SizeInDegrees = 80;
            ll.Limit.Swing2SizeInDegrees = 10;
            EulerAngles123 euLElbow = new EulerAngles123();
            euLElbow.RYDegrees = -83;
            ll.Limit.Orientation = euLElbow.ToQuaternion();
            ll.CreateDefaultCollisionObject();

            RForearm = Bones[BoneIndex(StringLookup.LoadString(-1634214655))];
            var rr = RForearm;
            rr.Limit.TwistSizeInDegrees = 20;
            rr.Limit.Swing1SizeInDegrees = 80;
            rr.Limit.Swing2SizeInDegrees = 10;
            EulerAngles123 eulerRElbow = new EulerAngles123();
            eulerRElbow.RYDegrees = -97;
            rr.Limit.Orientation = eulerRElbow.ToQuaternion();
            rr.CreateDefaultCollisionObject();

            LHand = Bones[BoneIndex(StringLookup.LoadString(-1634214640))];
            var lhr = LHand;
            // Clears capsules on the hand and on all its descendants, then creates a fresh capsule
            // for the hand alone, with radius matched to the forearm's.
            ResetHand(lhr);
            lhr.CreateDefaultCollisionObject();
            var capHandL = lhr.CollisionObjects[0];
            capHandL.Radius = LForearm.CollisionObjects[0].Radius;
            lhr.CollisionObjects[0] = capHandL;


            RHand = Bones[BoneIndex(StringLookup.LoadString(-1634214556))];
            var rhr = RHand;
            ResetHand(rhr);
            rhr.CreateDefaultCollisionObject();
            var capHandR = rhr.CollisionObjects[0];
            capHandR.Radius = RForearm.CollisionObjects[0].Radius;
            rhr.CollisionObjects[0] = capHandR;

            LThigh = Bones[BoneIndex(StringLookup.LoadString(-1634214552))];
            var lth = LThigh;
            // Thighs allow 90 degrees of twist and 180 of each swing; unlike the shoulders, the
            // -90 degree X offset is multiplied after the existing orientation. Capsule radius
            // grows by 1.3.
            lth.Limit.TwistSizeInDegrees = 90;
            lth.Limit.Swing1SizeInDegrees = 180;
            lth.Limit.Swing2SizeInDegrees = 180;
            EulerAngles123 euri = new EulerAngles123();
            euri.RXDegrees = -90;
            lth.Limit.Orientation = lth.Limit.Orientation * euri.ToQuaternion();
            lth.CreateDefaultCollisionObject();
            var lthigh = lth.CollisionObjects[0];
            lthigh.Radius *= 1.3f;
            lth.CollisionObjects[0] = lthigh;

            RThigh = Bones[BoneIndex(StringLookup.LoadString(-1634214531))];
            var rth = RThigh;
            rth.Limit.TwistSizeInDegrees = 90;
            rth.Limit.Swing1SizeInDegrees = 180;
            rth.Limit.Swing2SizeInDegrees = 180;
            EulerAngles123 euri2 = new EulerAngles123();
            euri2.RXDegrees = -90;
            rth.Limit.Orientation = rth.Limit.Orientation * euri2.ToQuaternion();
            rth.CreateDefaultCollisionObject();
            var rThigh = rth.CollisionObjects[0];
            rThigh.Radius *= 1.3f;
            rth.CollisionObjects[0] = rThigh;

            LShin = Bones[BoneIndex(StringLookup.LoadString(-1634214578))];
            var lshi = LShin;
            // Shins take narrow limits and an 83 degree X offset placed before the existing
            // orientation.
            lshi.Limit.TwistSizeInDegrees = 10;
            lshi.Limit.Swing1SizeInDegrees = 80;
            lshi.Limit.Swing2SizeInDegrees = 10;
            EulerAngles123 euri3 = new EulerAngles123();
            euri3.RXDegrees = 83;
            lshi.Limit.Orientation = euri3.ToQuaternion() * lshi.Limit.Orientation;
            lshi.CreateDefaultCollisionObject();

            RShin = Bones[BoneIndex(StringLookup.LoadString(-1634214574))];
            var rshi = RShin;
            rshi.Limit.TwistSizeInDegrees = 10;
            rshi.Limit.Swing1SizeInDegrees = 80;
            rshi.Limit.Swing2SizeInDegrees = 10;
            EulerAngles123 euri4 = new EulerAngles123();
            euri4.RXDegrees = 83;
            rshi.Limit.Orientation = euri4.ToQuaternion() * rshi.Limit.Orientation;
            rshi.CreateDefaultCollisionObject();

            RFoot = Bones[BoneIndex(StringLookup.LoadString(-1634214490))];
            var fr = RFoot;
            fr.Limit.Orientation = Quaternion.Identity;
            fr.CreateDefaultCollisionObject();
            var feetC = fr.CollisionObjects[0];
            // The foot capsule radius is the height of the foot's first child; both end points
            // move to x = r/2 and to the same Y, and a copy mirrored to -r/2 is added. For a child
            // height of 0.04: radius 0.04 and x = ±0.02.
            feetC.Radius = fr.Children[0].GetAbsoluteTransform().Translation.Y;
            feetC.StartPoint.X = feetC.Radius * 0.5f;
            feetC.EndPoint.X = feetC.StartPoint.X;
            feetC.StartPoint.Y = feetC.EndPoint.Y;
            fr.CollisionObjects[0] = feetC;
            var lr = feetC;
            lr.StartPoint.X = -feetC.StartPoint.X;
            lr.EndPoint.X = -feetC.EndPoint.X;
            fr.CollisionObjects.Add(lr);


            LFoot = Bones[BoneIndex(StringLookup.LoadString(-1634214486))];
            var fl = LFoot;
            fl.Limit.Orientation = Quaternion.Identity;
            fl.CreateDefaultCollisionObject();

            var feetC2 = fl.CollisionObjects[0];
            feetC2.Radius = fl.Children[0].GetAbsoluteTransform().Translation.Y;
            feetC2.StartPoint.X = feetC2.Radius * 0.5f;
            feetC2.EndPoint.X = feetC2.StartPoint.X;
            feetC2.StartPoint.Y = feetC2.EndPoint.Y;
            fl.CollisionObjects[0] = feetC2;
            var lr2 = feetC2;
            lr2.StartPoint.X = -feetC2.StartPoint.X;
            lr2.EndPoint.X = -feetC2.EndPoint.X;
            fl.CollisionObjects.Add(lr2);

            RToe = Bones[BoneIndex(StringLookup.LoadString(-1634214466))];
            var rt = RToe;
            rt.CreateDefaultCollisionObject();
            var toesC = rt.CollisionObjects[0];
            // The toe capsule radius is half the height of the toe's first child, and both end
            // points are lowered by that radius.
            toesC.Radius = ((float)0.5 * rt.Children[0].GetAbsoluteTransform().Translation.Y);
            toesC.StartPoint.Y = -toesC.Radius;
            toesC.EndPoint.Y = -toesC.Radius;
            rt.CollisionObjects[0] = toesC;

            LToe = Bones[BoneIndex(StringLookup.LoadString(-1634214523))];
            var lt = LToe;
            lt.CreateDefaultCollisionObject();
            var toesC2 = lt.CollisionObjects[0];
            toesC2.Radius = ((float)0.5 * lt.Children[0].GetAbsoluteTransform().Translation.Y);
            toesC2.StartPoint.Y = -toesC2.Radius;
            toesC2.EndPoint.Y = -toesC2.Radius;
            lt.CollisionObjects[0] = toesC2;

            // Each limb starts at a shoulder or a thigh.
            RightArm = new Limb3D(RShoulder);
            LeftArm = new Limb3D(LShoulder);
            RightLeg = new Limb3D(RThigh);
            LeftLeg = new Limb3D(LThigh);

            Limbs.Add(RightArm);
            Limbs.Add(LeftArm);
            Limbs.Add(RightLeg);
            Limbs.Add(LeftLeg);

            // Default copies are taken only after every shape adjustment above, so they hold the
            // final shapes.
            defaultMass = 0;
            for (int i = 0; i < Bones.Count; i++)
            {
                if (Bones[i].MassObject != null)
                {
                    defaultMass = defaultMass + Bones[i].MassObject.Mass;
                    Bones[i].DefaultMassObject = Bones[i].MassObject.Clone();
                }

                if (Bones[i].CollisionObjects != null)
                {
                    Bones[i].DefaultCollisionObjects = new List<Capsule>();
                    Bones[i].DefaultCollisionObjects.AddRange(Bones[i].CollisionObjects);
                }
            }
            Mass = defaultMass;
            // Runs the Scale setter with DefaultHeight/DefaultHeight, which is 1 when
            // DefaultHeight is not zero. This rescales the bones, replaces Mass with the
            // Bone3D.Mass sum, and fills BindPose.Translation; because the limbs now exist,
            // ResetExtraFields runs in full.
            Height = DefaultHeight;

            ResetExtraFields();

            // Thirty-five ordered pairs are registered, one cost term each; every bone named here
            // must be non-null.
            Collisions = new List<KeyValuePair<Bone3D, Bone3D>>();
            SetCheckCollision(LShoulder, Chest);
            SetCheckCollision(RShoulder, Chest);
            SetCheckCollision(LForearm, Head);
            SetCheckCollision(RForearm, Head);
            SetCheckCollision(LForearm, Chest);
            SetCheckCollision(RForearm, Chest);
            SetCheckCollision(LForearm, MiddleSpine);
            SetCheckCollision(RForearm, MiddleSpine);
            SetCheckCollision(LForearm, LowerSpine);
            SetCheckCollision(RForearm, LowerSpine);
            SetCheckCollision(LForearm, Root);
            SetCheckCollision(RForearm, Root);
            SetCheckCollision(LForearm, RForearm);
            SetCheckCollision(LForearm, RShoulder);
            SetCheckCollision(RForearm, LShoulder);
            SetCheckCollision(LHand, Head);
            SetCheckCollision(RHand, Head);
            SetCheckCollision(LHand, Chest);
            SetCheckCollision(RHand, Chest);
            SetCheckCollision(LHand, MiddleSpine);
            SetCheckCollision(RHand, MiddleSpine);
            SetCheckCollision(LHand, LowerSpine);
            SetCheckCollision(RHand, LowerSpine);
            SetCheckCollision(LHand, Root);
            SetCheckCollision(RHand, Root);
            SetCheckCollision(LHand, RShoulder);
            SetCheckCollision(RHand, LShoulder);
            SetCheckCollision(LHand, RForearm);
            SetCheckCollision(RHand, LForearm);
            SetCheckCollision(RShin, LShin);
            SetCheckCollision(RThigh, LThigh);
            SetCheckCollision(RShin, LThigh);
            SetCheckCollision(LShin, RThigh);
            SetCheckCollision(LThigh, Chest);
            SetCheckCollision(RThigh, Chest);
        }

        void SetFreeJointLimit(Bone3D bone)
        {
            bone.Limit = new FreeJointLimit(bone.Limit);
        }

        /// <summary>
        /// Recursive, so every bone under the hand loses its collision capsules.
        /// </summary>
        void ResetHand(Bone3D hand)
        {
            hand.CollisionObjects.Clear();
            foreach (Bone3D child in hand.Children)
            {
                ResetHand(child);
            }
        }

        /// <summary>
        /// Runs only after InitDefaultCharacter has created the limbs. Measures from the right foot
        /// and toe in the bind pose: with an ankle height of 0.08, MaxAnkleHeight is 0.24 and
        /// SupportAreaRadius is 0.16. It also records the offset between the feet and resets each
        /// limb's offsets.
        /// </summary>
        public void ResetExtraFields()
        {
            if (RightArm != null)
            {
                var bindPose = BindPose;
                var rs = RFoot.GetAbsoluteTransform(bindPose);
                ankleHeight = rs.Translation.Y;
                maxAnkleHeight = ankleHeight * 3;
                var rs2 = RToe.GetAbsoluteTransform(bindPose);
                toeHeight = rs2.Translation.Y;
                supportAreaRadius = ankleHeight * 2;

                var rPoseSupport = RShin.Children[0].GetAbsoluteTransform(bindPose).Translation;
                var lPoseSupport = LShin.Children[0].GetAbsoluteTransform(bindPose).Translation;
                feetOffset = rPoseSupport - lPoseSupport;

                RightArm.ResetOffsets();
                RightLeg.ResetOffsets();
                LeftArm.ResetOffsets();
                LeftLeg.ResetOffsets();
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so a repeated pair would be counted twice.
        /// </summary>
        void SetCheckCollision(Bone3D bone1, Bone3D bone2)
        {
            Collisions.Add(new KeyValuePair<Bone3D, Bone3D>(bone1, bone2));
        }
    }
}
