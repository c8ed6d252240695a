using telriNor;
using telriNor.IO;
using telriNor.MotionCapture;
using telriNor.Skeletal3D;
using telriNor.SkinnedAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Controls;


internal sealed class CharacterDataSourceFactory : CameraCalibrationStep {
  /// <summary>
  /// Builds the calibration problem from this step's project, graphics device and camera indices.
  /// </summary>
  protected override CalibrationProblem __n8624c8deecf2aef6f73d1066() {
    return new ProjectSurface(this.project, this.host.GraphicsDevice, this.cameraIndices);
  }
}
