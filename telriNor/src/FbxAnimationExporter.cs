/*
 * Writes a skeletal animation to an FBX file through the telriNor.Fbx scene types. Export reuses
 * the scene kept on the skeleton by the importer, or else builds a new skeleton node tree with
 * createNode. It then collects the scene's skeleton nodes depth-first into the nodes list, so they
 * can be looked up by bone index. For each bone it fills per-frame rotations, plus scale and
 * translation tracks only when needed, drops rotation tracks that barely move, and converts the
 * values into the node's pivot and offset frame. Euler angles in each node's rotation order are
 * derived last; the scene's old animation is then replaced and the file is written.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using telriNor.Fbx;
using Microsoft.Xna.Framework;
using EulerAngles = telriNor.EulerAngles;

internal sealed class FbxAnimationExporter : AnimationExporterBase
{
    /// <summary>
    /// Skeleton nodes of the scene in depth-first preorder, refilled by crawlNodes on each Export.
    /// Export indexes this list by bone index, so it relies on that order lining up with
    /// skeleton.Bones.
    /// </summary>
    private List<Node> nodes = new List<Node>();

    public FbxAnimationExporter()
    {
    }

    public override void Export(string filePath, Character3D skeleton, Pose3D[] poses, TimeSpan timePerFrame)
    {
        // This must run before createNode, which scales bone offsets by positionScale. The
        // field is restored once the node animations are built.
        var basePositionScale = positionScale;
        // Position data is thereby converted back out of the importer's scale. Node offsets made
        // by createNode and the root translations below are both multiplied by this adjusted
        // value.
        positionScale /= BvhCharacterLoader.importScale;

        zalleLixFbxScene scene;
        // A scene stored by the importer keeps its own nodes, names and pivots. Any other importer
        // data, or none, leads to a new tree rooted at the skeleton's root bone.
        if (skeleton.OpaqueImporterData == null || !(skeleton.OpaqueImporterData is zalleLixFbxScene))
        {
            Node root = createNode(null, skeleton.Root);
            scene = new zalleLixFbxScene();
            scene.AddCharacter(StringLookup.LoadString(-1634210081), root);
        }
        else
        {
            scene = skeleton.OpaqueImporterData as zalleLixFbxScene;
        }
        // Clearing first stops nodes left from a previous Export from shifting the bone indices.
        nodes.Clear();
        crawlNodes(scene.RootNode);

        List<NodeAnimation> nodeAnimations = new List<NodeAnimation>();
        Matrix rootParentInitializationMatrix = Matrix.Identity;
        Matrix inverseRootParentInitializationMatrix = Matrix.Identity;
        // Root translations are built in world space, but a node's transform is relative to its
        // parent. So when the root bone's node has a parent, the parent's world rest matrix is
        // inverted once here and applied to every root frame below.
        if (nodes[skeleton.Root.Index].Parent != null)
        {
            rootParentInitializationMatrix = getInitializationMatrix(nodes[skeleton.Root.Index].Parent);
            inverseRootParentInitializationMatrix = Matrix.Invert(rootParentInitializationMatrix);
        }

        // The value is in radians: 0.01 degrees is about 0.000175 rad.
        float minimalRotationToIncludeInRadians = MathHelper.ToRadians(0.01f);
        // The loop stops at the smaller count, so bones without a node and nodes without a bone
        // are both skipped.
        for (int boneIndex = 0; boneIndex < skeleton.Bones.Count && boneIndex < nodes.Count; boneIndex++)
        {
            NodeAnimation nodeAnimation = new NodeAnimation();
            nodeAnimation.Node = nodes[boneIndex];

            // Scaling
            float scalingBoneSize = (nodeAnimation.Node.Scale - nodeAnimation.Node.InitialScale).Length();
            // A scale track is written only when the node's scale differs from its rest scale. For
            // example, Scale (1,1,1) against InitialScale (1,1,1) gives length 0 and no track.
            if (scalingBoneSize > 0.0001f)
            {
                nodeAnimation.Scales = new Vector3[poses.Length];
            }

            // Rotation
            nodeAnimation.Rotations = new Quaternion[poses.Length];

            // Translation
            float translationBoneSize = (nodeAnimation.Node.Translation - nodeAnimation.Node.InitialTranslation).Length();
            float boneLength = nodeAnimation.Node.InitialTranslation.Length();
            // The change is measured against the rest offset length: with a rest offset of length
            // 10, a change of length 0.0005 gives 0.00005 and no track. A bone with a zero rest
            // offset gets a track for any nonzero change.
            bool hasTranslation = (boneLength > 0.0f) ? (translationBoneSize / boneLength > 0.0001f) : (translationBoneSize > 0.0f);
            // The root always gets a translation track, because its per-frame translation is
            // filled in below.
            if (skeleton.Bones[boneIndex] == skeleton.Root || hasTranslation)
            {
                nodeAnimation.Translations = new Vector3[poses.Length];
            }

            // Rotations come straight from each pose and are normalized. Scale and translation
            // tracks hold the node's single current value in every frame, not per-pose data.
            for (int poseIndex = 0; poseIndex < poses.Length; poseIndex++)
            {
                nodeAnimation.Rotations[poseIndex] = poses[poseIndex].Rotations[boneIndex];
                nodeAnimation.Rotations[poseIndex].Normalize();

                if (nodeAnimation.Scales != null)
                {
                    nodeAnimation.Scales[poseIndex] = nodeAnimation.Node.Scale;
                }
                if (nodeAnimation.Translations != null)
                {
                    nodeAnimation.Translations[poseIndex] = nodeAnimation.Node.Translation;
                }
            }

            bool isRoot = skeleton.Bones[boneIndex] == skeleton.Root;
            if (isRoot)
            {
                // For the root, the local rotation and scaled pose translation are rebuilt as one
                // matrix and moved into the parent's rest space when there is a parent. The matrix
                // is then split back apart, replacing the rotation copied above.
                for (int poseIndex = 0; poseIndex < poses.Length; poseIndex++)
                {
                    Matrix poseMatrix = Matrix.CreateFromQuaternion(poses[poseIndex].Rotations[boneIndex]);
                    poseMatrix.Translation = positionScale*poses[poseIndex].Translation;

                    if (nodeAnimation.Node.Parent != null)
                    {
                        // XNA uses row vectors, so multiplying on the right by the inverse parent
                        // matrix takes the world transform into the parent's frame.
                        poseMatrix = poseMatrix*inverseRootParentInitializationMatrix;
                    }
                    Vector3 scale;
                    Quaternion rotation;
                    Vector3 translation;
                    poseMatrix.Decompose(out scale, out rotation, out translation);
                    rotation.Normalize();

                    nodeAnimation.Rotations[poseIndex] = rotation;
                    // Vector division is per component, so a node scale of (2,2,2) halves each
                    // translation component.
                    nodeAnimation.Translations[poseIndex] = translation/nodeAnimation.Node.Scale;
                }
            }

            // The track is dropped when no frame turns further than the threshold from the node's
            // rest rotation. Null Rotations are then skipped by the offset step and by the Euler
            // conversion.
            float maxRotationDifference = 0;
            for (int poseIndex = 0; poseIndex < poses.Length; poseIndex++)
            {
                float rotationDifference = SplineSmoother.GetShortestAngleBetween(
                    nodeAnimation.Node.InitialRotation, nodeAnimation.Rotations[poseIndex]);
                maxRotationDifference = Math.Max(rotationDifference, maxRotationDifference);
            }
            if (maxRotationDifference < minimalRotationToIncludeInRadians)
            {
                nodeAnimation.Rotations = null;
            }

            // This runs after the threshold test, so the comparison above uses rotations before
            // the pivot and offset correction.
            updateNodeAnimationWithRespectToMaxaonOffsets(nodeAnimation);

            nodeAnimations.Add(nodeAnimation);
        }

        // Restored only after all root translations have used the adjusted scale.
        positionScale = basePositionScale;

        createAnglesForAnimationNodes(nodeAnimations);

        // Replacing rather than adding leaves a reused imported scene with just this one
        // animation: poses.Length frames at timePerFrame each.
        scene.RemoveAnimation();
        scene.TimePerFrame = timePerFrame;
        Animation animation = new Animation(poses.Length);
        animation.Name = StringLookup.LoadString(-1634211547);
        animation.NodeAnimations = nodeAnimations.ToArray();
        scene.AddAnimation(animation);
        scene.Export(filePath);
    }

    /// <summary>
    /// Fills RotationsAsAnglesForExport in step with Rotations, one Euler triple in degrees per
    /// frame, using each node's own rotation order. Nodes whose rotation track was dropped get no
    /// angles.
    /// </summary>
    private static void createAnglesForAnimationNodes(IList<NodeAnimation> nodeAnimations)
    {
        foreach (NodeAnimation nodeAnimation in nodeAnimations)
        {
            if (nodeAnimation.Rotations == null)
            {
                continue;
            }

            RotationOrderEnum rotationOrder = nodeAnimation.Node.RotationOrder;

            EulerConversion eulerAnglesFunc = GetEulerAnglesFunc(rotationOrder);

            int rotationCount = nodeAnimation.Rotations.Length;
            nodeAnimation.RotationsAsAnglesForExport = new Vector3[rotationCount];
            for (int rotationIndex = 0; rotationIndex < rotationCount; ++rotationIndex)
            {
                eulerAnglesFunc(ref nodeAnimation.Rotations[rotationIndex],
                               out nodeAnimation.RotationsAsAnglesForExport[rotationIndex]);
            }
        }
    }

    /// <summary>
    /// Converts each sampled rotation and scale into the value the node's own channels must hold,
    /// given its offset, pivot, pre-rotation and post-rotation. Each result then goes through the
    /// importer's sanitizers. A rotation q becomes
    /// inverse(RotationOffset*RotationPivot*PreRotation)*q*RotationPivot*PostRotation and is
    /// normalized before sanitizing.
    /// </summary>
    private void updateNodeAnimationWithRespectToMaxaonOffsets(NodeAnimation nodeAnimation)
    {
        Node node = nodeAnimation.Node;

        if (nodeAnimation.Rotations != null)
        {
            for (int rotationIndex = 0; rotationIndex < nodeAnimation.Rotations.Length; rotationIndex++)
            {
                Quaternion annotatedRotationInverted = nodeAnimation.Rotations[rotationIndex];
                Quaternion fromAxisTransformInverse = Quaternion.Inverse
                        (node.RotationOffset*node.RotationPivot*node.PreRotation);
                Quaternion toAxisTransform = node.RotationPivot*node.PostRotation;
                Quaternion transformed = fromAxisTransformInverse*
                                         annotatedRotationInverted*
                                         toAxisTransform;

                transformed.Normalize();

                nodeAnimation.Rotations[rotationIndex] = FbxCharacterImporter.SanitizeRotation(transformed);
            }
        }

        if (nodeAnimation.Scales != null)
        {
            for (int scalingIndex = 0; scalingIndex < nodeAnimation.Scales.Length; scalingIndex++)
            {
                Matrix annotatedScalingMatrix = Matrix.CreateScale(nodeAnimation.Scales[scalingIndex]);
				Matrix scalingOffsetMatrix = Matrix.CreateScale(node.ScalingOffset);
                Matrix scalingOffsetMatrixInverted = Matrix.Invert(scalingOffsetMatrix);
				Matrix scalingPivotMatrix = Matrix.CreateScale(node.ScalingPivot);
                Matrix scalingPivotMatrixInverted = Matrix.Invert(scalingPivotMatrix);
                // All four factors are scale matrices, which are diagonal and commute, so the
                // pivot and its inverse cancel. The result is the sample divided per component by
                // ScalingOffset: a sample of (2,2,2) with an offset of (2,1,1) gives (1,2,2).
                Matrix transformed = scalingPivotMatrix*
                                     annotatedScalingMatrix*
                                     scalingOffsetMatrixInverted*
                                     scalingPivotMatrixInverted;
                Vector3 scale;
                Quaternion rotation;
                Vector3 translation;
                transformed.Decompose(out scale, out rotation, out translation);

                nodeAnimation.Scales[scalingIndex] = FbxCharacterImporter.SanitizeScale(scale);
            }
        }
    }

    /// <summary>
    /// Builds the node tree recursively, one node per bone, with unit scale, identity rotation, XYZ
    /// order and the bone offset scaled by the current positionScale. Index is the bone index plus
    /// one, and each name is a fixed prefix followed by the bone name.
    /// </summary>
    private Node createNode(Node parent, Bone3D bone)
    {
        Node node = new Node();
        node.Parent = parent;
        node.IsSkeleton = true;
        node.Name = StringLookup.LoadString(-1634211524) + bone.Name;
        node.Index = bone.Index + 1;

		node.Scale = Vector3.One;
		node.Rotation = Quaternion.Identity;
        node.Translation = positionScale*bone.Offset;

        node.Children = new Node[bone.Children.Count];
        node.RotationOrder = RotationOrderEnum.XYZ;

        for (int childIndex = 0; childIndex < bone.Children.Count; childIndex++)
        {
            node.Children[childIndex] = createNode(node, bone.Children[childIndex]);
        }

        return node;
    }

    /// <summary>
    /// Preorder walk: a node is added before its children. Non-skeleton nodes are passed over, but
    /// their children are still visited.
    /// </summary>
    private void crawlNodes(Node node)
    {
        if (node.IsSkeleton)
        {
            nodes.Add(node);
        }

        foreach (Node child in node.Children)
        {
            crawlNodes(child);
        }
    }

    /// <summary>
    /// Returns the node's rest transform in world space by multiplying its local rest matrix by
    /// each ancestor's in turn, child first, as XNA's row-vector order needs.
    /// </summary>
    private Matrix getInitializationMatrix(Node node)
    {
        Matrix result = getNodeInitializationMatrix(node);
        if (node.Parent != null)
        {
            result *= getInitializationMatrix(node.Parent);
        }

        return result;
    }

    /// <summary>
    /// Scale, then rotation, then translation: the usual order for a local rest matrix under row
    /// vectors.
    /// </summary>
    private Matrix getNodeInitializationMatrix(Node node)
    {
        Matrix result = Matrix.CreateScale(node.InitialScale)*
                        Matrix.CreateFromQuaternion(node.InitialRotation)*
                        Matrix.CreateTranslation(node.InitialTranslation);

        return result;
    }

    #region Euler computations

    private delegate void EulerConversion(ref Quaternion q, out Vector3 eulerAngles);

    /// <summary>
    /// Picks the converter whose EulerAngles type matches the order, reading the digits 1, 2, 3 as
    /// X, Y, Z, so XZY maps to 132. Any other enum value throws NotSupportedException with a
    /// message that includes the order.
    /// </summary>
    private static EulerConversion GetEulerAnglesFunc(RotationOrderEnum rotationOrder)
    {
        switch (rotationOrder)
        {
            case RotationOrderEnum.XYZ:
                return getEulerAnglesXYZ;
            case RotationOrderEnum.XZY:
                return getEulerAnglesXZY;
            case RotationOrderEnum.YZX:
                return getEulerAnglesYZX;
            case RotationOrderEnum.YXZ:
                return getEulerAnglesYXZ;
            case RotationOrderEnum.ZXY:
                return getEulerAnglesZXY;
            case RotationOrderEnum.ZYX:
                return getEulerAnglesZYX;
        }
        throw new NotSupportedException(StringLookup.LoadString(-1634211581) +
                                        rotationOrder + StringLookup.LoadString(-1634211459));
    }

    private static void getEulerAnglesXYZ(ref Quaternion q, out Vector3 angles3)
    {
        EulerAngles.EulerAngles123 angles1 = default(EulerAngles.EulerAngles123);
        EulerAngles.EulerAngles123.CreateFrom(ref q, out angles1);
        returnAngles(ref angles1.Angles, out angles3);
    }

    private static void getEulerAnglesXZY(ref Quaternion q, out Vector3 angles)
    {
        EulerAngles.EulerAngles132 angles2 = default(EulerAngles.EulerAngles132);
        EulerAngles.EulerAngles132.CreateFrom(ref q, out angles2);
        returnAngles(ref angles2.Angles, out angles);
    }

    private static void getEulerAnglesYZX(ref Quaternion q, out Vector3 angles)
    {
        EulerAngles.EulerAngles231 angles3 = default(EulerAngles.EulerAngles231);
        EulerAngles.EulerAngles231.CreateFrom(ref q, out angles3);
        returnAngles(ref angles3.Angles, out angles);
    }

    private static void getEulerAnglesYXZ(ref Quaternion q, out Vector3 angles)
    {
        EulerAngles.EulerAngles213 angles4 = default(EulerAngles.EulerAngles213);
        EulerAngles.EulerAngles213.CreateFrom(ref q, out angles4);
        returnAngles(ref angles4.Angles, out angles);
    }

    private static void getEulerAnglesZXY(ref Quaternion q, out Vector3 angles)
    {
        EulerAngles.EulerAngles312 angles5 = default(EulerAngles.EulerAngles312);
        EulerAngles.EulerAngles312.CreateFrom(ref q, out angles5);
        returnAngles(ref angles5.Angles, out angles);
    }

    private static void getEulerAnglesZYX(ref Quaternion q, out Vector3 angles)
    {
        EulerAngles.EulerAngles321 angles6 = default(EulerAngles.EulerAngles321);
        EulerAngles.EulerAngles321.CreateFrom(ref q, out angles6);
        returnAngles(ref angles6.Angles, out angles);
    }

    /// <summary>
    /// Always returns the X, Y, Z angles in degrees in that slot order, whatever order they were
    /// computed in.
    /// </summary>
    private static void returnAngles(ref EulerAngles.Angles anglesBase, out Vector3 angles)
    {
        angles = new Vector3(anglesBase.RXDegrees, anglesBase.RYDegrees, anglesBase.RZDegrees);
    }

    #endregion
}
