/// <summary>
/// Provides a node holding flags, a label and a set of item states.
/// </summary>
internal sealed class ConfigNode : DescriptorProvider
{
    #region Fields (7)

    /// <summary>
    /// if the node is visible
    /// </summary>
    private bool visible;

    /// <summary>
    /// if the node is locked
    /// </summary>
    private bool locked;

    /// <summary>
    /// The root state
    /// </summary>
    private ItemState rootState;

    /// <summary>
    /// The label
    /// </summary>
    private string label;

    /// <summary>
    /// The array of child states
    /// </summary>
    private ItemState[] childStates;

    /// <summary>
    /// The array of extra states
    /// </summary>
    private ItemState[] extraStates;

    /// <summary>
    /// The active state
    /// </summary>
    private ItemState activeState;

    #endregion Fields

    #region Methods (15)

    /// <summary>
    /// Gets a value indicating whether the node is visible.
    /// </summary>
    public bool GetVisible()
    {
        return visible;
    }

    /// <summary>
    /// Sets a value indicating whether the node is visible.
    /// </summary>
    public void SetVisible(bool value)
    {
        visible = value;
    }

    /// <summary>
    /// Gets a value indicating whether the node is locked.
    /// </summary>
    public bool GetLocked()
    {
        return locked;
    }

    /// <summary>
    /// Sets a value indicating whether the node is locked.
    /// </summary>
    public void SetLocked(bool value)
    {
        // Locking is only recorded. No setter in this class checks visible or locked.
        locked = value;
    }

    /// <summary>
    /// Gets the root state.
    /// </summary>
    public ItemState GetRootState()
    {
        return rootState;
    }

    /// <summary>
    /// Sets the root state.
    /// </summary>
    public void SetRootState(ItemState value)
    {
        rootState = value;
    }

    /// <summary>
    /// Gets the label.
    /// </summary>
    public string GetLabel()
    {
        // Null until SetLabel is called.
        return label;
    }

    /// <summary>
    /// Sets the label.
    /// </summary>
    public void SetLabel(string value)
    {
        label = value;
    }

    /// <summary>
    /// Gets the child states.
    /// </summary>
    public ItemState[] GetChildStates()
    {
        // Returns the stored array itself, not a copy, so the node sees element changes made by
        // the caller.
        return childStates;
    }

    /// <summary>
    /// Sets the child states.
    /// </summary>
    public void SetChildStates(ItemState[] value)
    {
        // Keeps the caller's array reference, so later changes to that array show through here.
        childStates = value;
    }

    /// <summary>
    /// Gets the extra states.
    /// </summary>
    public ItemState[] GetExtraStates()
    {
        // Null until set, like the other state fields.
        return extraStates;
    }

    /// <summary>
    /// Sets the extra states.
    /// </summary>
    public void SetExtraStates(ItemState[] value)
    {
        extraStates = value;
    }

    /// <summary>
    /// Gets the active state.
    /// </summary>
    public ItemState GetActiveState()
    {
        return activeState;
    }

    /// <summary>
    /// Sets the active state.
    /// </summary>
    public void SetActiveState(ItemState value)
    {
        activeState = value;
    }

    /// <summary>
    /// Gets the kind of this item.
    /// </summary>
    public override ItemKind GetDescriptor()
    {
        // Always Config, whatever the fields hold.
        return ItemKind.Config;
    }

    #endregion Methods
}
