/*
 * Declares Video for Windows calls from avifil32.dll, plus mmioStringToFOURCCA from winmm.dll,
 * along with the fixed-layout structures those calls read and write and helpers that turn
 * four-character codes into integers and back. The code keeps no state between calls, apart from
 * the public ReadBufferSize field. Callers set the order themselves: AVIFileInit first, then open
 * or create files and streams, read or write samples, release every stream and file, and call
 * AVIFileExit last. Structs go by ref so native code fills them in place. Several calls take a
 * size argument that must equal the byte size of the struct passed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class AviNative
{
    public static int ReadBufferSize = 1024;
    /// <summary>
    /// Must come before any other AVIFile call. Pair it with AVIFileExit once every file and stream
    /// has been released.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static void AVIFileInit();

    /// <summary>
    /// p0 receives the file handle and p1 is the path. p2 holds the OF_ open-mode flags, and p3 is
    /// the handler CLSID pointer, where 0 passes null so the handler is chosen from the file
    /// extension.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileOpen(ref int p0, string p1, int p2, int p3);

    /// <summary>
    /// p2 is the stream type code (0 for any type, or one of the StreamKind fields below) and p3 is
    /// the index among streams of that type.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileGetStream(int p0, out IntPtr p1, int p2, int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamStart(int p0);
    /// <summary>
    /// AVIStreamStart and AVIStreamLength both return sample numbers, so the stream covers samples
    /// from the start up to start plus length.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamLength(int p0);
    /// <summary>
    /// p2 must equal the byte size of the StreamInfo passed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamInfo(IntPtr p0, ref StreamInfo p1, int p2);

    /// <summary>
    /// The return is a frame-reader handle, and zero means failure. That handle is what
    /// AVIStreamGetFrame takes, and it must be closed with AVIStreamGetFrameClose.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrameOpen(IntPtr p0, ref VideoFormat2 p1);

    /// <summary>
    /// Returns a pointer to a packed DIB for sample p1: a bitmap header followed by pixels. The
    /// memory belongs to the frame reader and is only valid until the next call or the close.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrame(int p0, int p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileCreateStream(int p0, out IntPtr p1, ref StreamInfo p2);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int CreateEditableStream(ref IntPtr p0, IntPtr p1);

    /// <summary>
    /// p1 and p2 give the start and length. Native code may adjust them, and p3 receives a new
    /// stream holding the segment that was cut or copied.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamCut(IntPtr p0, ref int p1, ref int p2, ref IntPtr p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamCopy(IntPtr p0, ref int p1, ref int p2, ref IntPtr p3);

    /// <summary>
    /// p1 and p2 are the insert position and length (updated on return). p3 is the source stream,
    /// and p4 and p5 are the start and length to take from it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamPaste(IntPtr p0, ref int p1, ref int p2, IntPtr p3, int p4, int p5);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamSetInfo(IntPtr p0, ref StreamInfo p1, int p2);

    /// <summary>
    /// p1 is the stream count. p2 must refer to the first of that many consecutive stream pointers,
    /// such as element 0 of an IntPtr array.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIMakeFileFromStreams(ref IntPtr p0, int p1, ref IntPtr p2);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamSetFormat(IntPtr p0, int p1, ref VideoFormat2 p2, int p3);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamSetFormat(IntPtr p0, int p1, ref AudioFormat p2, int p3);

    /// <summary>
    /// p3 holds the buffer size on entry and the size actually needed on return. The overload with
    /// an int p2 allows passing 0 to query that size without a buffer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, ref VideoFormat2 p2, ref int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, int p2, ref int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, ref AudioFormat p2, ref int p3);

    /// <summary>
    /// p1 is the start sample, p2 the sample count, and p3 and p4 the buffer and its byte size. p5
    /// holds flags such as the key-frame flag, and p6 and p7 are pointers for written counts, where
    /// passing 0 skips them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamWrite(IntPtr p0, int p1, int p2, IntPtr p3, int p4, int p5, int p6, int p7);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrameClose(int p0);

    /// <summary>
    /// Streams and files are reference counted, and each release returns the remaining count.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamRelease(IntPtr p0);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileRelease(int p0);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static void AVIFileExit();
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIMakeCompressedStream(out IntPtr p0, IntPtr p1, ref CompressionOptions p2, int p3);

    /// <summary>
    /// Shows the compression dialog and returns true when the user accepts. Since
    /// PackedCompressionOptions is a class, passing it by ref hands native code a pointer to a
    /// pointer to the options.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static bool AVISaveOptions(IntPtr p0, uint p1, int p2, ref IntPtr p3, ref PackedCompressionOptions p4);

    /// <summary>
    /// Frees the format and parameter buffers the dialog allocated into the options, so it must
    /// follow a successful AVISaveOptions before those pointers are discarded.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static long AVISaveOptionsFree(int p0, ref PackedCompressionOptions p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileInfo(int p0, ref FileInfo p1, int p2);
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    public extern static int mmioStringToFOURCCA(string p0, int p1);

    /// <summary>
    /// p1 and p2 are the start sample and sample count, and p3 and p4 the buffer and its size. With
    /// p3 zero, the call only reports the sizes through the p5 and p6 pointers.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamRead(IntPtr p0, int p1, int p2, IntPtr p3, int p4, int p5, int p6);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVISaveV(string p0, short p1, short p2, short p3, ref IntPtr p4, ref PackedCompressionOptions p5);

    /// <summary>
    /// These are computed once when the class loads and are compared against StreamInfo.Type or
    /// passed as a stream type code.
    /// </summary>
    public static readonly int VideoStreamKind = MakeFourCc('v', 'i', 'd', 's');
    public static readonly int AudioStreamKind = MakeFourCc('a', 'u', 'd', 's');
    public static readonly int MidiStreamKind = MakeFourCc('m', 'i', 'd', 's');
    public static readonly int TextStreamKind = MakeFourCc('t', 'x', 't', 's');
    /// <summary>
    /// Packs four characters little-endian, with the first character in the lowest byte. For
    /// example, 'v','i','d','s' becomes 0x73646976. The byte cast keeps only the low 8 bits of each
    /// char.
    /// </summary>
    public static int MakeFourCc(char first, char second, char third, char fourth)
    {
        return (byte)first | (byte)second << 8 | (byte)third << 16 | (byte)fourth << 24;
    }

    /// <summary>
    /// Sequential layout with Pack = 1 fixes the field order and offsets seen by native code.
    /// Fields must not be reordered or added.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public sealed class PackedCompressionOptions
    {
        public uint FccType;
        public uint FccHandler;
        public uint KeyFrameEvery;
        public uint Quality;
        public uint BytesPerSecond;
        public uint Flags;
        public IntPtr Format;
        public uint FormatSize;
        public IntPtr Parameters;
        public uint ParametersSize;
        public uint InterleaveEvery;
        /// <summary>
        /// Copies field by field into the struct form, so both types must keep the same fields.
        /// </summary>
        public CompressionOptions ToCompressionOptions()
        {
            CompressionOptions options;
            options = default(CompressionOptions);
            options.FccType = FccType;
            options.FccHandler = FccHandler;
            options.KeyFrameEvery = KeyFrameEvery;
            options.Quality = Quality;
            options.BytesPerSecond = BytesPerSecond;
            options.Flags = Flags;
            // Only the pointer values are copied. The format and parameter buffers stay shared
            // with this object, so they must be freed once only.
            options.Format = Format;
            options.FormatSize = FormatSize;
            options.Parameters = Parameters;
            options.ParametersSize = ParametersSize;
            options.InterleaveEvery = InterleaveEvery;
            return options;
        }
    }

    /// <summary>
    /// Inverse of MakeFourCc. Byte 0 becomes the first character.
    /// </summary>
    public static string FourCcToText(uint code)
    {
        char[] chars = new char[4];
        chars[0] = (char)(byte)code;
        chars[1] = (char)(byte)(code >> 8);
        chars[2] = (char)(byte)(code >> 16);
        chars[3] = (char)(byte)(code >> 24);
        return new string(chars);
    }

    /// <summary>
    /// Laid out with natural alignment, each field already falls on its own size boundary, at
    /// offsets 0, 2, 4, 8, 12, 14 and 16.
    /// </summary>
    public struct AudioFormat
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSecond;
        public int BytesPerSecond;
        public short BlockAlign;
        public short BitsPerSample;
        public short ExtraSize;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct VideoFormat2
    {
        /// <summary>
        /// Must hold the byte size of this struct, 40: nine 4-byte fields and two 2-byte ones.
        /// Native code reads this value to learn which header form it was given.
        /// </summary>
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ColorsUsed;
        public int ColorsImportant;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FrameRect
    {
        public uint Left;
        public uint Top;
        public uint Right;
        public uint Bottom;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FormatHeader
    {
        /// <summary>
        /// With Pack = 1 the fields sit at offsets 0, 2, 6, 8 and 10, 14 bytes in all, with no
        /// padding after Kind.
        /// </summary>
        public short Kind;
        public int Length;
        public short Extra;
        public short Reserved;
        public int Count;
    }

    /// <summary>
    /// Field order and sizes must match the native stream header exactly. Name marshals as 64
    /// UTF-16 units (128 bytes).
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct StreamInfo
    {
        public int Type;
        public int Handler;
        public int Flags;
        public int Capabilities;
        public short Priority;
        public short Language;
        public int InitialFrames;
        public int Scale;
        public int Rate;
        public int Start;
        public int Length;
        public int SuggestedBufferSize;
        public int Quality;
        public int SampleSize;
        public FrameRect Frame;
        public int EditCount;
        public int FormatChangeCount;
        /// <summary>
        /// The array must have exactly 64 elements when the struct is marshalled, or marshalling
        /// throws. With it, the struct totals 76 bytes of numbers plus 128 of name, 204 in all.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        public ushort[] Name;
    }

    /// <summary>
    /// The same fields as PackedCompressionOptions, as a value type. Its size depends on the
    /// process, since the two IntPtr fields take 4 or 8 bytes: 44 bytes in a 32-bit process, 52 in
    /// a 64-bit one.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct CompressionOptions
    {
        public uint FccType;
        public uint FccHandler;
        public uint KeyFrameEvery;
        public uint Quality;
        public uint BytesPerSecond;
        public uint Flags;
        public IntPtr Format;
        public uint FormatSize;
        public IntPtr Parameters;
        public uint ParametersSize;
        public uint InterleaveEvery;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FileInfo
    {
        /// <summary>
        /// AVIFileInfo fills these in place, and its p2 argument must equal the marshalled size of
        /// this struct.
        /// </summary>
        public int MaxBytesPerSecond;
        public int PaddingGranularity;
        public int Flags;
        public int Capabilities;
        public int StreamCount;
        public int SuggestedBufferSize;
        public int Width;
        public int Height;
        public int Scale;
        public int Rate;
        public int Length;
        /// <summary>
        /// Marshalled as a fixed array of 64 elements, so the managed array must have exactly that
        /// length when passed in.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] FileType;
    }
}
