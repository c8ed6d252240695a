/*
 * Finds where a template image sits inside another image on the GPU. The constructor loads
 * template.png, packs its red channel into a Vector4 shader parameter and uploads its mean and
 * standard deviation. Process then combines the template and object textures through a second
 * effect, runs this effect's pass over that result, and reads the pass output back to find the
 * pixel with the highest value. Output keeps the combined intermediate texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

public sealed class LuminanceEffect : EffectPass2 {
    /// <summary>
    /// A second effect that combines the template and object textures before this effect's own pass
    /// runs.
    /// </summary>
    private TextureBlendEffect2 templateMatcher;
    public Texture2D Output;
    private Vector2 threshold;
    private EffectParameter edgeFilterSigma;

    public LuminanceEffect(GraphicsDevice device, SurfaceFormat depthfmt, int width, int height) : base(device, "WholeBodyShader", depthfmt, width, height) {
        this.templateMatcher = new TextureBlendEffect2(device, "KernelTemplate", SurfaceFormat.Single, width, height);
        Texture2D templateImage = PostProcessEffect.LoadTexture(device, "template.png");
        // threshold is read once here and never refreshed, so GetOffset returns the value the
        // effect held at construction.
        this.threshold = this.effect.Parameters["threshold"].GetValueVector2();
        this.edgeFilterSigma = this.effect.Parameters["edgeFilterSigma"];
        Color[] pixels = new Color[templateImage.Width * templateImage.Height];
        templateImage.GetData<Color>(pixels);
        // Four image rows share one Vector4: row r, column c goes into lane r % 4 of element (r /
        // 4) * width + c. With width 8, row 5 column 2 lands in the Y lane of element 10. The
        // array holds a quarter as many elements as there are pixels.
        Vector4[] packed = new Vector4[pixels.Length / 4];
        for( int row = 0; row < templateImage.Height; row++ ) {
            for( int column = 0; column < templateImage.Width; column++ ) {
                // Only the red channel, scaled to 0..1 by ToVector3, is used here and in the
                // statistics below.
                float value = pixels[row * templateImage.Width + column].ToVector3().X;
                int lane = row % 4;
                int index = (row / 4) * templateImage.Width + column;
                if( lane == 0 ) {
                    packed[index].X = value;
                } else if( lane == 1 ) {
                    packed[index].Y = value;
                } else if( lane == 2 ) {
                    packed[index].Z = value;
                } else if( lane == 3 ) {
                    packed[index].W = value;
                }
            }
        }
        this.effect.Parameters["templateImage"].SetValue(packed);
        float mean = 0.0f;
        for( int row = 0; row < templateImage.Height; row++ ) {
            for( int column = 0; column < templateImage.Width; column++ ) {
                mean += pixels[row * templateImage.Width + column].ToVector3().X;
            }
        }
        float count = templateImage.Width * templateImage.Height;
        mean /= count;
        float sumSquares = 0.0f;
        for( int row = 0; row < templateImage.Height; row++ ) {
            for( int column = 0; column < templateImage.Width; column++ ) {
                float deviation = pixels[row * templateImage.Width + column].ToVector3().X - mean;
                sumSquares += deviation * deviation;
            }
        }
        // This is the population standard deviation: squared deviations are divided by the pixel
        // count, not count minus one. For the two values 0 and 1, the mean is 0.5 and sigma is
        // 0.5.
        float sigma = (float)Math.Sqrt((double)(sumSquares / count));
        this.effect.Parameters["templateImageMeanValue"].SetValue(mean);
        this.effect.Parameters["templateImageSigmaValue"].SetValue(sigma);
    }

    public Vector2 GetOffset() {
        return this.threshold;
    }

    /// <summary>
    /// The tint is stored as RGB in the edgeFilterSigma parameter. Alpha is dropped on set and
    /// comes back as opaque, because the color is rebuilt from a Vector3.
    /// </summary>
    public Color GetTint() {
        return new Color(this.edgeFilterSigma.GetValueVector3());
    }

    public void SetTint(Color value) {
        this.edgeFilterSigma.SetValue(value.ToVector3());
    }

    /// <summary>
    /// Output is set to the combined texture, not to this pass's result; the returned position
    /// comes from the pass result.
    /// </summary>
    public Vector2 Process(Texture2D objectImage, Texture2D templateImage) {
        Texture2D kernel = this.templateMatcher.ApplyTextures(templateImage, objectImage);
        Texture2D negkernel = this.Apply(kernel);
        this.Output = kernel;
        return this.FindBrightestPixel(negkernel);
    }

    /// <summary>
    /// Returns the (column, row) of the largest value, scanning row by row, and ties keep the
    /// earliest pixel. The running maximum starts at 0, so an image with nothing above 0 yields (0,
    /// 0). Vector4 textures compare only the X component, and any other format is read as single
    /// floats.
    /// </summary>
    public Vector2 FindBrightestPixel(Texture2D image) {
        Vector2 res = new Vector2(0.0f, 0.0f);
        if( image.Format == SurfaceFormat.Vector4 ) {
            Vector4[] data = new Vector4[image.Width * image.Height];
            image.GetData<Vector4>(data);
            Vector4 maxcolor = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
            for( int i = 0; i < image.Height; i++ ) {
                for( int j = 0; j < image.Width; j++ ) {
                    int offset = image.Width * i + j;
                    if( data[offset].X > maxcolor.X ) {
                        maxcolor = data[offset];
                        res = new Vector2(j, i);
                    }
                }
            }
        } else {
            float[] data = new float[image.Width * image.Height];
            image.GetData<float>(data);
            float maxcolor = 0.0f;
            for( int i = 0; i < image.Height; i++ ) {
                for( int j = 0; j < image.Width; j++ ) {
                    int offset = image.Width * i + j;
                    if( data[offset] > maxcolor ) {
                        maxcolor = data[offset];
                        res = new Vector2(j, i);
                    }
                }
            }
        }
        return res;
    }
}
