/// <summary>
/// Extends a pose retargeter with four extra optimisation parameters for shirt length and hip, bust
/// and waist size on a cloned clothing preset. It also adds cost penalties that push parameters
/// back into range.
/// </summary>
public sealed class ShirtFitModel : PoseRetargeter {
  public override int GetParameterCount() {
    return base.GetParameterCount() + 4;
  }

  public override int MaxIterations() {
    return 200;
  }

  protected override void Initialize(CharacterModel model) {
    Source = new PoseTracker(model.Character3D, 0.1, 0.1, 0.1);

    model.Character3DVisualizer.Skin.SetRendering(true);
  }

  public override void ApplyParameters(double[] x, AnimationFrame frame) {
    base.ApplyParameters(x, frame);

    // Cloning on every call keeps per-frame edits off the shared preset.
    frame.appearance = ClothingPresets.huy.Clone();

    frame.appearance.ShirtLength = (float)x[base.GetParameterCount()];
    frame.appearance.HipsSize = (float)x[base.GetParameterCount() + 1];
    frame.appearance.BustSize = (float)x[base.GetParameterCount() + 2];
    frame.appearance.WaistSize = (float)x[base.GetParameterCount() + 3];
  }

  protected override double ExtraCost(double[] x) {
    double cost = base.ExtraCost(x);
    // x[3] is penalised outside [0,1]: 1.5 adds 1.5, and -0.2 adds 1.2.
    double s = x[3];
    if (s > 1) {
      cost += s;
    }
    if (s < 0) {
      cost += -s + 1.0;
    }

    // Every parameter from index 4 up, including the four appended ones, is penalised outside
    // [-0.1,0.1]. For example, 0.3 adds 3 and -0.3 adds 4.
    for (int i = 4; i < this.GetParameterCount(); ++i) {
      double si = x[i];
      if (si > 0.1) {
        cost += si * 10;
      }
      if (si < -0.1) {
        cost += -si * 10 + 1.0;
      }
    }

    return cost;
  }
}
