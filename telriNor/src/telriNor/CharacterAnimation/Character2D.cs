namespace telriNor.CharacterAnimation
{
    /// <summary>
    /// A 2D character: its head box, the shoulder anchors and the reference 2D pose that
    /// Character3D.LiftTo3D measures a 2D pose against.
    /// </summary>
    public sealed class Character2D
    {
        public sealed class PartBox
        {
            public float Width;
            public float Height;
            public int PartIndex;
        }

        public PartBox HeadBoundingBox = new PartBox();
        public float DistanceToFoot;
        public float LiftingHeight;
        public LayoutPair LShoulderIKAnchor = new LayoutPair();
        public LayoutPair RShoulderIKAnchor = new LayoutPair();
        public CloneableProfile ReferencePose = new CloneableProfile();
    }
}
