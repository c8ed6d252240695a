/*
 * Saves and loads a project as one binary stream: a signature, an empty index, a
 * deflate-compressed BinaryFormatter header, then the per-frame data of characters, props and
 * calibration frames. Frame data is stored by column in channels. Each entry in the static channel
 * tables pairs an on-disk kind with a writer, a reader and a predicate that decides whether the
 * channel is saved at all. Every write helper has a matching read helper, and LoadProject must
 * consume the sections in the same order SaveProject writes them. On load, channels of unknown
 * kind are skipped by their stored byte length, and any negative count comes back as null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.Xna.Framework;

using telriNor.CharacterAnimation;
using telriNor.MotionCapture;
using telriNor.MotionCapture.Persistence;

internal static partial class ProjectSerializer
{
	#region Description of format
	// 4b signature, 4b index entry count (always 0 when written)
	// project header: 4b length; [length]b deflated serialization of the header
	// characters, props and calibration frames: 4b count | int.MinValue if absent;
	// frame arrays: 4b frame count | int.MinValue if absent; 4b channel count;
	// for each channel { 4b channel kind; 8b byte length; channel data for every frame }
	#endregion

	private const int FileSignature = 845762665;
	/// <summary>
	/// LoadProject compares the first four bytes with these only to throw a distinct exception for
	/// older files instead of NotSupportedException; nothing here writes them.
	/// </summary>
	private const int FileSignatureVersion1 = 828985449;
	private const int FileSignatureVersion3 = 862539881;
	private const int FileSignatureVersion4 = 879317097;

	/// <summary>
	/// Each table's order sets the order in which channels are written; readers find entries by
	/// Kind, so the order does not matter on load.
	/// </summary>
	private static readonly CharacterChannel[] characterChannels;
	private static readonly CalibrationChannel[] calibrationChannels;
	private static readonly PropChannel[] propChannels;

	static ProjectSerializer()
	{
		characterChannels = new CharacterChannel[]
		{
			new CharacterChannel
			{
				// The Writer is called for every frame, not just frames whose Predicate holds, so
				// a frame with a null pose still writes the int.MinValue marker and the channel
				// keeps exactly one entry per frame.
				Kind = CharacterChannelKind.Pose,
				Writer = (w, f) => w.WritePose(f.pose),
				Reader = (r, f) => f.pose = r.ReadPose(),
				Predicate = f => f.pose != null
			},
			new CharacterChannel
			{
				Kind = CharacterChannelKind.BlendPose,
				Writer = (w, f) => w.WritePose(f.blendPose),
				Reader = (r, f) => f.blendPose = r.ReadPose(),
				Predicate = f => f.blendPose != null
			},
			new CharacterChannel
			{
				Kind = CharacterChannelKind.TargetPose,
				Writer = (w, f) => w.WritePose(f.targetPose),
				Reader = (r, f) => f.targetPose = r.ReadPose(),
				Predicate = f => f.targetPose != null
			}
		};

		// The Position, IsActive and IsLocked predicates test against default values, so these
		// channels are left out when every frame holds a zero vector or false; on load the freshly
		// created frames keep those defaults, giving the same values back.
		calibrationChannels = new CalibrationChannel[]
		{
			new CalibrationChannel
			{
				Kind = CalibrationChannelKind.Points,
				Writer = (w, f) => w.WriteVector2Array(f.Points),
				Reader = (r, f) => f.Points = r.ReadVector2Array(),
				Predicate = f => f.Points != null
			},
			new CalibrationChannel
			{
				Kind = CalibrationChannelKind.Position,
				Writer = (w, f) => w.WriteVector3(ref f.Position),
				Reader = (r, f) => r.ReadVector3(ref f.Position),
				Predicate = f => f.Position != default(Vector3)
			},
			new CalibrationChannel
			{
				Kind = CalibrationChannelKind.IsActive,
				Writer = (w, f) => w.Write(f.IsActive),
				Reader = (r, f) => f.IsActive = r.ReadBoolean(),
				Predicate = f => f.IsActive
			},
			new CalibrationChannel
			{
				Kind = CalibrationChannelKind.IsLocked,
				Writer = (w, f) => w.Write(f.IsLocked),
				Reader = (r, f) => f.IsLocked = r.ReadBoolean(),
				Predicate = f => f.IsLocked
			},
			new CalibrationChannel
			{
				Kind = CalibrationChannelKind.Mask,
				Writer = (w, f) => w.WriteBoolArray(f.Mask),
				Reader = (r, f) => f.Mask = r.ReadBoolArray(),
				Predicate = f => f.Mask != null
			}
		};

		propChannels = new PropChannel[]
		{
			new PropChannel
			{
				Kind = PropChannelKind.Next,
				Writer = (w, f) => w.WriteRigidTransform(f.Next),
				Reader = (r, f) => f.Next = r.ReadRigidTransform(),
				Predicate = f => f.Next != null
			},
			new PropChannel
			{
				Kind = PropChannelKind.Current,
				Writer = (w, f) => w.WriteRigidTransform(f.Current),
				Reader = (r, f) => f.Current = r.ReadRigidTransform(),
				Predicate = f => f.Current != null
			},
			new PropChannel
			{
				Kind = PropChannelKind.Previous,
				Writer = (w, f) => w.WriteRigidTransform(f.Previous),
				Reader = (r, f) => f.Previous = r.ReadRigidTransform(),
				Predicate = f => f.Previous != null
			}
		};
	}

	public static void SaveProject(this Stream s, Project project, out long outByteCount)
	{
		// Disposing the BinaryWriter also closes s, so the caller cannot keep using the stream
		// after saving.
		using (var writer = new BinaryWriter(s))
		{
			writer.Write(FileSignature);
			writer.WriteIndex();
			writer.WriteProjectHeader(project.ProjectHeader);
			writer.WriteCharacters(project.Characters);
			writer.WriteProps(project.Props);
			writer.WriteCalibrationFrames(project.CalibrationFrames);
			writer.Flush();
			// This is the absolute stream position, read after Flush and before the stream closes;
			// it equals the bytes written only when s started at position 0.
			outByteCount = s.Position;
		}
	}

	public static Project LoadProject(this Stream s, out long streamBytesRead)
	{
		// PeekInt32 rewinds by four bytes, so s must support seeking.
		int signature = s.PeekInt32();
		if (signature == FileSignature)
		{
			using (var reader = new BinaryReader(s))
			{
				// Consumes the signature that PeekInt32 left in place.
				reader.ReadInt32();
				reader.SkipIndex();
				ProjectHeader projectHeader = reader.ReadProjectHeader();
				var project = new Project(projectHeader);
				// ReadCharacters and ReadProps index into the arrays the Project holds after
				// construction, so those must already have at least as many entries as the saved
				// counts.
				reader.ReadCharacters(project);
				reader.ReadProps(project);
				project.CalibrationFrames = reader.ReadCalibrationFrames();
				streamBytesRead = s.Position;
				return project;
			}
		}
		if (signature == FileSignatureVersion1)
		{
			throw new Exception(StringLookup.LoadString(-1634225492));
		}
		if (signature == FileSignatureVersion3 || signature == FileSignatureVersion4)
		{
			throw new Exception(StringLookup.LoadString(-1634225459));
		}
		throw new NotSupportedException();
	}

	#region helpers

	private static void WriteProjectHeader(this BinaryWriter w, ProjectHeader header)
	{
		using (var buffer = new MemoryStream())
		{
			// leaveOpen is true, so disposing the DeflateStream writes its final compressed block
			// while leaving buffer open for reading the length.
			using (var deflate = new DeflateStream(buffer, CompressionMode.Compress, true))
			{
				var formatter = new BinaryFormatter();
				formatter.Serialize(deflate, header);
			}
			buffer.Flush();
			// Position after the deflate stream closes is the compressed size. GetBuffer can
			// return a larger backing array, so only length bytes are copied. For example, a
			// 300-byte compressed header takes 4 + 300 bytes.
			int length = (int)buffer.Position;
			w.Write(length);
			w.Write(buffer.GetBuffer(), 0, length);
		}
	}

	private static void WriteCharacters(this BinaryWriter w, CharacterHeader[] characters)
	{
		if (characters == null)
		{
			// int.MinValue marks a null array; every reader treats any negative count as absent.
			w.Write(int.MinValue);
			return;
		}
		w.Write(characters.Length);
		for (int i = 0; i < characters.Length; i++)
		{
			w.WriteCharacterFrames(characters[i].Frames);
		}
	}

	private static void WriteCharacterFrames(this BinaryWriter w, AnimationFrame[] frames)
	{
		if (frames == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(frames.Length);
		CharacterChannel[] channels = characterChannels;
		bool[] present = new bool[channels.Length];
		int presentCount = 0;
		for (int i = 0; i < channels.Length; i++)
		{
			// A channel is written only if at least one frame matches its Predicate. With an empty
			// frames array, Any is false for every channel, so the channel count is 0 and nothing
			// follows.
			present[i] = frames.Any(channels[i].Predicate);
			if (present[i])
			{
				presentCount++;
			}
		}
		w.Write(presentCount);
		for (int i = 0; i < channels.Length; i++)
		{
			if (present[i])
			{
				CharacterChannel channel = channels[i];
				w.Write((int)channel.Kind);
				// Flushing makes BaseStream.Position cover everything written so far, so
				// lengthPosition points exactly at the 8-byte placeholder.
				w.Flush();
				long lengthPosition = w.BaseStream.Position;
				long length = 0L;
				w.Write(length);
				foreach (AnimationFrame frame in frames)
				{
					channel.Writer(w, frame);
				}
				w.Flush();
				// This counts the bytes written after the placeholder. For example, 3 frames that
				// each have a pose of 20 rotations take 3 × (4 + 12 + 20 × 16) = 1008 bytes, so
				// 1008 is patched in.
				length = w.BaseStream.Position - lengthPosition - 8L;
				w.BaseStream.Seek(lengthPosition, SeekOrigin.Begin);
				w.Write(length);
				w.Flush();
				// After the patch the stream sits at lengthPosition + 8, so skipping length bytes
				// lands back at the end of the channel data.
				w.BaseStream.Seek(length, SeekOrigin.Current);
			}
		}
	}

	private static void WriteProps(this BinaryWriter w, PropHeader[] props)
	{
		if (props == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(props.Length);
		foreach (PropHeader prop in props)
		{
			w.WritePropFrames(prop.PropFrames);
		}
	}

	/// <summary>
	/// This uses the same channel layout as WriteCharacterFrames, applied over the prop channel
	/// table.
	/// </summary>
	private static void WritePropFrames(this BinaryWriter w, PropFrame[] frames)
	{
		if (frames == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(frames.Length);
		PropChannel[] channels = propChannels;
		bool[] present = new bool[channels.Length];
		int presentCount = 0;
		for (int i = 0; i < channels.Length; i++)
		{
			present[i] = frames.Any(channels[i].Predicate);
			if (present[i])
			{
				presentCount++;
			}
		}
		w.Write(presentCount);
		for (int i = 0; i < channels.Length; i++)
		{
			if (present[i])
			{
				PropChannel channel = channels[i];
				w.Write((int)channel.Kind);
				w.Flush();
				long lengthPosition = w.BaseStream.Position;
				long length = 0L;
				w.Write(length);
				foreach (PropFrame frame in frames)
				{
					channel.Writer(w, frame);
				}
				w.Flush();
				length = w.BaseStream.Position - lengthPosition - 8L;
				w.BaseStream.Seek(lengthPosition, SeekOrigin.Begin);
				w.Write(length);
				w.Flush();
				w.BaseStream.Seek(length, SeekOrigin.Current);
			}
		}
	}

	private static void WriteRigidTransform(this BinaryWriter w, RigidTransform transform)
	{
		// A true flag means null, matching ReadRigidTransform; a present transform takes 1 + 12 +
		// 16 = 29 bytes.
		bool isNull = transform == null;
		w.Write(isNull);
		if (!isNull)
		{
			w.WriteVector3(ref transform.Position);
			w.WriteQuaternion(ref transform.Rotation);
		}
	}

	/// <summary>
	/// This uses the same channel layout again, applied over the calibration channel table.
	/// </summary>
	private static void WriteCalibrationFrames(this BinaryWriter w, CalibrationFrame[] frames)
	{
		if (frames == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(frames.Length);
		CalibrationChannel[] channels = calibrationChannels;
		bool[] present = new bool[channels.Length];
		int presentCount = 0;
		for (int i = 0; i < channels.Length; i++)
		{
			present[i] = frames.Any(channels[i].Predicate);
			if (present[i])
			{
				presentCount++;
			}
		}
		w.Write(presentCount);
		for (int i = 0; i < channels.Length; i++)
		{
			if (present[i])
			{
				CalibrationChannel channel = channels[i];
				w.Write((int)channel.Kind);
				w.Flush();
				long lengthPosition = w.BaseStream.Position;
				long length = 0L;
				w.Write(length);
				foreach (CalibrationFrame frame in frames)
				{
					channel.Writer(w, frame);
				}
				w.Flush();
				length = w.BaseStream.Position - lengthPosition - 8L;
				w.BaseStream.Seek(lengthPosition, SeekOrigin.Begin);
				w.Write(length);
				w.Flush();
				w.BaseStream.Seek(length, SeekOrigin.Current);
			}
		}
	}

	private static void ReadCharacters(this BinaryReader r, Project project)
	{
		int count = r.ReadInt32();
		// Any negative count, including the int.MinValue marker, leaves the project's characters
		// untouched.
		if (count < 0)
		{
			return;
		}
		for (int i = 0; i < count; i++)
		{
			project.Characters[i].Frames = r.ReadCharacterFrames();
		}
	}

	private static AnimationFrame[] ReadCharacterFrames(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		// Frames are created up front because each channel Reader assigns into an existing frame,
		// and one channel is read across all frames before the next begins.
		var frames = new AnimationFrame[count];
		for (int i = 0; i < frames.Length; i++)
		{
			frames[i] = new AnimationFrame();
		}
		int channelCount = r.ReadInt32();
		for (int i = 0; i < channelCount; i++)
		{
			int kind = r.ReadInt32();
			long length = r.ReadInt64();
			CharacterChannel channel = FindCharacterChannel(kind);
			// An unknown kind is skipped by its stored length, so a file with channels this table
			// lacks still loads. A known channel is read frame by frame, and its stored length is
			// not checked.
			if (channel == null)
			{
				r.BaseStream.Seek(length, SeekOrigin.Current);
			}
			else
			{
				foreach (AnimationFrame frame in frames)
				{
					channel.Reader(r, frame);
				}
			}
		}
		return frames;
	}

	private static void ReadProps(this BinaryReader r, Project project)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return;
		}
		for (int i = 0; i < count; i++)
		{
			project.Props[i].PropFrames = r.ReadPropFrames();
		}
	}

	/// <summary>
	/// This mirrors ReadCharacterFrames, using the prop channel table.
	/// </summary>
	private static PropFrame[] ReadPropFrames(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		var frames = new PropFrame[count];
		for (int i = 0; i < frames.Length; i++)
		{
			frames[i] = new PropFrame();
		}
		int channelCount = r.ReadInt32();
		for (int i = 0; i < channelCount; i++)
		{
			int kind = r.ReadInt32();
			long length = r.ReadInt64();
			PropChannel channel = FindPropChannel(kind);
			if (channel == null)
			{
				r.BaseStream.Seek(length, SeekOrigin.Current);
			}
			else
			{
				foreach (PropFrame frame in frames)
				{
					channel.Reader(r, frame);
				}
			}
		}
		return frames;
	}

	private static RigidTransform ReadRigidTransform(this BinaryReader r)
	{
		bool isNull = r.ReadBoolean();
		// The flag is true for a null transform, as written by WriteRigidTransform.
		if (isNull)
		{
			return null;
		}
		var transform = new RigidTransform();
		r.ReadVector3(ref transform.Position);
		r.ReadQuaternion(ref transform.Rotation);
		return transform;
	}

	private static CalibrationFrame[] ReadCalibrationFrames(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		var frames = new CalibrationFrame[count];
		for (int i = 0; i < frames.Length; i++)
		{
			frames[i] = new CalibrationFrame();
		}
		int channelCount = r.ReadInt32();
		for (int i = 0; i < channelCount; i++)
		{
			int kind = r.ReadInt32();
			long length = r.ReadInt64();
			CalibrationChannel channel = FindCalibrationChannel(kind);
			if (channel == null)
			{
				r.BaseStream.Seek(length, SeekOrigin.Current);
			}
			else
			{
				foreach (CalibrationFrame frame in frames)
				{
					channel.Reader(r, frame);
				}
			}
		}
		return frames;
	}

	private static ProjectHeader ReadProjectHeader(this BinaryReader r)
	{
		int length = r.ReadInt32();
		// The 4-byte prefix written by WriteProjectHeader sizes the buffer. The bytes are then
		// inflated and deserialized with SavedTypesBinder set as the formatter's binder.
		byte[] buffer = new byte[length];
		r.Read(buffer, 0, length);
		using (var memory = new MemoryStream(buffer))
		using (var deflate = new DeflateStream(memory, CompressionMode.Decompress))
		{
			var formatter = new BinaryFormatter { Binder = new SavedTypesBinder() };
			return (ProjectHeader)formatter.Deserialize(deflate);
		}
	}

	/// <summary>
	/// Each index entry is a 4-byte length followed by that many bytes. WriteIndex always writes a
	/// count of 0, so for files saved here only the count is consumed.
	/// </summary>
	private static void SkipIndex(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count <= 0)
		{
			return;
		}
		for (int i = 0; i < count; i++)
		{
			int length = r.ReadInt32();
			if (length > 0)
			{
				r.ReadBytes(length);
			}
		}
	}

	private static void WriteIndex(this BinaryWriter s)
	{
		s.Write(0);
	}

	private static CharacterChannel FindCharacterChannel(int kind)
	{
		foreach (CharacterChannel channel in characterChannels)
		{
			if ((int)channel.Kind == kind)
			{
				return channel;
			}
		}
		return null;
	}

	private static CalibrationChannel FindCalibrationChannel(int kind)
	{
		foreach (CalibrationChannel channel in calibrationChannels)
		{
			if ((int)channel.Kind == kind)
			{
				return channel;
			}
		}
		return null;
	}

	private static PropChannel FindPropChannel(int kind)
	{
		foreach (PropChannel channel in propChannels)
		{
			if ((int)channel.Kind == kind)
			{
				return channel;
			}
		}
		return null;
	}

	/// <summary>
	/// Reads four bytes and seeks back by four, leaving the position where the following
	/// BinaryReader expects the signature.
	/// </summary>
	private static int PeekInt32(this Stream s)
	{
		byte[] bytes = new byte[4];
		s.Read(bytes, 0, bytes.Length);
		s.Seek(-bytes.Length, SeekOrigin.Current);
		return BitConverter.ToInt32(bytes, 0);
	}

	private static void WriteVector2(this BinaryWriter w, ref Vector2 value)
	{
		w.Write(value.X);
		w.Write(value.Y);
	}

	private static void ReadVector2(this BinaryReader r, ref Vector2 value)
	{
		value.X = r.ReadSingle();
		value.Y = r.ReadSingle();
	}

	private static void WriteVector3(this BinaryWriter w, ref Vector3 value)
	{
		w.Write(value.X);
		w.Write(value.Y);
		w.Write(value.Z);
	}

	private static void ReadVector3(this BinaryReader r, ref Vector3 value)
	{
		value.X = r.ReadSingle();
		value.Y = r.ReadSingle();
		value.Z = r.ReadSingle();
	}

	private static void WriteQuaternion(this BinaryWriter w, ref Quaternion value)
	{
		w.Write(value.X);
		w.Write(value.Y);
		w.Write(value.Z);
		w.Write(value.W);
	}

	private static void ReadQuaternion(this BinaryReader r, ref Quaternion value)
	{
		value.X = r.ReadSingle();
		value.Y = r.ReadSingle();
		value.Z = r.ReadSingle();
		value.W = r.ReadSingle();
	}

	/// <summary>
	/// The layout is rotation count, translation, then one quaternion per rotation. For example, 2
	/// rotations take 4 + 12 + 32 = 48 bytes, and a null pose takes only the 4-byte int.MinValue.
	/// </summary>
	private static void WritePose(this BinaryWriter w, Pose3D pose)
	{
		if (pose == null)
		{
			w.Write(int.MinValue);
			return;
		}
		Quaternion[] rotations = pose.Rotations;
		w.Write(rotations.Length);
		w.WriteVector3(ref pose.Translation);
		for (int i = 0; i < rotations.Length; i++)
		{
			w.WriteQuaternion(ref rotations[i]);
		}
	}

	private static Pose3D ReadPose(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		// The loop runs over pose.Rotations.Length rather than count, so Pose3D(count) must create
		// exactly count rotations for the stream to stay aligned.
		var pose = new Pose3D(count);
		r.ReadVector3(ref pose.Translation);
		Quaternion[] rotations = pose.Rotations;
		for (int i = 0; i < rotations.Length; i++)
		{
			r.ReadQuaternion(ref rotations[i]);
		}
		return pose;
	}

	/// <summary>
	/// The array takes a 4-byte count plus 8 bytes per vector. For example, 10 points take 84
	/// bytes.
	/// </summary>
	private static void WriteVector2Array(this BinaryWriter w, Vector2[] values)
	{
		if (values == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(values.Length);
		for (int i = 0; i < values.Length; i++)
		{
			w.WriteVector2(ref values[i]);
		}
	}

	private static Vector2[] ReadVector2Array(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		var values = new Vector2[count];
		for (int i = 0; i < values.Length; i++)
		{
			r.ReadVector2(ref values[i]);
		}
		return values;
	}

	/// <summary>
	/// The array takes one byte per bool after the 4-byte count.
	/// </summary>
	private static void WriteBoolArray(this BinaryWriter w, bool[] values)
	{
		if (values == null)
		{
			w.Write(int.MinValue);
			return;
		}
		w.Write(values.Length);
		for (int i = 0; i < values.Length; i++)
		{
			w.Write(values[i]);
		}
	}

	private static bool[] ReadBoolArray(this BinaryReader r)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			return null;
		}
		var values = new bool[count];
		for (int i = 0; i < values.Length; i++)
		{
			values[i] = r.ReadBoolean();
		}
		return values;
	}
	#endregion

	/// <summary>
	/// Kinds are stored as their int values, which follow declaration order (Next = 0, Current = 1,
	/// Previous = 2), so reordering or inserting members changes the meaning of saved files.
	/// </summary>
	private enum PropChannelKind { Next, Current, Previous }

	/// <summary>
	/// The same applies here: Points = 0 through Mask = 4 are the on-disk kinds.
	/// </summary>
	private enum CalibrationChannelKind { Points, Position, IsActive, IsLocked, Mask }

	/// <summary>
	/// Pose = 0, BlendPose = 1 and TargetPose = 2 are the on-disk kinds.
	/// </summary>
	private enum CharacterChannelKind { Pose, BlendPose, TargetPose }

	/// <summary>
	/// One column of per-frame data. Predicate decides whether the channel is saved, Writer and
	/// Reader handle one frame each, and Kind identifies the channel in the file.
	/// </summary>
	private sealed class PropChannel
	{
		public PropChannelKind Kind;
		public Action<BinaryWriter, PropFrame> Writer;
		public Action<BinaryReader, PropFrame> Reader;
		public Func<PropFrame, bool> Predicate;
	}

	private sealed class CalibrationChannel
	{
		public CalibrationChannelKind Kind;
		public Action<BinaryWriter, CalibrationFrame> Writer;
		public Action<BinaryReader, CalibrationFrame> Reader;
		public Func<CalibrationFrame, bool> Predicate;
	}

	private sealed class CharacterChannel
	{
		public CharacterChannelKind Kind;
		public Action<BinaryWriter, AnimationFrame> Writer;
		public Action<BinaryReader, AnimationFrame> Reader;
		public Func<AnimationFrame, bool> Predicate;
	}
}
