/// <summary>
/// Holds a target state, a label and an enabled flag through getter and setter pairs, reports
/// ItemKind.ErrorValue as its descriptor, and Clone returns a shallow memberwise copy of all three.
/// </summary>
internal sealed class ConfigItem : DescriptorProvider
{
    private ItemState _target;

    public ItemState Target()
    {
        return _target;
    }

    public void SetTarget(ItemState value)
    {
        _target = value;
    }

    private string _label;

    public string Label()
    {
        return _label;
    }

    public void SetLabel(string value)
    {
        _label = value;
    }

    private bool _isEnabled;

    public bool IsEnabled()
    {
        return _isEnabled;
    }

    public void SetIsEnabled(bool value)
    {
        _isEnabled = value;
    }

    public override ItemKind GetDescriptor()
    {
        return ItemKind.ErrorValue;
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
}
