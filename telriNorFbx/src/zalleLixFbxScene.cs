namespace telriNor.Fbx
{
    using fbxsdk;
    using SharpDX;
    using System;
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Scene class of zalleLix library
    /// </summary>
    public partial class zalleLixFbxScene : IDisposable
    {
        /// <summary>Root node</summary>
        public Node RootNode;
        /// <summary>Node array. Index zero is RootNode, the others are occuring in order of Node tree traversal</summary>
        public Node[] NodeArray;
        /// <summary>Key-Value dictionary of Bind poses. Key is Node, value is TRS matrix in local space</summary>
        public Dictionary<Node, Matrix> BindPose;
        /// <summary>Default pose of animation</summary>
        public Animation DefaultPose;
        /// <summary>All Animations from Fbx file</summary>
        public List<Animation> Animations;


        // StringMarshaler for performance reson, -> reuse marshaling context
        private StringMarshaler marshaler;

        // SDK handles
        private IReadOnlyCollection<FormatVersion> availableExportVersions;
        private unsafe sbyte* defaultExportVersion;
        private bool defaultIsBinary;
        private string importFileName;
        private unsafe sbyte* importFileNamePointer;
        private unsafe FbxManager* fbxSdkManager;
        private unsafe FbxIOSettings* fbxIOSettings;
        private unsafe FbxScene* fbxScene;

        // for counting frames in each animation
        private TimeSpan timePerFrame;

        // for keyframe generation
        private Dictionary<System.IntPtr, Node> fbxNodeToNodeMap;
        private List<Node> nodeList;
        private List<System.IntPtr> fbxNodeList;
        private unsafe FbxGeometryConverter* fbxGeometryConverter;

        /// <summary>
        /// Default constructor
        /// </summary>
        public zalleLixFbxScene()
        {
            this.Init();
        }

        private void ReleaseManaged()
        {
            this.ReleaseUnmanaged();
            if (marshaler != null)
            {
                marshaler.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseManaged();
            }
            else
            {
                this.ReleaseUnmanaged();
            }
        }

        /// <summary>
        /// The Time per frame at which you want the animation to run.
        /// Set this time before starting to capture animation.
        /// </summary>
        public TimeSpan TimePerFrame
        {
            get { return timePerFrame; }
            set
            {
                // Zero or negative spans are rejected because the frame rate is 1 / TotalSeconds,
                // and a zero span would give an infinite rate.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException("value");

                timePerFrame = value;
                unsafe
                {
                    // Example: 1/30 s is 333,333 ticks, about 30.00003 fps, which is within the
                    // 0.01 tolerance of 30 fps, so a predefined mode is chosen.
                    double frameRate = 1.0 / value.TotalSeconds;
                    FbxTime.EMode timeMode = FbxTime.ConvertFrameRateToTimeMode(frameRate, 0.01);
                    FbxGlobalSettings* timeSetting = fbxScene->GetGlobalSettings();
                    // no predefined mode matches, so store the frame rate as a custom one
                    if (timeMode == FbxTime.EMode.eDefaultMode)
                    {
                        timeSetting->SetTimeMode(FbxTime.EMode.eCustom);

                        timeSetting->SetCustomFrameRate(frameRate);
                    }
                    else
                    {
                        timeSetting->SetTimeMode(timeMode);
                    }
                }
            }
        }


        /// <summary>
        /// Add virtual character to scene
        /// </summary>
        /// <param name="characterName">Character name</param>
        /// <param name="rootNode">Character root node, which is an only child of virtual "CharacterNode" FbxNode.</param>
        public unsafe void AddCharacter(string characterName, Node rootNode)
        {
            // A new "FbxRoot" wrapper replaces RootNode, and the given node becomes its only
            // child. The wrapper is paired with the SDK scene root rather than getting a new
            // FbxNode.
            Node characterRootNode = new Node();
            this.RootNode = characterRootNode;
            characterRootNode.Name = "FbxRoot";
            RootNode.Scale = Vector3.One;
            RootNode.Rotation = Quaternion.Identity;
            RootNode.Children = new telriNor.Fbx.Node[1];
            RootNode.Children[0] = rootNode;
            FbxNode* fbxNode = fbxScene->GetRootNode();
            System.IntPtr fbxNodePtr = new System.IntPtr(fbxNode);
            // fbxNodeList and nodeList are filled in parallel, so the same index refers to the
            // same node. The root goes in first so that it takes index zero.
            this.fbxNodeList.Add(fbxNodePtr);
            this.nodeList.Add(RootNode);
            this.AddNode(rootNode, fbxNode);
            rootNode.Parent = RootNode;
            // NodeArray is a snapshot of nodeList taken at this point.
            this.NodeArray = this.nodeList.ToArray();
        }

        /// <summary>
        /// Default Camera name to render the scene.
        /// </summary>
        public unsafe string DefaultCameraName
        {
            set
            {
                // If the SDK rejects the camera name, an exception is thrown.
                if (!fbxScene->GetGlobalSettings()->SetDefaultCamera(marshaler.ToUtf8String(value)))
                {
                    throw new ArgumentOutOfRangeException("value");
                }
            }
        }

        /// <summary>
        /// Available versions in IoPlugin
        /// </summary>
        public IReadOnlyCollection<FormatVersion> AvailableExportVersions
        {
            get { return this.availableExportVersions; }
        }

        /// <summary>
        /// DefaultExportVersion version in IoPlugin
        /// </summary>
        public unsafe string DefaultExportVersion
        {
            get { return this.marshaler.FromUtf8String(this.defaultExportVersion); }
        }

        /// <summary>
        /// Whether the default exporter writes binary files.
        /// </summary>
        public bool DefaultExportBinary
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.defaultIsBinary; }
        }

        /// <summary>
        /// Export Fbx to the given path.
        /// </summary>
        /// <param name="path">Path of the new Fbx.</param>
        public unsafe void Export(string path)
        {
            this.Export(path, this.marshaler.FromUtf8String(this.defaultExportVersion), false);
        }

        /// <summary>
        /// Get time per frame (timeDelta between frames in seconds) at which FBX file was exported
        /// </summary>
        private unsafe void GetTimePerFrameFromScene()
        {
            FbxGlobalSettings* timeSetting = fbxScene->GetGlobalSettings();
            FbxTime.EMode timeMode = timeSetting->GetTimeMode();
            double realFrameRate;
            // Custom mode has no fixed rate of its own, so the stored custom rate is read instead.
            if (timeMode == FbxTime.EMode.eCustom) // get actual value if it's TimeMode.eCustom
            {
                realFrameRate = timeSetting->GetCustomFrameRate();
            }
            else
            {
                realFrameRate = FbxTime.GetFrameRate(timeMode);
            }
            // Example: 30 fps gives 10,000,000 / 30 = 333,333.3, which rounds to 333,333 ticks.
            // After rounding, a value read back can differ slightly from the one that was set.
            this.timePerFrame = new TimeSpan((int)Math.Round(TimeSpan.TicksPerSecond / realFrameRate));
        }

        /// <summary>
        /// Import mesh skin data (weight value, influences array and bindpose)
        /// </summary>
        private unsafe void ImportWeights(FbxNode* fbxNode)
        {
            int index;
            Node zallelixMeshNode;
            System.IntPtr fbxNodePtr = new System.IntPtr(fbxNode);
            // Every FbxNode in the traversed subtree must already be in fbxNodeToNodeMap, or the
            // indexer throws KeyNotFoundException.
            zallelixMeshNode = fbxNodeToNodeMap[fbxNodePtr];

            if (zallelixMeshNode.Mesh!= null)
            { // is a Mesh
                // Whenever the mapped Node has a Mesh, the node attribute is treated as an
                // FbxMesh.
                ImportWeights(zallelixMeshNode, (FbxMesh*)fbxNode->GetNodeAttribute());
            }

            // Recursion depth equals the depth of the node tree.
            for (index = 0; index < fbxNode->GetChildCount(false); index++)
            {
                ImportWeights(fbxNode->GetChild(index));
            }
        }

        /// <summary>
        /// Check the matrix reference is pointing local matrix or not
        /// </summary>
        /// <returns>true if the node and all its descendants are stored as local matrices in the pose</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private static unsafe bool IsLocalMatrix(FbxNode* fbxNode, FbxPose* fbxPose)
        {
            // If there is no pose, or the node is not in the pose, the result is false.
            if (fbxPose != null)
            {
                int index = fbxPose->Find(fbxNode);
                if (index > -1)
                {
                    if (fbxPose->IsLocalMatrix(index))
                    {
                        // checks all children to see any of them is in global space
                        for (int i = 0; i < fbxNode->GetChildCount(false); i++)
                        {
                            // Any descendant that is global or missing from the pose makes the
                            // whole subtree count as not local, and the loop stops at the first
                            // one.
                            if (!IsLocalMatrix(fbxNode->GetChild(i), fbxPose))
                                return false;
                        }

                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// SharpDX's Matrix is row-vector based, Left-Handed coordinate system. e.g. v * T * R * S
        /// </summary>
        private static Matrix Compose(Vector3 t, Quaternion r, Vector3 s)
        {
            Matrix rotationS = Matrix.RotationQuaternion(r);
            Matrix translationS = Matrix.Translation(t);
            // With row vectors, a point is scaled first, then rotated, then translated. Example: s
            // = (2,2,2), r = identity, t = (1,0,0) maps (1,0,0) to (2,0,0) and then to (3,0,0).
            return Matrix.Scaling(s) * rotationS * translationS;
        }
    }
}
