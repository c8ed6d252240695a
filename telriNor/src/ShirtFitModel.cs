public sealed class ShirtFitModel : PoseRetargeter {
  public override int GetParameterCount() {
    // Four appearance parameters follow the base ones: shirt length, hips, bust, waist.
    return base.GetParameterCount() + 4;
  }

  public override int MaxIterations() {
    return 200;
  }

  protected override void Initialize(CharacterModel record) {
    Source = new PoseTracker(record.Character3D, 0.1, 0.1, 0.1);

    record.Character3DVisualizer.Skin.SetRendering(true);
  }

  public override void ApplyParameters(double[] x, AnimationFrame character) {
    base.ApplyParameters(x, character);

    // Appearance is rebuilt from the preset on every call, so no values carry over between
    // iterations.
    character.appearance = ClothingPresets.huy.Clone();

    character.appearance.ShirtLength = (float)x[base.GetParameterCount()];
    character.appearance.HipsSize = (float)x[base.GetParameterCount() + 1];
    character.appearance.BustSize = (float)x[base.GetParameterCount() + 2];
    character.appearance.WaistSize = (float)x[base.GetParameterCount() + 3];
  }

  protected override double ExtraCost(double[] x) {
    double num = base.ExtraCost(x);
    // x[3] outside [0, 1] adds cost, with one extra unit below 0. For example, 1.5 adds 1.5 and
    // -0.2 adds 1.2.
    double s = x[3];
    if (s > 1) {
      num += s;
    }
    if (s < 0) {
      num += -s + 1.0;
    }

    // Entries from index 4 on are penalised tenfold outside ±0.1. For example, 0.3 adds 3 and -0.3
    // adds 4.
    for (int i = 4; i < this.GetParameterCount(); ++i) {
      double si = x[i];
      if (si > 0.1) {
        num += si * 10;
      }
      if (si < -0.1) {
        num += -si * 10 + 1.0;
      }
    }

    return num;
  }
}
