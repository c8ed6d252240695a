/// <summary>
/// Holds the settings of one limb entry as plain get/set pairs: a name, enabled and optional flags,
/// an array of ItemState values, and start and end indices that read -1 until set. SetLimbs keeps
/// the given array itself, so later changes by the caller show through GetLimbs. GetDescriptor
/// always returns default(ItemKind).
/// </summary>
internal sealed class LimbSpec : DescriptorProvider
{
    string name;
    bool enabled;
    bool optional;
    ItemState[] limbs;
    int startIndex = -1;
    int endIndex = -1;

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public bool IsEnabled()
    {
        return enabled;
    }

    public void SetEnabled(bool value)
    {
        enabled = value;
    }

    public bool IsOptional()
    {
        return optional;
    }

    public void SetOptional(bool value)
    {
        optional = value;
    }

    public ItemState[] GetLimbs()
    {
        return limbs;
    }

    public void SetLimbs(ItemState[] value)
    {
        limbs = value;
    }

    public int GetStartIndex()
    {
        return startIndex;
    }

    public void SetStartIndex(int value)
    {
        startIndex = value;
    }

    public int GetEndIndex()
    {
        return endIndex;
    }

    public void SetEndIndex(int value)
    {
        endIndex = value;
    }

    public override ItemKind GetDescriptor()
    {
        return default(ItemKind);
    }

    public LimbSpec()
    {
    }
}
