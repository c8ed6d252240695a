#define DEBUG
using System;
using System.Diagnostics;

namespace brileLor
{
    /// <summary>
    /// An interface class for encapsulating unmanaged MJPEG compression codec classes.
    /// </summary>
    public class MJPEGCompressor : IDisposable
    {
        private int image_width;
        private int image_height;
        private int yuyv422_image_size;
        private int yuv420p_image_size;
        private int max_compressed_size;
        private int last_compressed_size;
        unsafe private sbyte* input_buffer;
        unsafe private sbyte* yuv420p_buffer;
        unsafe private sbyte* compressedData;
        unsafe private void* pCodecCtx;
        unsafe private void* pFrame;

        private int actualMaxCompressedFrameSizeInBytes;
        private int totalCompressedFramesCount;
        private int totalCompressedSizeInBytes;


        /// <summary>
        /// Convenience method that converts YUYV 422 to I420(YUV 420P) and does nothing else
        /// </summary>
        unsafe static public void YUYV422toI420(IntPtr src, IntPtr dst, int width, int height)
        {
            Module1.zallelix_yuyv422_to_yuv420p(src.ToPointer(), dst.ToPointer(), width, height);
        }

        /// <summary>
        /// Convenience method that RGB24 to I420(YUV 420P) and does nothing else
        /// </summary>
        unsafe static public void RGB24toI420(IntPtr src, IntPtr dst, int width, int height)
        {
            Module1.zallelix_rgb24_to_yuvj420p(src.ToPointer(), dst.ToPointer(), width, height);
        }

        /// <summary>
        /// Convenience method that converts I420(YUV 420P) to packed YUV with 3 bytes per pixel
        /// at half the width and half the height, and does nothing else
        /// </summary>
        unsafe static public void I420toYUV(IntPtr src, IntPtr dst, int width, int height)
        {
            // for YUV 420p, src points to
            // [YYYY]   [width*height px] [byte]
            // [UUUU]   [width*height/4 px] [byte]
            // [VVVV]   [width*height/4 px] [byte]

            unsafe
            {
                int n;
                // With a step of 1 the output is one 3-byte sample per 2x2 pixel block, taken from
                // the top-left Y of that block.
                int w0 = 1;

                int buffrm_w0, buffrm_h0, stepY_w01;

                int half_width = width / 2;

                int half_height = height / 2;

                buffrm_w0 = half_width / w0;
                buffrm_h0 = half_height / w0;

                // Total I420 input size in bytes; for 640x480 that is 307200 + 76800 + 76800 =
                // 460800, checked below against the final V cursor.
                int src_size = height * width + half_height * half_width + half_height * half_width;

                // Two Y bytes per output pixel, because only every second Y sample in a row is
                // used.
                stepY_w01 = w0 * 2;

                n = 0;
                var dst_yuv24 = (sbyte*)dst.ToPointer();
                var src_y420p = (sbyte*)src.ToPointer();
                var src_u420p = src_y420p + width * height;
                var src_v420p = src_u420p + half_width * half_height;

                // src+w*h: after Y plane
                // src+w*h+w*h/4: after U plane
                // src+w*h+w*h/4+w*h/4: after V plane

                for (n = 0; n < buffrm_h0; n++)
                {
                    // end of the current output row
                    var cur_dst = dst_yuv24 + buffrm_w0 * 3;

                    // Each pass writes one Y, U, V triple, so a row of half_width output pixels is
                    // half_width * 3 bytes, e.g. 960 bytes for a 640-wide source.
                    while (dst_yuv24 < cur_dst)
                    {
                        // Y first, then U, then V, pixel by pixel to be written
                        (*dst_yuv24) = (*src_y420p);  // Y output
                        src_y420p += stepY_w01; // Y input cursor
                        dst_yuv24++;
                        (*dst_yuv24) = (*src_u420p);  // UV output
                        src_u420p += w0;    // U input cursor
                        dst_yuv24++;
                        (*dst_yuv24) = (*src_v420p);  // UV output
                        src_v420p += w0;    // V input cursor
                        dst_yuv24++;
                    }

                    // The pointer already equals cur_dst here; assigning it keeps the row start
                    // explicit for the next pass.
                    dst_yuv24 = cur_dst;
                    // After one row the Y cursor has moved width bytes; skipping another width
                    // drops every odd Y row, so each output row advances two source rows.
                    src_y420p += width;    // skip the next Y row
                }


                sbyte* lastsrc = (sbyte*)src.ToPointer() + src_size;
                // The V cursor must end exactly at the end of the I420 buffer; with odd dimensions
                // the halved sizes would not line up.
                Debug.Assert(src_v420p == lastsrc);

                int dst_size = buffrm_w0 * buffrm_h0 * 3;
                sbyte* lastDst = (sbyte*)dst.ToPointer() + dst_size;
                // Output size is (width/2) * (height/2) * 3, e.g. 320 * 240 * 3 = 230400 for
                // 640x480.
                Debug.Assert(dst_yuv24 == lastDst);
            }
        }



