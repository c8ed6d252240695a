/*
 * Holds one motion-capture project in memory and moves it to and from project files and
 * camera/light files. Nearly all saved state lives in a ProjectHeader, and most properties read
 * and write straight through to it. The camera list is kept outside the header: it is copied into
 * the header's device entries before saving and rebuilt from them after reading. Save and
 * ReadProject wrap the file in a buffered progress-reporting stream and hand it to
 * ProjectSerializer, with the trial-format reversal calls placed around the write and after the
 * read. Load completes a read by resolving the video path, refreshing camera data and rehooking
 * the timeline clips, whose callbacks this class forwards to its public callback fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Windows.Ink;
using telriNor.Optics;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture.Persistence;
using telriNor.MotionCapture.ProjectDescriptors;

namespace telriNor.MotionCapture
{
    public class Project
    {
        /// <summary>
        /// File extensions that tell the two project kinds apart. ReadProject requires the
        /// extension to match the kind stored in the file, and IsTrialFormat picks which one new
        /// names get.
        /// </summary>
        public const string PROJECT_FILE_EXT_FOR_FULL_VERSION = ".zalleLixMocap";
        public const string PROJECT_FILE_EXT_FOR_TRIAL_VERSION = ".zalleLixMocapTrial";

        /// <summary>
        /// Backing store for nearly every saved value; the public properties below read and write
        /// through it, so replacing it replaces the whole project state.
        /// </summary>
        ProjectHeader projectHeader;

        /// <summary>
        /// Cached descriptor. It starts as Dummy and is rebuilt only when the layout or sub-kind
        /// differs from the two values recorded below.
        /// </summary>
        ProjectDescriptor projectDescriptor = ProjectDescriptor.Dummy;
        Video.VideoLayout videoLayoutForWichProjectDescriptorIsCalculated;
        ProjectSubKind subKindForWichProjectDescriptorIsCalculated;

        /// <summary>
        /// Pose store that is linked back to this project; Load replaces it with a fresh one for
        /// the loaded object.
        /// </summary>
        ProjectPoseStore poses3D = new ProjectPoseStore();

        /// <summary>
        /// Expected byte length that the save progress stream measures against. It is refreshed
        /// from the serializer after every save and load, so the next save reports against the last
        /// real size.
        /// </summary>
        long estimatedSizeInBytes = 1;

        /// <summary>
        /// Live camera list. It reaches the file only through SaveCamerasToHeader during Save and
        /// is rebuilt by RestoreCamerasFromHeader when a file is read.
        /// </summary>
        public List<Camera> Cameras;

        public int CurrentFrame;
        public int CurrentCameraIndex;
        public bool HasMarkers;

        /// <summary>
        /// Listener that Save attaches to its progress stream; it is read at save time, so it must
        /// be set before Save is called.
        /// </summary>
        public System.ComponentModel.ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Host-supplied handlers. The private On... methods forward timeline-clip events to them
        /// and do nothing when they are null; a null snap handler leaves the time unchanged.
        /// </summary>
        public Action CallbackForEnteringToFixedCurrentFrame;
        public Action CallbackForLeavingFromFixedCurrentFrame;
        public EventHandler CallbackForTimeLineClipLeftMoved;
        public EventHandler CallbackForTimeLineClipRightMoved;
        public Func<TimelineClip, bool, TimeSpan, TimeSpan> CallbackForTimelineSnap;

        /// <summary>
        /// A null header builds a blank project: default frame time, one character with no frames
        /// and a default appearance, and no props. Callers rely on Characters[0] existing.
        /// </summary>
        public Project(ProjectHeader projectHeader)
        {
            if (projectHeader == null)
            {
                this.projectHeader = new ProjectHeader();
                this.TimePerFrame = TimelineClip.DefaultTimePerFrame;
                this.Characters = new CharacterHeader[1] {new CharacterHeader()};
                this.Characters[0].Frames = new AnimationFrame[0];
                this.Characters[0].Appearance = new ActorAppearance();
                this.Props = new PropHeader[0];
            }
            else
            {
                this.projectHeader = projectHeader;
            }
            // Links the pose store back to this project; Load does the same for the fresh store it
            // creates.
            this.poses3D.Project = this;

            // Routes the region-of-interest clip's events through this project so the host
            // callbacks receive them.
            this.RegionOfInterest.CallbackForEnteringToFixedFrame = OnEnteringToFixedCurrectFrame;
            this.RegionOfInterest.CallbackForLeavingFromFixedFrame = OnLeavingFromFixedCurrectFrame;
            this.RegionOfInterest.CallbackForLeftMoved = OnTimelineClipLeftMoved;
            this.RegionOfInterest.CallbackForRightMoved = OnTimelineClipRightMoved;
            this.RegionOfInterest.CallbackForCurrentFrame = () => this.CurrentFrame;
            this.RegionOfInterest.CallbackForSnap = OnTimelineSnap;
            // Only the snap callback is hooked on an existing takes track here; the TakesTrack
            // setter and Load hook all six.
            if (this.projectHeader.TakesTrack != null)
            {
                this.projectHeader.TakesTrack.CallbackForSnap = OnTimelineSnap;
            }
        }

        internal ProjectHeader ProjectHeader
        {
            get { return this.projectHeader; }
        }

        public Video.VideoLayout VideoLayout
        {
            get { return this.projectHeader.VideoLayout; }
            set { this.projectHeader.VideoLayout = value; }
        }

        public ProjectSubKind SubKind
        {
            get { return this.projectHeader.SubKind; }
            set { this.projectHeader.SubKind = value; }
        }

        public DepthCalibrationArrangement DepthCalibrationArrangement
        {
            get { return this.projectHeader.DepthCalibrationArrangement; }
            set { this.projectHeader.DepthCalibrationArrangement = value; }
        }

        public ProjectDescriptor ProjectDescriptor
        {
            get
            {
                // The layout is compared by reference and the sub-kind by value. With a null
                // layout and a default sub-kind both match the initial cache fields, so Dummy is
                // returned without calling Create.
                if ((object)this.projectHeader.VideoLayout != (object)this.videoLayoutForWichProjectDescriptorIsCalculated ||
                    this.projectHeader.SubKind != this.subKindForWichProjectDescriptorIsCalculated)
                {
                    this.projectDescriptor =
                        ProjectDescriptor.Create(this.projectHeader.VideoLayout, this.projectHeader.SubKind);
                    this.videoLayoutForWichProjectDescriptorIsCalculated = this.projectHeader.VideoLayout;
                    this.subKindForWichProjectDescriptorIsCalculated = this.projectHeader.SubKind;
                }
                return this.projectDescriptor;
            }
        }

        public bool IsTrialFormat
        {
            get { return this.projectHeader.Kind == ProjectKind.V1_0Trial; }
            // Switching kind clears ProjectPath, because the old path carries the other kind's
            // extension. Save then writes nothing until a new path is set. Setting the same kind
            // again changes nothing.
            internal set
            {
                var newKind = value ? ProjectKind.V1_0Trial : ProjectKind.V1_0Full;
                if (newKind != this.projectHeader.Kind)
                {
                    this.ProjectPath = null;
                    this.projectHeader.Kind = newKind;
                }
            }
        }

        public string ProjectPath
        {
            get { return this.projectHeader.ProjectPath; }
            set { this.projectHeader.ProjectPath = value; }
        }

        public string VideoFilePath
        {
            get { return this.projectHeader.VideoFilePath; }
            set { this.projectHeader.VideoFilePath = value; }
        }

        public string ProjectFileName
        {
            get { return Path.GetFileName(this.ProjectPath); }
        }

        public string VideoFileName
        {
            get { return Path.GetFileName(this.VideoFilePath); }
        }

        public Light Light
        {
            get { return this.projectHeader.Light; }
            set { this.projectHeader.Light = value; }
        }

        public ProjectOptions Options
        {
            get { return this.projectHeader.Options; }
            set { this.projectHeader.Options = value; }
        }
        
        public CalibrationHeader CalibrationHeader
        {
            get { return this.projectHeader.CalibrationHeader; }
            set { this.projectHeader.CalibrationHeader = value; }
        }

        public CharacterHeader[] Characters
        {
            get { return this.projectHeader.Characters; }
            set { this.projectHeader.Characters = value; }
        }

        public PropHeader[] Props
        {
            get { return this.projectHeader.Props; }
            set { this.projectHeader.Props = value; }
        }

        public CalibrationFrame[] CalibrationFrames
        {
            get { return this.projectHeader.CalibrationFrames; }
            set { this.projectHeader.CalibrationFrames = value; }
        }

        public TimeSpan TimePerFrame
        {
            get { return this.projectHeader.TimePerFrame; }
            set { this.projectHeader.TimePerFrame = value; }
        }

        /// <summary>
        /// Frames per second, rounded. For example, a frame time of 1/30 s gives 1 / 0.0333… = 30.
        /// </summary>
        public int FrameRate
        {
            get { return (int)Math.Round(1 / this.TimePerFrame.TotalSeconds); }
        }

        public int FramesCount
        {
            get { return this.Frames.Length; }
        }

        /// <summary>
        /// Time of the last frame rather than of the frame count. With 100 frames at 1/30 s it is
        /// 99 frame times, about 3.3 s. With no frames or one frame it is zero.
        /// </summary>
        public TimeSpan Duration
        {
            get { return TimeSpan.FromTicks(this.TimePerFrame.Ticks * this.MaxFrameIndex); }
        }

        public int MaxFrameIndex
        {
            get
            {
                // Clamps to zero, so an empty project reports index 0 instead of -1; for 100
                // frames it is 99.
                int first = 0;
                // Note that FramesCount is reduced by one.
                int last = Math.Max(first, this.FramesCount - 1);
                return last;
            }
        }

        public bool HasVideo
        {
            // Only checks that a path is set; the file itself is not checked.
            get { return this.VideoFilePath != null; }
        }

        public TimelineClip RegionOfInterest
        {
            get { return this.projectHeader.RegionOfInterest; }
        }

        public TimelineTrack TakesTrack
        {
            get { return this.projectHeader.TakesTrack; }

            // Clips are compared by reference, so assigning the current track again is a no-op.
            // The old track is unhooked first so it stops calling into this project, then the new
            // one is hooked and stored.
            set
            {
                if ((object)value != (object)this.projectHeader.TakesTrack)
                {
                    if (this.projectHeader.TakesTrack != null)
                    {
                        this.projectHeader.TakesTrack.CallbackForEnteringToFixedFrame = null;
                        this.projectHeader.TakesTrack.CallbackForLeavingFromFixedFrame = null;
                        this.projectHeader.TakesTrack.CallbackForLeftMoved = null;
                        this.projectHeader.TakesTrack.CallbackForRightMoved = null;
                        this.projectHeader.TakesTrack.CallbackForCurrentFrame = null;
                        this.projectHeader.TakesTrack.CallbackForSnap = null;
                    }
                    if (value != null)
                    {
                        value.CallbackForEnteringToFixedFrame = OnEnteringToFixedCurrectFrame;
                        value.CallbackForLeavingFromFixedFrame = OnLeavingFromFixedCurrectFrame;
                        value.CallbackForLeftMoved = OnTimelineClipLeftMoved;
                        value.CallbackForRightMoved = OnTimelineClipRightMoved;
                        value.CallbackForCurrentFrame = () => this.CurrentFrame;
                        value.CallbackForSnap = OnTimelineSnap;
                    }
                    this.projectHeader.TakesTrack = value;
                }
            }
        }

        public ActorAppearance ActorAppearance
        {
            // Appearance and Frames refer to the first character only, so Characters must hold at
            // least one entry.
            get { return this.Characters[0].Appearance; }
            set { this.Characters[0].Appearance = value; }
        }

        public AnimationFrame[] Frames
        {
            get { return this.Characters[0].Frames; }
            set { this.Characters[0].Frames = value; }
        }

        public IPoseSequence Poses3D
        {
            get { return this.poses3D; }
        }

        /// <summary>
        /// True when every frame from begin up to, but not including, end exists and has a pose.
        /// </summary>
        public bool IsRangeExportable(int begin, int end)
        {
            // End is exclusive. With 10 frames, (8, 10) checks frames 8 and 9, and (5, 11) is
            // false at once. When begin is not below end the loop does not run and the result is
            // true.
            if (begin < 0 || end > this.FramesCount)
                return false;
            for (int i = begin; i < end; i++)
            {
                if (this.Frames[i].pose == null)
                    return false;
            }
            return true;
        }

        public bool CanSave
        {
            // Saving needs both a descriptor that allows it and a video path; Save itself checks
            // neither.
            get { return this.ProjectDescriptor.IsSaveEnabled && !string.IsNullOrEmpty(VideoFilePath); }
        }

        /// <summary>
        /// Copies the cameras and the character's joints and scale into the header first, so the
        /// file gets the current state. With no ProjectPath those copies are still made but nothing
        /// is written.
        /// </summary>
        public void Save(Character3D character)
        {
            this.SaveCamerasToHeader();
            this.Characters[0].Joints = CharacterHeader.ToJointHeaders(character);
            this.Characters[0].Scale = character.Scale;

            // Save project.

            if (this.ProjectPath != null)
            {
                string projectDirectory = Path.GetDirectoryName(ProjectPath);

                // Makes the video path relative to the project folder before it is written. The
                // property keeps the relative form afterwards; Load turns it back into a full
                // path.
                this.VideoFilePath = PathHelper.MakeRelativePath(projectDirectory, VideoFilePath);

                // Encrypt parts of the header.

                if (this.IsTrialFormat)
                    ProjectReversal.ReverseTrial(this);

                // The paired reversal sits in finally, so it runs even when opening or writing the
                // file throws.
                try
                {

                    // Creates or truncates the file and locks it from other openers while writing,
                    // using a 256 KiB buffer on top of the progress stream.
                    using (var fileStream = new ProgressStream(new FileStream(this.ProjectPath, FileMode.Create, FileAccess.Write, FileShare.None), estimatedSizeInBytes))
                    {
                        using (Stream stream = new BufferedStream(fileStream, 262144))
                        {
                            fileStream.AddProgressListener(this.ProgressChanged);
                            // The out argument overwrites the size estimate with the size just
                            // written, for the next save's progress.
                            ProjectSerializer.SaveProject(stream, this, out this.estimatedSizeInBytes);
                        }
                    }
                }
                finally
                {
                    // Decrypt parts of the header.

                    if (this.IsTrialFormat)
                        ProjectReversal.ReverseTrialShifted(this);
                }
            }
        }

        public static bool IsFileNameOfProject(string path)
        {
            // Case-insensitive suffix test on either extension, so "take.ZALLELIXMOCAP" matches. A
            // null path gives false.
            return path != null &&
                (path.EndsWith(Project.PROJECT_FILE_EXT_FOR_FULL_VERSION, StringComparison.InvariantCultureIgnoreCase) ||
                path.EndsWith(Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Reads and checks a project file without the fixups that Load performs, so callers should
        /// go through Load.
        /// </summary>
        static Project ReadProject(string path, System.ComponentModel.ProgressChangedEventHandler progressChanged)
        {
            Project project;
            // Opens for read and write with no sharing, which keeps other openers out while
            // reading and fails if another process already holds the file.
            using (var fileStream = new ProgressReportingStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)))
            {
                using (Stream stream = new BufferedStream(fileStream, 262144))
                {
                    fileStream.AddProgressListener(progressChanged);
                    long estimatedSizeInBytes;
                    project = ProjectSerializer.LoadProject(stream, out estimatedSizeInBytes);
                    project.estimatedSizeInBytes = estimatedSizeInBytes;
                }
            }

            // The path the file was read from replaces any path stored in it, so later saves go
            // back to the same file.
            project.ProjectPath = path;

            // Check project format and, if necessary, decrypt it.

            if (project.projectHeader.Kind == ProjectKind.V1_0Trial)
            {
                // A trial-kind file must have the trial extension, and any other kind must have
                // the full extension; a mismatch throws FormatException before the reversal and
                // camera steps run.
                if (!path.EndsWith(Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION,
                            StringComparison.InvariantCultureIgnoreCase))
                    throw new FormatException("The file has unexpected format for track version.");
                ProjectReversal.ReverseTrialShifted(project);
            }

            else if (!path.EndsWith(Project.PROJECT_FILE_EXT_FOR_FULL_VERSION,
                        StringComparison.InvariantCultureIgnoreCase))
                throw new FormatException("The file has unexpected format for full version.");

            // Rebuilds Cameras from the header's device entries, the reverse of
            // SaveCamerasToHeader.
            project.RestoreCamerasFromHeader();

            return project;
        }

        public static Project Load(string path, System.ComponentModel.ProgressChangedEventHandler progressChanged)
        {
            Project project = ReadProject(path, progressChanged);
            // Gives the loaded project a fresh pose store and links it back to the project.
            project.poses3D = new ProjectPoseStore();
            project.poses3D.Project = project;

            // Clarify video file path

            if (Path.IsPathRooted(project.VideoFilePath))
                project.VideoFilePath = Path.GetFileName(project.VideoFilePath);

            project.VideoFilePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project.ProjectPath ?? path), project.VideoFilePath));

            // Re-compute derived params of the cameras.

            for (int i = 0; i < project.Cameras.Count; i++)
            {
                project.Cameras[i].OnDeserialized();
            }

            // Read clips carry no links to this object, so all six callbacks are wired again, as
            // in the constructor and the TakesTrack setter.
            project.RegionOfInterest.CallbackForEnteringToFixedFrame = project.OnEnteringToFixedCurrectFrame;
            project.RegionOfInterest.CallbackForLeavingFromFixedFrame = project.OnLeavingFromFixedCurrectFrame;
            project.RegionOfInterest.CallbackForLeftMoved = project.OnTimelineClipLeftMoved;
            project.RegionOfInterest.CallbackForRightMoved = project.OnTimelineClipRightMoved;
            project.RegionOfInterest.CallbackForCurrentFrame = () => project.CurrentFrame;
            project.RegionOfInterest.CallbackForSnap = project.OnTimelineSnap;
            if (project.TakesTrack != null)
            {
                project.TakesTrack.OnDeserialized();
                project.TakesTrack.CallbackForEnteringToFixedFrame = project.OnEnteringToFixedCurrectFrame;
                project.TakesTrack.CallbackForLeavingFromFixedFrame = project.OnLeavingFromFixedCurrectFrame;
                project.TakesTrack.CallbackForLeftMoved = project.OnTimelineClipLeftMoved;
                project.TakesTrack.CallbackForRightMoved = project.OnTimelineClipRightMoved;
                project.TakesTrack.CallbackForCurrentFrame = () => project.CurrentFrame;
                project.TakesTrack.CallbackForSnap = project.OnTimelineSnap;
            }

            // HasMarkers becomes true if any calibration frame holds points; the scan stops at the
            // first one.
            if (project.CalibrationFrames != null)
            {
                for (int i = 0; i < project.CalibrationFrames.Length; i++)
                {
                    if (project.CalibrationFrames[i].Points != null)
                    {
                        project.HasMarkers = true;
                        break;
                    }
                }
            }
        
            return project;
        }

        /// <summary>
        /// Returns the full project path once the project has one. Otherwise it builds a name from
        /// the video's base name and the current kind's extension, so "clip.avi" in trial format
        /// gives "clip.zalleLixMocapTrial". With neither path it returns null.
        /// </summary>
        public string SuggestProjectName()
        {
            string suggestedProjectFileName = null;
            if (this.ProjectPath != null)
            {
                suggestedProjectFileName = this.ProjectPath;
            }
            else if (VideoFilePath != null)
            {
                suggestedProjectFileName = Path.GetFileNameWithoutExtension(VideoFilePath);
                suggestedProjectFileName +=
                    this.IsTrialFormat ? PROJECT_FILE_EXT_FOR_TRIAL_VERSION : PROJECT_FILE_EXT_FOR_FULL_VERSION;
            }
            return suggestedProjectFileName;
        }

        public string GetDefaultExtensionForProjectFile()
        {
            return this.IsTrialFormat ? Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION : Project.PROJECT_FILE_EXT_FOR_FULL_VERSION;
        }

        public static string GetSupportedProjectFileFilters()
        {
            // File-dialog filter of alternating description and pattern pairs, full version first
            // and trial version second.
            return "Full version (*" + Project.PROJECT_FILE_EXT_FOR_FULL_VERSION +
                ")|*" + Project.PROJECT_FILE_EXT_FOR_FULL_VERSION +
                "|Trial version (*" + Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION +
                ")|*" + Project.PROJECT_FILE_EXT_FOR_TRIAL_VERSION;
        }

        /// <summary>
        /// Discards all current frames of the first character and builds framesCount new ones. Each
        /// frame gets the result of its own Clone call rather than the shared defaultPose object. A
        /// null defaultPose throws unless framesCount is zero.
        /// </summary>
        public void Resize(int framesCount, Pose3D defaultPose)
        {
            this.projectHeader.FramesCount = framesCount;
            this.Frames = new AnimationFrame[framesCount];
            for (int i = 0; i < this.Frames.Length; i++)
            {
                this.Frames[i] = new AnimationFrame();
                this.Frames[i].pose = defaultPose.Clone();
            }
        }

        /// <summary>
        /// Writes the video path, each camera, the light and, if asked, the calibration point
        /// clouds as one indented ASCII XML file; LoadCamerasAndLightFromXML reads the camera and
        /// light part back.
        /// </summary>
        public void SaveCamerasAndLightAsXml(string path, bool savePointCloud)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();

            System.Xml.XmlDeclaration xmldecl;
            xmldecl = document.CreateXmlDeclaration("1.0", System.Text.Encoding.ASCII.EncodingName, null);
            document.AppendChild(xmldecl);

            System.Xml.XmlElement root = document.CreateElement("root");
            document.AppendChild(root);

            if (this.VideoFilePath != null)
            {
                System.Xml.XmlElement videoFilePath = document.CreateElement("video");
                root.AppendChild(videoFilePath);

                string path_;
                // A rooted video path is written as a URI string, while a relative one is written
                // unchanged.
                if (Path.IsPathRooted(VideoFilePath))
                {
                    Uri newUri = new Uri(VideoFilePath);
                    path_ = newUri.ToString();
                }
                else
                {
                    path_ = VideoFilePath;
                }
                videoFilePath.AppendChild(document.CreateTextNode(path_));
            }

            root.AppendChild(document.CreateComment("Camera parameters are saved in kinect-camera space."));
            root.AppendChild(document.CreateComment("kinect_to_wcs is used to transform their extrinsics."));

            for (int i = 0; i < this.Cameras.Count; i++)
            {
                this.Cameras[i].Serialize(document, root);
            }
            this.Light.Serialize(document, root);

            if (savePointCloud && this.CalibrationFrames != null)
            {
                System.Xml.XmlElement pointclouds = document.CreateElement("pointcloud");
                root.AppendChild(pointclouds);
                // The "normalized" attribute carries the project's frame rate.
                PoseXml.AppendIntAttribute(document, pointclouds, "normalized", FrameRate);

                for (int i = 0; i < this.CalibrationFrames.Length; i++)
                {
                    if (this.CalibrationFrames[i].Points != null)
                    {
                        System.Xml.XmlElement frame = document.CreateElement("frame");
                        pointclouds.AppendChild(frame);

                        System.Xml.XmlAttribute xmlAttr = document.CreateAttribute("id");
                        xmlAttr.Value = i.ToString();
                        frame.Attributes.Append(xmlAttr);

                        System.Xml.XmlAttribute xmlAttr2 = document.CreateAttribute("type");
                        xmlAttr2.Value = PoseXml.FormatVector3(this.CalibrationFrames[i].Position);
                        frame.Attributes.Append(xmlAttr2);

                        // Points are joined with a trailing ";" after each one, so two points give
                        // "p1;p2;". The "id" attribute is the calibration frame index, and frames
                        // without points are skipped, so ids can have gaps.
                        System.Xml.XmlAttribute xmlAttr3 = document.CreateAttribute("points");
                        xmlAttr3.Value = string.Empty;
                        for (int m = 0; m < this.CalibrationFrames[i].Points.Length; m++)
                        {
                            xmlAttr3.Value += PoseXml.FormatVector2(this.CalibrationFrames[i].Points[m]) + ";";
                        }
                        frame.Attributes.Append(xmlAttr3);
                    }
                }
            }

            System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(path, System.Text.Encoding.ASCII);
            writer.Formatting = System.Xml.Formatting.Indented;
            document.WriteContentTo(writer);
            writer.Close();
        }

        /// <summary>
        /// Writes two objects in sequence, the camera list and then the light; LoadCamerasAndLight
        /// reads them back in the same order.
        /// </summary>
        public void SaveCamerasAndLight(string path)
        {
            IFormatter formatter = new BinaryFormatter();
            using (Stream streamWrite = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(streamWrite, this.Cameras);
                formatter.Serialize(streamWrite, this.Light);
            }
        }

        public void LoadCamerasAndLight(string path)
        {
            // Get number of cameras to compare with.
            var oldCams = this.Cameras;

            // The binder limits which types the formatter may create from the file; any other type
            // throws SerializationException.
            IFormatter formatter = new BinaryFormatter { Binder = new SavedTypesBinder() };
            Stream streamRead = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            var cameras = formatter.Deserialize(streamRead) as List<Camera>;
            // The light is replaced before the camera-count check, so it stays replaced when that
            // check throws.
            this.Light = formatter.Deserialize(streamRead) as Light;
            streamRead.Close();

            // The file's cameras must match the project's count one for one, because the
            // resolution loop below pairs them by index.
            if (cameras.Count != this.Cameras.Count)
                throw new Exception("Project has wrong number of cameras.");

            this.Cameras = cameras;

            for (int i = 0; i < this.Cameras.Count; i++)
            {
                this.Cameras[i].OnDeserialized();
                // Resolutions come from the current cameras, not the file, so the loaded
                // parameters keep this project's video size.
                this.Cameras[i].ResolutionWidth = oldCams[i].ResolutionWidth;
                this.Cameras[i].ResolutionHeight = oldCams[i].ResolutionHeight;
            }
        }

        public void LoadCamerasAndLightFromXML(string path)
        {
            // Get number of cameras to compare with.
            var oldCams = this.Cameras;

            System.Xml.XPath.XPathDocument document;
            // DTDs are ignored and no resolver is set, so the reader fetches no external entities
            // while parsing.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
            {
                document = new System.Xml.XPath.XPathDocument(reader);
            }
            var cameras = Camera.Deserialize(document);
            var light = Light.Deserialize(document);

            if (cameras.Count != this.Cameras.Count)
                throw new Exception("Project has wrong number of cameras.");

            this.Cameras = cameras;
            // The light is replaced only when the file holds one; otherwise the current light
            // stays. Here both are assigned only after the count check passes.
            this.Light = light ?? this.Light;

            for (int i = 0; i < this.Cameras.Count; i++)
            {
                this.Cameras[i].OnDeserialized();
                this.Cameras[i].ResolutionWidth = oldCams[i].ResolutionWidth;
                this.Cameras[i].ResolutionHeight = oldCams[i].ResolutionHeight;
            }
        }

        public void ApplyCameraSystemTransform()
        {
            // Hands the whole camera list to the calibration header, which applies the
            // camera-system transform to it.
            this.CalibrationHeader.ApplyCameraSystemTransform(this.Cameras);
        }

        void OnEnteringToFixedCurrectFrame()
        {
            if (this.CallbackForEnteringToFixedCurrentFrame != null)
            {
                this.CallbackForEnteringToFixedCurrentFrame();
            }
        }

        void OnLeavingFromFixedCurrectFrame()
        {
            if (this.CallbackForLeavingFromFixedCurrentFrame != null)
            {
                this.CallbackForLeavingFromFixedCurrentFrame();
            }
        }

        void OnTimelineClipRightMoved(object sender, EventArgs e)
        {
            if (this.CallbackForTimeLineClipRightMoved != null)
            {
                this.CallbackForTimeLineClipRightMoved(sender, e);
            }
        }

        void OnTimelineClipLeftMoved(object sender, EventArgs e)
        {
            if (this.CallbackForTimeLineClipLeftMoved != null)
            {
                this.CallbackForTimeLineClipLeftMoved(sender, e);
            }
        }

        /// <summary>
        /// Gives the host a chance to adjust a dragged clip edge; with no handler the proposed time
        /// t is returned as is.
        /// </summary>
        TimeSpan OnTimelineSnap(TimelineClip sender, bool isFrontEdge, TimeSpan t)
        {
            if (this.CallbackForTimelineSnap != null)
            {
                return this.CallbackForTimelineSnap(sender, isFrontEdge, t);
            }
            return t;
        }

        /// <summary>
        /// One device entry per camera, in list order, with the camera as its main camera;
        /// RestoreCamerasFromHeader relies on that order.
        /// </summary>
        private void SaveCamerasToHeader()
        {
            this.projectHeader.Devices = new MultiSensorDeviceHeader[this.Cameras.Count];
            for (int i = 0; i < this.projectHeader.Devices.Length; i++)
            {
                this.projectHeader.Devices[i] = new MultiSensorDeviceHeader();
                this.projectHeader.Devices[i].MainCamera = this.Cameras[i];
            }
        }

        private void RestoreCamerasFromHeader()
        {
            // Each device contributes only its main camera, so the list count equals the number of
            // stored devices.
            this.Cameras = new List<Camera>(this.projectHeader.Devices.Length);
            for (int i = 0; i < this.projectHeader.Devices.Length; i++)
            {
                this.Cameras.Add(this.projectHeader.Devices[i].MainCamera);
            }
        }
    }
}
