/// <summary>
/// Body measurements of a figure, as factors of the skinned model's own proportions (1 keeps a
/// part as modelled). The skinner shapes the model by Reference; BodyShapeApplier scales each
/// part by a profile divided by Reference. The measured profiles are not part of this source, so
/// every profile keeps the model's proportions.
/// </summary>
internal sealed class BodyProfile
{
    public float ShoulderWidth = 1f;
    public float TorsoHeight = 1f;
    public float ChestWidth = 1f;
    public float ChestDepth = 1f;
    public float HipsWidth = 1f;
    public float HipsDepth = 1f;
    public float BellyFactor = 1f;
    public float BustFactor = 1f;
    public float ButtocksDepth = 1f;
    /// <summary>
    /// A share of the bone's height added to it, so 0 keeps it.
    /// </summary>
    public float ButtocksLift = 0f;
    public float HandLength = 1f;
    public float UpperArmScale = 1f;
    public float ForearmScale = 1f;
    public float LimbThickness = 1f;
    public float ThighLength = 1f;
    public float ShinLength = 1f;
    public float LegThickness = 1f;

    public static readonly BodyProfile Reference = new BodyProfile();
    public static readonly BodyProfile Female = new BodyProfile();
    public static readonly BodyProfile Male = new BodyProfile();
}
