/*
 * Records raw 32-bit frames into an AVI file through AVIFile calls. The constructor opens the file
 * and creates a video stream. It wraps that stream in a compressed stream using the static codec
 * or the DefaultOptions chosen in the dialog, then declares a 32-bit input format. WriteFrameData
 * flips rows into an unmanaged buffer, and WriteFrame appends the buffer at a running index.
 * Release frees everything in reverse order. Because codec and DefaultOptions are static, SetCodec
 * or ShowCodecDialog affect every recorder constructed afterwards.
 */
using System;
using System.Runtime.InteropServices;

public sealed class VideoRecorder
{
    private IntPtr stream = IntPtr.Zero;
    private IntPtr compressedStream = IntPtr.Zero;
    private int width;
    private int height;
    private int stride;
    private int frameSize;
    private IntPtr frameBuffer;
    private int frameIndex = 0;
    private int aviFile;
    /// <summary>
    /// The static codec starts from a looked-up four-character code converted by
    /// mmioStringToFOURCCA.
    /// </summary>
    private static uint codec = (uint) AviNative.mmioStringToFOURCCA(StringLookup.LoadString(-1634254814), 0);
    private AviNative.CompressionOptions options;
    public static AviNative.PackedCompressionOptions DefaultOptions;

    public VideoRecorder(string fileName, int width, int height, TimeSpan frameDuration)
    {
        this.width = width;
        this.height = height;
        // Four bytes per pixel, e.g. 320x240 gives stride 1280 and frameSize 307200.
        this.stride = width * 4;
        this.frameSize = this.stride * height;
        // This unmanaged buffer is freed only in Release.
        this.frameBuffer = Marshal.AllocHGlobal(this.frameSize);
        AviNative.AVIFileInit();
        // 0x1001 combines the OF_WRITE and OF_CREATE flags; any nonzero result throws with the
        // code appended.
        int result = AviNative.AVIFileOpen(ref this.aviFile, fileName, 0x1001, 0);
        if (result != 0)
        {
            throw new Exception(StringLookup.LoadString(-1634254420) + result.ToString());
        }
        // Truncates to an integer, e.g. a 1/30-second duration gives 30 and any duration over one
        // second gives 0; the value goes into Scale.
        int frameRate = (int) (1.0 / frameDuration.TotalSeconds);
        AviNative.StreamInfo streamInfo = new AviNative.StreamInfo {
            Type = AviNative.VideoStreamKind,
            Handler = (int) codec,
            Flags = 0,
            Capabilities = 0,
            Priority = 0,
            Language = 0,
            InitialFrames = 1,
            Scale = frameRate,
            Rate = 0,
            Start = 0,
            Length = 0,
            SuggestedBufferSize = height * this.stride,
            Quality = -1,
            SampleSize = 0
        };
        streamInfo.Frame.Left = 0;
        streamInfo.Frame.Top = 0;
        streamInfo.Frame.Bottom = (uint) height;
        streamInfo.Frame.Right = (uint) width;
        streamInfo.EditCount = 0;
        streamInfo.FormatChangeCount = 0;
        streamInfo.Name = new ushort[0x40];
        result = AviNative.AVIFileCreateStream(this.aviFile, out this.stream, ref streamInfo);
        if (result != 0)
        {
            throw new Exception(StringLookup.LoadString(-1634254408) + result.ToString());
        }
        // Defaults: a key frame every frame and quality 0x2710 (10000).
        this.options = new AviNative.CompressionOptions {
            FccType = (uint) AviNative.VideoStreamKind,
            FccHandler = codec,
            KeyFrameEvery = 1,
            Quality = 0x2710,
            Flags = 0,
            BytesPerSecond = 0,
            Format = new IntPtr(0),
            FormatSize = 0,
            Parameters = new IntPtr(0),
            ParametersSize = 0,
            InterleaveEvery = 0
        };
        // Options accepted in the dialog replace these defaults entirely.
        if (DefaultOptions != null)
        {
            this.options = DefaultOptions.ToCompressionOptions();
        }
        result = AviNative.AVIMakeCompressedStream(out this.compressedStream, this.stream, ref this.options, 0);
        if (result != 0)
        {
            throw new Exception(StringLookup.LoadString(-1634254436) + result.ToString());
        }
        // Compression 0 with BitCount 32 declares uncompressed 32-bit input, and SizeImage matches
        // frameSize.
        AviNative.VideoFormat2 format = new AviNative.VideoFormat2 {
            Size = Marshal.SizeOf(typeof(AviNative.VideoFormat2)),
            Width = width,
            Height = height,
            Planes = 1,
            Compression = 0,
            BitCount = 0x20,
            SizeImage = this.frameSize
        };
        result = AviNative.AVIStreamSetFormat(this.compressedStream, 0, ref format, format.Size);
        if (result != 0)
        {
            throw new Exception(StringLookup.LoadString(-1634254399) + result.ToString());
        }
    }

