static class TokenKinds
{
    public static MetadataTokenKind KindOf(int token)
    {
        // Keeps only the top byte: for example, 0x06000012 gives 0x06000000.
        return (MetadataTokenKind)(token & unchecked((int)0xFF000000));
    }
}

/// <summary>
/// The table part (top byte) of a metadata token; values are ECMA-335 token types.
/// </summary>
enum MetadataTokenKind { }
