/// <summary>
/// Holds an owner node, a sequence index and a payload.
/// </summary>
internal sealed class ItemState
{
    #region Fields (3)

    /// <summary>
    /// The owner node
    /// </summary>
    private SceneNode2 ownerNode;

    /// <summary>
    /// The sequence index
    /// </summary>
    private int sequenceIndex;

    /// <summary>
    /// The payload
    /// </summary>
    private DescriptorProvider payload;

    #endregion Fields

    #region Methods (6)

    /// <summary>
    /// Gets the owner node.
    /// </summary>
    public SceneNode2 GetOwnerNode()
    {
        return ownerNode;
    }

    /// <summary>
    /// Sets the owner node.
    /// </summary>
    public void SetOwnerNode(SceneNode2 value)
    {
        // Stores any value, null included, without checks.
        ownerNode = value;
    }

    /// <summary>
    /// Gets the sequence index.
    /// </summary>
    public int GetSequenceIndex()
    {
        return sequenceIndex;
    }

    /// <summary>
    /// Sets the sequence index.
    /// </summary>
    public void SetSequenceIndex(int value)
    {
        // Any int is accepted, including negatives. Nothing here keeps indices unique or ordered.
        sequenceIndex = value;
    }

    /// <summary>
    /// Gets the payload.
    /// </summary>
    public DescriptorProvider GetPayload()
    {
        return payload;
    }

    /// <summary>
    /// Sets the payload.
    /// </summary>
    public void SetPayload(DescriptorProvider value)
    {
        payload = value;
    }

    #endregion Methods
}

/// <summary>
/// The node an ItemState belongs to; nothing reads more of it than its identity.
/// </summary>
internal sealed class SceneNode2 { }
