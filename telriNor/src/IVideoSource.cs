/*
 * Extends a video player with the source path, a layout, and two parallel channels of video data,
 * primary and secondary. Each channel exposes frame width and height, textures, background
 * textures and item headers. Calibration backgrounds exist only on the primary channel, and
 * depth-to-color approximations are exposed on their own.
 */
using Microsoft.Xna.Framework.Graphics;

public interface IVideoSource : IVideoPlayer
{
  string Path { get; }
  telriNor.Video.VideoLayout VideoLayout { get; }
  int PrimaryVideoWidth { get; }
  int PrimaryVideoHeight { get; }
  Texture2D[] PrimaryVideoTextures { get; }
  RestorableTexture2D[] PrimaryBackgroundTextures { get; }
  RestorableTexture2D[] PrimaryCalibrationBackgroundTextures { get; }
  zalleLixVideo.Codecs.ImageLike.IImageLikeItemHeaderReadonly[] PrimaryVideoHeaders { get; }
  int SecondaryVideoWidth { get; }
  int SecondaryVideoHeight { get; }
  Texture2D[] SecondaryVideoTextures { get; }
  RestorableTexture2D[] SecondaryBackgroundTextures { get; }
  zalleLixVideo.Codecs.ImageLike.IImageLikeItemHeaderReadonly[] SecondaryVideoHeaders { get; }
  velveMex.IDepthToColorApproximation[] DepthToColorApproximations { get; }
}
