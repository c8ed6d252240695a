/// <summary>
/// Holds a count and an enabled flag.
/// </summary>
internal sealed class CounterState
{
    #region Fields (2)

    /// <summary>
    /// The count
    /// </summary>
    private int count;

    /// <summary>
    /// A value indicating whether this state is enabled.
    /// </summary>
    private bool enabled;

    #endregion Fields

    #region Methods (4)

    /// <summary>
    /// Gets the count.
    /// </summary>
    public int GetCount()
    {
        return count;
    }

    /// <summary>
    /// Sets the count.
    /// </summary>
    public void SetCount(int value)
    {
        // Any value is stored, negatives included, with no check against enabled.
        count = value;
    }

    /// <summary>
    /// Gets a value indicating whether this state is enabled.
    /// </summary>
    public bool GetEnabled()
    {
        return enabled;
    }

    /// <summary>
    /// Sets a value indicating whether this state is enabled.
    /// </summary>
    public void SetEnabled(bool value)
    {
        // Enabling or disabling leaves the count unchanged.
        enabled = value;
    }

    #endregion Methods
}
