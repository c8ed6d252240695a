internal abstract class DescriptorProvider
{
  public abstract ItemKind GetDescriptor();
}

/// <summary>
/// What a descriptor describes; LimbSpec reports the default (zero) kind.
/// </summary>
internal enum ItemKind { Config = 1, ErrorValue }