        /// <summary>
        /// Ctor initializes MJPEG compressor with certain video properties.
        /// </summary>
        /// <param name="w">Video width in pixels.</param>
        /// <param name="h">Video heigh in pixels.</param>
        /// <param name="qmax">Maximum quantizer passed to the encoder.</param>
        unsafe public MJPEGCompressor(int w, int h, int qmax)
        {
            Debug.Assert(w > 0);
            Debug.Assert(h > 0);
            // Even dimensions are required because both YUYV and I420 pair samples horizontally
            // and I420 also pairs rows.
            Debug.Assert(w % 2 == 0);
            Debug.Assert(h % 2 == 0);
            this.image_width = w;
            this.image_height = h;

            // YUYV carries 2 bytes per pixel: 640x480 gives 614400 bytes.
            yuyv422_image_size = this.image_width * this.image_height * 2;
            // I420 is a full Y plane plus two quarter-size chroma planes, 1.5 bytes per pixel:
            // 640x480 gives 460800 bytes.
            yuv420p_image_size = this.image_width * this.image_height + this.image_width * this.image_height / 2;

            this.yuv420p_buffer = (sbyte*)Module1.@new((uint)yuv420p_image_size);

            // assume 1, 2 or 4 byte per pixel this.image_width * this.image_height * 4 is actually large
            max_compressed_size = yuyv422_image_size;

            // The output buffer is at least 1 MiB, so for 640x480 YUYV (614400 bytes) the floor is
            // what is used.
            const int MIN_COMPRESSED_SIZE = 1 * 1024 * 1024;    // heuristic sufficient for 640*480 YUYV
            if (max_compressed_size < MIN_COMPRESSED_SIZE)
                max_compressed_size = MIN_COMPRESSED_SIZE;
            
            this.compressedData = (sbyte*)Module1.@new((uint)max_compressed_size);
            last_compressed_size = 0;

            // create context
            pCodecCtx = Module1.zallelix_mjpeg_init_encoder_yuv420p(w, h, qmax);

            // allocate frame
            pFrame = Module1.zallelix_mjpeg_alloc_frame();

            actualMaxCompressedFrameSizeInBytes = 0;
            totalCompressedFramesCount = 0;
            totalCompressedSizeInBytes = 0;
        }

        /// <summary>
        /// Compresses YUYV422 image into MJPEG using unmanaged network of codecs
        /// </summary>
        /// <param name="inputData">YUV422 formated input data of VideoWidth by VideoHeight size in pixels</param>
        unsafe public void CompressYUYV422(IntPtr inputData)
        {
            // The caller's buffer is only read during this call; the pointer is kept but not owned
            // or freed here.
            input_buffer = (sbyte*)inputData.ToPointer();
            //
            Module1.zallelix_yuyv422_to_yuv420p (input_buffer, yuv420p_buffer, this.image_width, this.image_height);
            //
            IntPtr ptr = new IntPtr(yuv420p_buffer);
            // The converted frame in yuv420p_buffer is reused on every call, so calls on one
            // instance must not overlap.
            CompressI420(ptr);
        }

        unsafe public void CompressI420(IntPtr inputData)
        {
            // Must point to at least yuv420p_image_size bytes of I420 data matching W and H.
            input_buffer = (sbyte*)inputData.ToPointer();
            // The encoder writes at most max_compressed_size bytes into compressedData and returns
            // the byte count used.
            last_compressed_size =
                Module1.zallelix_mjpeg_encode_yuv420p(pCodecCtx, pFrame, input_buffer, max_compressed_size, compressedData);
            //
            // After calling this function you can get to resulting compressed data via
            //  LastCompressedFrame and LastCompressedFrameSize
            //

            actualMaxCompressedFrameSizeInBytes = Math.Max(last_compressed_size, actualMaxCompressedFrameSizeInBytes);
            totalCompressedFramesCount++;
            // The total is an int; summing many large frames can overflow it.
            totalCompressedSizeInBytes += last_compressed_size;
        }
        
        /// <summary>
        /// Points into a buffer reused by every compression, so the data must be copied before the
        /// next Compress call.
        /// </summary>
        unsafe public IntPtr LastCompressedFrame
        {
            get
            {
                return new IntPtr(compressedData);
            }
        }
        
        public int LastCompressedFrameSize
        {
            get { return last_compressed_size; }
        }

        public int W
        {
            get { return this.image_width; }
        }

        public int H
        {
            get { return this.image_height; }
        }

        public int ActualMaxCompressedFrameSizeInBytes 
        { 
            get 
            { 
                return actualMaxCompressedFrameSizeInBytes; 
            } 
        }

        public double ActualMaxCompressedFrameSizeInMegaBytes 
        { 
            get 
            {
                return ActualMaxCompressedFrameSizeInBytes / (1024.0 * 1024.0);
            } 
        }

        public double AvarageCompressedFrameSizeInMegaBytes 
        { 
            get 
            {
                // Before any frame is compressed the count is zero, and the division gives NaN.
                double result = (double)totalCompressedSizeInBytes / totalCompressedFramesCount;
                result /= (1024.0 * 1024.0);
                return result;
            }
        }


        #region IDisposable Members

        ~MJPEGCompressor()
        {
            DestroyContext();
        }

        /// <summary>
        /// Releases the codec frame and context, and the data buffers allocated with new.
        /// </summary>
        protected unsafe void DestroyContext()
        {
            // Free the frame
            Module1.zallelix_mjpeg_free_frame(pFrame);

            Module1.zallelix_mjpeg_close_codec_context(pCodecCtx);
            // Close the codec

            // Free the native buffers
            Module1.delete((void*)yuv420p_buffer);
            yuv420p_buffer = null;
            Module1.delete((void*)compressedData);
            compressedData = null;
        }


        /// <summary>
        /// Called with parameter "true" from Dispose method and
        /// with with param = "false" from the Finalizer
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Both branches do the same work: only native handles are released, so nothing depends
            // on disposing.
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