    public int GetBufferSize()
    {
        return this.frameSize;
    }

    public static string GetCodecName()
    {
        if (DefaultOptions != null)
        {
            // Also copies the dialog's handler back into the static codec, so later recorders use
            // it.
            codec = DefaultOptions.FccHandler;
        }
        return AviNative.FourCcToText(codec);
    }

    public static void SetCodec(string fourCc)
    {
        codec = (uint) AviNative.mmioStringToFOURCCA(fourCc, 0);
    }

    public static void ShowCodecDialog(IntPtr ownerHandle)
    {
        // A temporary 320x240 recorder at 30 frames per second gives the dialog a compressed
        // stream to work on, and it is released at the end.
        VideoRecorder recorder = new VideoRecorder(StringLookup.LoadString(-1634254807), 320, 240, TimeSpan.FromSeconds(1.0 / 30.0));
        AviNative.PackedCompressionOptions options = new AviNative.PackedCompressionOptions {
            FccType = (uint) AviNative.VideoStreamKind,
            FccHandler = codec,
            Parameters = IntPtr.Zero,
            Format = IntPtr.Zero
        };
        // Accepted options are kept as DefaultOptions; rejected ones have their native allocations
        // freed.
        bool accepted = AviNative.AVISaveOptions(ownerHandle, 3, 1, ref recorder.compressedStream, ref options);
        if (accepted)
        {
            DefaultOptions = options;
        }
        else
        {
            AviNative.AVISaveOptionsFree(1, ref options);
        }
        recorder.Release();
    }

    public void CopyFrameBytes(byte[] source, IntPtr destination)
    {
        CopyFlippedRows(source, destination, this.width, this.height);
    }

    public static void CopyFlippedRows(byte[] source, IntPtr destination, int width, int height)
    {
        // Rows are copied in reverse order, e.g. with height 240 the first copy reads offset 239 *
        // rowSize; source must hold width * height * 4 bytes.
        int rowSize = width * 4;
        IntPtr ptr = destination;
        for (int i = 0; i < height; i++)
        {
            int ofs = (height - 1 - i) * rowSize;
            Marshal.Copy(source, ofs, ptr, rowSize);
            // The pointer is advanced through a 64-bit integer.
            ptr = new IntPtr(ptr.ToInt64() + rowSize);
        }
    }

    public void WriteFrameData(byte[] data)
    {
        this.CopyFrameBytes(data, this.frameBuffer);
        this.WriteFrame(this.frameBuffer);
    }

    public void WriteFrame(IntPtr frame)
    {
        // Writes one sample at frameIndex; 0x10 is the AVIIF_KEYFRAME flag, so every frame is
        // marked as a key frame.
        int result = AviNative.AVIStreamWrite(this.compressedStream, this.frameIndex, 1, frame, this.frameSize, 0x10, 0, 0);
        if (result != 0)
        {
            throw new Exception(StringLookup.LoadString(-1634254792) + result.ToString());
        }
        this.frameIndex++;
    }

    public void Release()
    {
        // The compressed stream is released before the stream it wraps, then the file and buffer;
        // AVIFileExit balances the constructor's AVIFileInit.
        AviNative.AVIStreamRelease(this.compressedStream);
        AviNative.AVIStreamRelease(this.stream);
        AviNative.AVIFileRelease(this.aviFile);
        Marshal.FreeHGlobal(this.frameBuffer);
        AviNative.AVIFileExit();
    }
}
