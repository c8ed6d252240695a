using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;

/// <summary>
/// Turns mouse drags into rotations of one bone about one axis: BeginDrag, then ComputeRotation per
/// mouse move, then EndDrag.
/// </summary>
internal sealed class BoneRotationDragger : ColoredModel
{
    private ColoredModel _rotationGizmo;
    private CharacterModel _character;

    private Bone3D _bone;
    private Vector3 _axis;
    private Vector2 _startMousePos;
    private Vector2 _previousMousePos;
    private Quaternion _originalRotation = Quaternion.Identity;
    private Quaternion _previousRotation = Quaternion.Identity;

    public Vector3 pivotOffset = Vector3.Zero;

    public BoneRotationDragger(CharacterModel character)
        : base(character.Content.Load<Model>(StringLookup.LoadString(-1634223162)))
    {
        _character = character;
    }

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);

        _rotationGizmo = new ColoredModel(scene.Content.Load<Model>(StringLookup.LoadString(-1634223137)));
    }

    public override void Update(Scene scene)
    {
        _rotationGizmo.SetTransform(GetTransform());
        _rotationGizmo.UpdateTarget(scene, scene.RegisterForHitTest(this));
    }

    public void BeginDrag(Bone3D bone, Vector3 axis, Vector2 originalMousePos)
    {
        // Later angle and plane math assume a unit axis; a zero axis yields NaN components.
        axis.Normalize();

        _bone = bone;
        _axis = axis;
        // The bone's character must have a current pose with a rotation at bone.Index.
        _originalRotation = bone.Character.CurrentPose.Rotations[bone.Index];
        _previousRotation = _originalRotation;
        _startMousePos = originalMousePos;
        _previousMousePos = originalMousePos;
    }

    public Microsoft.Xna.Framework.Quaternion ComputeRotation(Vector2 mousePos)
    {
        // The angle is measured from the last accepted mouse position, not from the drag start.
        var angle = AngleBetweenMousePositions(_previousMousePos, mousePos);

        var xFormVector = Vector3.Transform(_axis, _originalRotation);
        xFormVector.Normalize();

        var deltaAngle = MathHelper.ToRadians(5);

        var localRotation = Quaternion.CreateFromAxisAngle(xFormVector, angle);
        localRotation.Normalize();

        // The result is relative to the rotation at BeginDrag: finalRotation * original gives
        // editRotation.
        var editRotation = localRotation * _previousRotation;

        var finalRotation = editRotation * Quaternion.Inverse(_originalRotation);
        finalRotation.Normalize();

        // Steps of 5 degrees (about 0.087 rad) or less are not accumulated, so small moves keep
        // being measured from the same base until they add up past the threshold.
        if (Math.Abs(angle) > deltaAngle)
        {
            _previousRotation = editRotation;
            _previousMousePos = mousePos;
        }

        return finalRotation;
    }

    public void EndDrag()
    {
        _bone = null;
        _axis = Vector3.Zero;
        _originalRotation = Quaternion.Identity;
        _previousRotation = Quaternion.Identity;
        _startMousePos = Vector2.Zero;
        _previousMousePos = Vector2.Zero;
    }

    private Ray MouseVector(Vector2 mousePos)
    {
        var mousePos1 = new Vector3(mousePos, 0);
        var mousePos2 = new Vector3(mousePos, 1);

        mousePos1 = _character.Unproject(mousePos1);
        mousePos2 = _character.Unproject(mousePos2);

        return new Ray(mousePos1, Vector3.Normalize(mousePos2 - mousePos1));
    }

    private float AngleBetweenMousePositions(Vector2 mousePos1, Vector2 mousePos2)
    {
        // Positions closer than VectorMath.Epsilon give zero, which also avoids normalizing a
        // zero-length difference.
        if ((mousePos1 - mousePos2).Length() < VectorMath.Epsilon)
            return 0;

        var plane = new Plane();
        plane.Normal = _axis;

        var translation = _bone.GetAbsoluteTransform().Translation + pivotOffset;

        var parentRotation = Quaternion.Identity;
        if (_bone.Parent != null)
            parentRotation = _bone.Parent.GetAbsoluteRotation();

        var finalRotation = parentRotation * _originalRotation;

        var xFormVector = Vector3.Transform(_axis, finalRotation);

        // compute the gimbal lock axis and world direction
        var screenPos = _character.Project(translation);
        var newNear = _character.Unproject(new Vector3(screenPos.X, screenPos.Y, 0f));
        var newFar = _character.Unproject(new Vector3(screenPos.X, screenPos.Y, 1f));

        var newGimbalRotationVector = newFar - newNear;
        newGimbalRotationVector.Normalize();

        var newAngle = VectorMath.AngleBetweenDegrees3D(newGimbalRotationVector, xFormVector);

        // When the posed axis is within 10 degrees of perpendicular to the view ray through the
        // pivot, the rotation plane is seen nearly edge-on, so mouse travel along the screen is
        // used instead of plane intersection.
        bool isEdgeOn = Math.Abs(newAngle - 90) < 10;

        if (isEdgeOn)
        {
            xFormVector.Normalize();
            var cross = Vector3.Cross(newGimbalRotationVector, xFormVector);
            cross.Normalize();

            var mouseNear = _character.Unproject(new Vector3(mousePos1, 0));
            // Both points are unprojected at depth 0, so projVector is the mouse movement on the
            // near plane.
            var mouseFar = _character.Unproject(new Vector3(mousePos2, 0));
            var projVector = mouseFar - mouseNear;

            var dotResult = Vector3.Dot(cross, projVector);
            // 62.831856 is 20π; movement along the cross direction is scaled by the model's
            // bounding radius.
            return 62.831856f * dotResult / GetBounds().Radius;
        }

        // The plane passes through the pivot, perpendicular to the axis in its posed orientation.
        plane = Plane.Transform(plane, finalRotation);
        plane = Plane.Transform(plane, Matrix.CreateTranslation(translation));

        var mouseOneRay = MouseVector(mousePos1);
        var mouseTwoRay = MouseVector(mousePos2);

        var distOne = mouseOneRay.Intersects(plane);
        var distTwo = mouseTwoRay.Intersects(plane);

        // If either ray misses the plane, this step gives no rotation.
        if (!distOne.HasValue || !distTwo.HasValue)
            return 0;

        var intersectionPoint = mouseOneRay.Position +
                                    (mouseOneRay.Direction *
                                    distOne.Value);

        var intersectionPoint2 = mouseTwoRay.Position +
                                    (mouseTwoRay.Direction *
                                    distTwo.Value);

        var one = Vector3.Normalize(intersectionPoint - translation);
        var two = Vector3.Normalize(intersectionPoint2 - translation);

        // The sign of the angle around the posed axis gives the direction of rotation.
        return VectorMath.SignedAngleAroundAxis(one, two, xFormVector);
    }
}
