/// <summary>
/// One shared, zero-length array for each element type T.
/// </summary>
internal static class EmptyArray<T>
{
    public static readonly T[] Value = new T[0];
}
