using System;
using System.Collections.Generic;

/// <summary>
/// Provides an implementation of a tuple of two items.
/// </summary>
internal sealed class Pair<T0, T1>
{
    #region Fields (2)

    /// <summary>
    /// The value of the first item
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 first;

    /// <summary>
    /// The value of the second item
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 second;

    #endregion Fields

    #region Constructors (1)

    /// <summary>
    /// Initializes a new instance of the Pair class to the specified values.
    /// </summary>
    /// <param name="first">The value of the first item.</param>
    /// <param name="second">The value of the second item.</param>
    [System.Diagnostics.DebuggerHidden]
    public Pair(T0 first, T1 second)
    {
        // The fields are readonly, so the pair itself never changes. Mutable items can still
        // change, and that alters Equals and GetHashCode.
        this.first = first;
        this.second = second;
    }

    #endregion Constructors

    #region Methods (5)

    /// <summary>
    /// Gets the value of the first item in the tuple.
    /// </summary>
    public T0 GetFirst()
    {
        return first;
    }

    /// <summary>
    /// Gets the value of the second item in the tuple.
    /// </summary>
    public T1 GetSecond()
    {
        return second;
    }

    /// <summary>
    /// Indicates whether the object is equal to this tuple.
    /// </summary>
    /// <param name="obj">The object to test.</param>
    /// <returns>
    /// True if the object is a Pair and its values are equal to the values in
    /// this tuple, false otherwise.
    /// </returns>
    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        Pair<T0, T1> other = obj as Pair<T0, T1>;
        // A null argument, another type, or a Pair with other type arguments is never equal.
        if (other == null)
            return false;
        // The default comparers treat two null items as equal.
        return EqualityComparer<T0>.Default.Equals(this.first, other.first) &&
               EqualityComparer<T1>.Default.Equals(this.second, other.second);
    }

    /// <summary>
    /// Returns the hash code for this tuple.
    /// </summary>
    /// <returns>A 32-bit integer hash code.</returns>
    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode() {
        int q = -1447168657;
        // Multiply-and-add makes order matter, so (a, b) and (b, a) usually hash differently.
        // Overflow wraps in the default unchecked context, and a null item contributes 0.
        q = -1521134295 * q + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(first);
        q = -1521134295 * q + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(second);
        return q;
    }

    /// <summary>
    /// Returns a string representation of this tuple's values.
    /// </summary>
    /// <returns>A string representation of this tuple's values.</returns>
    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        System.Text.StringBuilder s = new System.Text.StringBuilder(StringLookup.LoadString(-1634220766));
        // A null item appends nothing.
        s.Append(first);
        s.Append(StringLookup.LoadString(-1634220740));
        s.Append(second);
        s.Append(StringLookup.LoadString(-1634220777));
        return s.ToString();
    }

    #endregion Methods
}
