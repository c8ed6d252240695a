  /*
   * Holds a serializable set of body measurements and colours for an actor, and a skeleton bone
   * that links to its parent and children. The bone derives its transforms from a Pose3D in which
   * each bone owns the rotation slot at its Index. Absolute transforms and rotations recurse up
   * the Parent chain to the root, and only the root adds the pose translation. Changing Scale or
   * LocalScale recomputes the bone's offset and rebuilds its collision capsules and mass object
   * from their Default copies. A LocalScale change also reaches the direct children, because their
   * offsets depend on the parent's local scale.
   */
  using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using telriNor.CharacterAnimation.Collision;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace telriNor.CharacterAnimation
{
    [Serializable]
    public class ActorAppearance
    {
        public Gender Gender;
        public float Height; // Meters
        public float Weight; // KG
        public float BodyMassIndex;
        public float ChestSize;
        public float BustSize;
        public float WaistSize;
        public float HipsSize;
        public float BellySize;
        public Color ShirtColor;
        public Color PantsColor;
        public Color HandsColor;
        public Color HeadColor;
        public Color ShoesColor;
        public Color HairColor;
        public Color ArmsColor;
        public float ShirtLength;

        public ClothingModel ClothingModel;
        public float ShortSleeveLength;
        public float LongSleeveLength = 0.7f;

        /// <summary>
        /// MemberwiseClone copies each field, so value fields become independent, while any
        /// reference-typed field would stay shared with the original.
        /// </summary>
        public ActorAppearance Clone(){
            return MemberwiseClone() as ActorAppearance;
        }    
    }

    public class Bone3D
    {
        #region Bone 
        public Bone3D Parent;
        public List<Bone3D> Children = new List<Bone3D>();
        #region Kitchen sink
        public int Index;
        public bool IsEndSite;
        public JointLimit3D Limit = new EllipticalJointLimit();
        public MassObject MassObject;
        public MassObject DefaultMassObject;
        public Character3D Character;
        public List<Capsule> CollisionObjects = new List<Capsule>();
        public List<Capsule> DefaultCollisionObjects = new List<Capsule>();
        public bool IsSerializable = true;
        public bool IsExportable = true;
        #endregion
        private float scale = 1;
        private Quaternion rotationInBindPose = Quaternion.Identity;
        private string name;
        private Vector3 offset; // In local space
        private Vector3 localScale = Vector3.One;
        private Vector3 defaultOffset;
        public Vector3 ExtraOffset = Vector3.Zero;
        #endregion

        #region Properties
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public Vector3 Offset
        {
            get { return offset; }
        }
        public int Level
        {
            get{
                // The root is level 0 and each step down adds one, so a grandchild of the root is
                // level 2.
                return (Parent == null) ? 0 : Parent.Level+1;
            }
        }
        public float Mass{
            get{
                return (MassObject == null) ? 0 : MassObject.Mass;
            }
        }
        public Vector3 DefaultOffset
        {
            get { return defaultOffset; }
            set {
                // Resets the live offset and all scaling as well. Scale is written to the field
                // first, so the AdjustOffset that the LocalScale setter calls already uses 1,
                // leaving offset equal to the value times the parent's local scale; the children
                // are recomputed too.
                defaultOffset = offset = value;
                scale = 1;
                LocalScale = Vector3.One;
                ExtraOffset = Vector3.Zero;
            }
        }
        public Vector3 Morph = Vector3.Zero;
        public Quaternion RotationInBindPose
        {
            get { return rotationInBindPose; }
            set { rotationInBindPose = value; }
        }

        #region Scale and local scale
        public float Scale
        {
            get { return scale; }
            set {
                // Only this bone is recomputed; the children keep their offsets, since they depend
                // on the parent's local scale, not on its uniform scale.
                scale = value;
                AdjustOffset();
            }
        }
        public Vector3 LocalScale
        {
            get{ return localScale; }
            set{
                localScale = value;
                AdjustOffset();
                AdjustChildOffsets();
            }
        }
        private Vector3 ParentLocalScale
        {
            get {
                if (Parent == null)
                    return Vector3.One;
                return Parent.localScale; 
            }
        }
        public Vector3 AdjustedOffset
        {
            // Unlike offset, this leaves out the bone's own uniform scale.
            get { return defaultOffset*ParentLocalScale; }
        }
        private void AdjustChildOffsets(){
            foreach (Bone3D child in Children){
                child.AdjustOffset(); 
            }
        }
        private void AdjustOffset(){
            // E.g. DefaultOffset (0,1,0), parent local scale (1,2,1) and scale 0.5 give the offset
            // (0,1,0). Each DefaultCollisionObjects entry is the unscaled source for the
            // CollisionObjects entry at the same index, so that list must be at least as long. A
            // MassObject likewise needs a DefaultMassObject. Rebuilding from the defaults keeps
            // repeated scale changes from compounding.
            offset = DefaultOffset*ParentLocalScale*scale;
            Microsoft.Xna.Framework.Matrix m = Microsoft.Xna.Framework.Matrix.CreateScale(localScale*scale);
            if (CollisionObjects != null){
                for (int i = 0; i < CollisionObjects.Count; ++i){
                    Capsule c = Capsule.Transform(DefaultCollisionObjects[i], m);
                    // The direction's length after multiplying by localScale, divided by its
                    // length before: (0,2,0) with local scale (1,3,1) gives 6/2 = 3. The radius
                    // then also takes the uniform scale.
                    float lengthScale = (c.Direction*localScale).Length()/c.Direction.Length();
                    c.Radius = DefaultCollisionObjects[i].Radius*lengthScale*scale;
                    CollisionObjects[i] = c;
                }
            }
            if (MassObject != null){
                MassObject.Size = DefaultMassObject.Size*localScale*scale;
                MassObject.Transform.Translation = DefaultMassObject.Transform.Translation*localScale*scale;
            }
        }
        #endregion

        public void AddChild(Bone3D child){
            // Only links the two bones; the child's offset is not recomputed for this parent's
            // local scale.
            child.Parent = this;
            Children.Add(child);
        }
     
        #region Selected Bone
        public bool IsSelected
        {
            get{
                // Compares references with the character's current selection, so Character must be
                // set.
                return Character.Selection == this;
            }
        }
        #endregion

        #region String representation (for debugging purposes)
        public override string ToString()
        {
            // Appends to the full type name, e.g. "telriNor.CharacterAnimation.Bone3D Name=Hip]".
            return base.ToString() + " Name=" + Name + "]";
        }
        #endregion
        #endregion

        #region Transforms
        public Matrix GetAbsoluteTransform(){
            return GetAbsoluteTransform(Character.CurrentPose);
        }
        public Matrix GetAbsoluteTransform(Pose3D pose){
            Matrix m = GetLocalTransform(pose);
            // XNA matrices compose row vectors from left to right, so this bone's rotation and
            // offset apply first, then each ancestor's. The root finally adds the pose
            // translation.
            if (Parent == null)
                return m*Microsoft.Xna.Framework.Matrix.CreateTranslation(pose.Translation);
            return m*Parent.GetAbsoluteTransform(pose);
        }
        public Matrix GetLocalTransform(){
            return GetLocalTransform(Character.CurrentPose);
        }
        public Matrix GetLocalTransform(Pose3D pose){
            // pose.Rotations needs an entry at Index; the translation comes from Offset, so
            // scaling moves the joints below this bone.
            Matrix m = Microsoft.Xna.Framework.Matrix.CreateFromQuaternion(pose.Rotations[Index]);
            m.Translation = Offset;
            return m; 
        }
        #region Quaternions
        public Quaternion GetAbsoluteRotation(){
            return GetAbsoluteRotation(Character.CurrentPose);
        }
        public Quaternion GetAbsoluteRotation(Pose3D pose){
            Quaternion q = pose.Rotations[Index];
            if (Parent == null) return q;
            // Composes the chain as the parent's absolute rotation times the local one, which is
            // the same order ToLocalRotation undoes.
            return Parent.GetAbsoluteRotation(pose)*q; 
        }
        public void SetAbsoluteRotation(Quaternion q){
            Character.CurrentPose.Rotations[Index] = ToLocalRotation(q);
        }
        public Quaternion ToLocalRotation(Quaternion globalRotation){
            Quaternion parentRotation = Quaternion.Identity;
            if (Parent != null)
                parentRotation = Parent.GetAbsoluteRotation();
            // The parent rotation is read from CurrentPose. Multiplying by its inverse gives the
            // local q for which parentRotation*q equals globalRotation.
            return Quaternion.Inverse(parentRotation)*globalRotation;
        }
        public Vector3 GlobalTranslation
        {
            get {
                return GetAbsoluteTransform().Translation;
            }
        }
        public Quaternion GlobalRotation
        {
            get {
                return GetAbsoluteRotation();
            }
        }
        public Quaternion LocalRotation{
            get {
                return Character.CurrentPose.Rotations[Index];
            }
            set{
                Character.CurrentPose.Rotations[Index] = value;
            }
        }
        #endregion
        #endregion

        #region Kinematics
        public Quaternion JointLimitOrientation
        {
            get {
                // These kinematic queries all go to Limit, which starts as an
                // EllipticalJointLimit; SwingTwist and CostOfRotation read this bone's rotation
                // from CurrentPose.
                return Limit.Orientation;
            }
        }
        public SwingTwist SwingTwist
        {
            get{ 
                return Limit.GetSwingTwist(LocalRotation);
            }
        }
        public double CostOfRotation
        {
            get {
                return Limit.GetCostOfRotation(Character.CurrentPose.Rotations[Index]);
            }
        }
        public SwingTwist HardLimit
        {
            get{ return Limit.Size; }
        }
        #region Mass
        public void CreateDefaultMassObject(){
            // Only bones with children get one, shaped from the first child. E.g. a child offset
            // of (0,2,0) gives the translation (0,1,0) and the size (2,0.2,0.2). Leaf bones keep
            // whatever MassObject they had.
            if (Children.Count > 0){
                MassObject = new MassObject();
                MassObject.Transform = VectorMath.RotationMatrixBetween(new Vector3(1,0,0), Children[0].Offset);
                MassObject.Transform.Translation = (Children[0].Offset)/2;
                float length = Children[0].Offset.Length();
                MassObject.Size = new Vector3(length, length/10f, length/10f);
                
            }
        }
        #endregion
        #region Collision
        public void CreateDefaultCollisionObject(){
            // Replaces any existing capsules with a single one running from the joint to the first
            // child, its radius a tenth of the capsule's Height; leaf bones are left unchanged.
            if (Children.Count > 0){
                Capsule capsule = new Capsule(Vector3.Zero, Children[0].Offset, 0);
                capsule.Radius = capsule.Height*0.1f; // Some defaults
                CollisionObjects.Clear();
                CollisionObjects.Add(capsule);
            }
        }
        public float Intersect(Bone3D bone, Microsoft.Xna.Framework.Matrix[] pose){
            // pose holds one matrix per bone, indexed by Index. Every capsule of this bone is
            // tested against every capsule of the other bone and the results are summed, e.g. 2 by
            // 3 capsules make 6 tests; an empty list on either side gives 0.
            float intersectionSize = 0;
            Microsoft.Xna.Framework.Matrix m = pose[Index];
            Microsoft.Xna.Framework.Matrix m2 = pose[bone.Index];
            for (int i = 0; i < CollisionObjects.Count; ++i){
                Capsule capsule1 = Capsule.Transform(CollisionObjects[i], m);
                for (int j = 0; j < bone.CollisionObjects.Count; ++j){
                    Capsule capsule2 = Capsule.Transform(bone.CollisionObjects[j], m2);
                    intersectionSize += Capsule.Intersect(capsule1, capsule2);
                }
            }
            return intersectionSize;
        }
        #endregion
        #endregion
    }
}
