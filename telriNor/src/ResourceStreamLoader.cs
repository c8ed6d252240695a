/*
 * Opens a resource built into this assembly by forming a relative pack URI from a path and
 * returning the stream Application.GetResourceStream gives for it.
 */
using System;
using System.IO;
using System.Windows;

internal static class ResourceStreamLoader
{
    public static Stream OpenResource(string relativePath)
    {
        var assemblyName = typeof(ResourceStreamLoader).Assembly.GetName().Name;

        // Pack URIs need forward slashes, e.g. "img\a.png" becomes
        // "/<assembly>;component/img/a.png".
        relativePath = relativePath.Replace('\\', '/');
        var path = "/" + assemblyName + ";component/" + relativePath;

        var uri = new Uri(path, UriKind.Relative);
        var info = Application.GetResourceStream(uri);
        return info.Stream;
    }
}
