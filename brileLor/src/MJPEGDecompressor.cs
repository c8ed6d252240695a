using System;

namespace brileLor
{
	/// <summary>MJPEG decompressor producing RGB24 images.</summary>
	public class MJPEGDecompressor : IDisposable
	{
    private int lowres;
    private int image_width;
    private int image_height;
    private int row_stride;
    private int image_size;
    unsafe private sbyte* uncompressedData;
    unsafe void* pCodecCtx;
    unsafe void* pFrame;

    /// <summary>
    /// If the application needs to access decompressed data.
    /// E.g. write decompressed data to a bitmap.
    /// </summary>
    public byte[] DebugData;

    /// <summary>
    /// Initialize decompressor.
    /// </summary>
    /// <param name="w">Image width in pixels</param>
    /// <param name="h">Image height in pixels</param>
    /// <param name="lowres_factor">Only 0 is supported: no scalability implemented, as of yet.</param>
    unsafe public MJPEGDecompressor(int w, int h, int lowres_factor)
    {
        // Stored only; the decoder is always created with factor 0 whatever is passed.
        lowres = lowres_factor;
        image_width = w;
        image_height = h;

        // RGB24 uses 3 bytes per pixel: 640x480 gives 921600 bytes.
        image_size = image_width * image_height * 3;    // 24 bits per pixel

        this.uncompressedData = (sbyte*)Module1.@new((uint)image_size);  // can hold an RGB24 image

        // Managed buffer of the same size as the native output; Decompress does not fill it, so
        // callers copy into it themselves.
        DebugData = new byte[image_size];

        // Create context
        pCodecCtx = Module1.zallelix_mjpeg_init_decoder(w, h, 0);

        // Allocate video frame
        pFrame = Module1.zallelix_mjpeg_alloc_frame();
    }

    /// <summary>Method decompresses MJPEG image from the memory location pointed to by the argument.</summary>
    /// <param name="inputData">MJPEG buffer to read image from.</param>
    /// <param name="original_bytes_count">Number of bytes in the compressed buffer.</param>
    unsafe public void Decompress(IntPtr inputData, int original_bytes_count)
    {
        // inputData must hold original_bytes_count bytes of a complete MJPEG frame with the size
        // given to the constructor.
        sbyte* sdata = (sbyte*)inputData.ToPointer();

        // The decoder writes RGB24 into uncompressedData, which must hold image_size bytes; its
        // return value is not checked.
        Module1.zallelix_mjpeg_decode(
                    pCodecCtx,  // ctx
                    pFrame,     // frames
                    sdata,
                    original_bytes_count,
                    uncompressedData);
    }

    /// <summary>
    /// Return pointer to the RGB24 uncompressed image that was obtained as the result of the last invokation of Decompress() method.
    /// </summary>
    /// <seealso cref="Decompress"/>
    unsafe public IntPtr LastUncompressedFrame
    {
        // Always the same buffer, overwritten by each Decompress call, so copy it before decoding
        // again.
        get
        {
            return new IntPtr(uncompressedData);
        }
    }

    /// <summary>
    /// Width of RGB24 uncompressed image.
    /// </summary>
    public int W
    {
        get { return image_width; }
    }

    public int H
    {
        get { return image_height; }
    }

    /// <summary>
    /// Size of uncompressed image in bytes (assuming 24Bpp RGB).
    /// </summary>
    public int UncompressedImageSize
    {
        get { return image_size; }
    }



    #region IDisposable Members
    
	   ~MJPEGDecompressor() 
      { 
        DestroyContext();
	   }	

    /// <summary>
    /// Called from both Dispose and the finalizer; SuppressFinalize in Dispose keeps it to a single
    /// run after Dispose.
    /// </summary>
    protected unsafe void DestroyContext()
    {
        // Free the frame
        Module1.zallelix_mjpeg_free_frame(pFrame);

        Module1.zallelix_mjpeg_close_codec_context(pCodecCtx);
        // Close the codec

        // Free the RGB24 output buffer
        Module1.delete((void*)uncompressedData);
        uncompressedData = null;
    }

    /// <summary>
    /// Called with parameter "true" from Dispose method and
    /// with with param = "false" from the Finalizer
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Both branches do the same work, since only native handles are released.
        if (disposing)
        {
            DestroyContext();
        }
        else
        {
            DestroyContext();
        }
    }

    /// <summary>
    /// Implement IDisposable.
    /// </summary>
    public void Dispose()
    {
        // Dispose of unmanaged resources first
        Dispose(true);

        // Tell garbage collector there's no point in calling finalizer
        // since all unmanaged resources are gone already
        GC.SuppressFinalize(this);
    }

    #endregion

	}
}
