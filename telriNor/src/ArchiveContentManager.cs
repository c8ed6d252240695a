/*
 * Content manager that opens each asset through ResourceStreamLoader, using the asset name with a
 * StringLookup string appended as the resource key.
 */
#pragma warning disable 1591


public sealed class ArchiveContentManager : Microsoft.Xna.Framework.Content.ContentManager
{
    public ArchiveContentManager(System.IServiceProvider services) : base(services) { }

    protected override System.IO.Stream OpenStream(string assetName)
    {
        string name = assetName;

        return ResourceStreamLoader.OpenResource(name + StringLookup.LoadString(-1634253346));
    }
}
