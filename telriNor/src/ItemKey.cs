/*
 * Pairs a mutable integer id with an OperandType value kept as the owner; equality, hashing and
 * ToString use only the id, so two keys with equal ids but different owners compare equal and hash
 * alike.
 */
using ValueKind2 = System.Reflection.Emit.OperandType;

internal sealed class ItemKey
{
    private readonly ValueKind2 m_owner;
    private int m_id;

    public ItemKey(int id, ValueKind2 owner)
    {
        m_id = id;
        m_owner = owner;
    }

    public ValueKind2 GetOwner()
    {
        return m_owner;
    }

    public int GetId()
    {
        return m_id;
    }

    /// <summary>
    /// Changing the id changes both equality and the hash code, so a key already held in a hashed
    /// collection will no longer be found under it.
    /// </summary>
    public void SetId(int id)
    {
        m_id = id;
    }

    public override bool Equals(object obj)
    {
        if (!(obj is ItemKey))
            return false;

        return IsSameKey((ItemKey)obj);
    }

    /// <summary>
    /// other must not be null; operator == screens out nulls before it calls this.
    /// </summary>
    public bool IsSameKey(ItemKey other)
    {
        return other.m_id == m_id;
    }

    public static bool operator ==(ItemKey left, ItemKey right)
    {
        if (ReferenceEquals(left, null))
            return ReferenceEquals(right, null);
        if (ReferenceEquals(right, null))
            return false;

        return left.IsSameKey(right);
    }

    public static bool operator !=(ItemKey left, ItemKey right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        return m_id.GetHashCode();
    }

    public override string ToString()
    {
        return m_id.ToString();
    }
}
