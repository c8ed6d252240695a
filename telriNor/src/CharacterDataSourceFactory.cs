/*
 * Supplies a camera calibration step whose problem is a ProjectSurface built from the project, the
 * host's graphics device and the camera indices held by the base step; both constructors pass
 * their arguments to CameraCalibrationStep unchanged.
 */
using telriNor;
using telriNor.MotionCapture;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Controls;


internal sealed class CharacterDataSourceFactory : CameraCalibrationStep {
  public CharacterDataSourceFactory(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, int[] cameraIndices)
    : base(project, host, frameUpdateInterval, errorThreshold, cameraIndices) {
  }

  /// <summary>
  /// Takes a prefilterFrames flag where the other constructor takes an explicit camera index array.
  /// </summary>
  public CharacterDataSourceFactory(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, bool prefilterFrames)
    : base(project, host, frameUpdateInterval, errorThreshold, prefilterFrames) {
  }

  /// <summary>
  /// Builds the calibration problem from this step's project, graphics device and camera indices.
  /// </summary>
  protected override CalibrationProblem CreateCalibrationProblem() {
    return new ProjectSurface(this.project, this.host.GraphicsDevice, this.cameraIndices);
  }
}
