internal abstract class DescriptorProvider
{
  public abstract ItemKind GetDescriptor();
}
