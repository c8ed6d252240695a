using System;
using System.Collections.Generic;
using System.IO;

internal sealed class PathHelper
{
    #region Methods

    /// <summary>
    /// Creates a relative path from one file or folder to another.
    /// </summary>
    /// <param name="fromPath">
    /// Contains the path that defines the start of the relative path.
    /// </param>
    /// <param name="toPath">
    /// Contains the path that defines the endpoint of the relative path.
    /// </param>
    /// <returns>
    /// The relative path from the start directory to the end path or
    /// <c>toPath</c> if the paths are not related.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="fromPath"/> or <paramref name="toPath"/> is <c>null</c>.
    /// </exception>
    public static string MakeRelativePath(string fromPath, string toPath)
    {
        // fromPath is the start and toPath is the end.
        if (fromPath == null)
            throw new ArgumentNullException("strPath");

        if (toPath == null)
            throw new ArgumentNullException("strFromPath");

        // Paths on different roots cannot be related, so the end path is returned unchanged.
        bool isRooted = Path.IsPathRooted(fromPath) && Path.IsPathRooted(toPath);

        if (isRooted)
        {
            bool isDifferentRoot = string.Compare(Path.GetPathRoot(fromPath),
                Path.GetPathRoot(toPath), true) != 0;

            if (isDifferentRoot)
                return toPath;
        }

        List<string> lstRelativePath = new List<string>();
        // Only DirectorySeparatorChar splits segments, and segments are compared
        // case-insensitively.
        string[] strFromDirectories = fromPath.Split(Path.DirectorySeparatorChar);
        string[] strToDirectories = toPath.Split(Path.DirectorySeparatorChar);

        int nLenght = Math.Min(strFromDirectories.Length, strToDirectories.Length);
        int nLastCommonRoot = -1;
        int nIndex = 0;

        for (; nIndex < nLenght; nIndex++)
        {
            if (string.Compare(strFromDirectories[nIndex], strToDirectories[nIndex], true) == 0)
            {
                nLastCommonRoot = nIndex;
                continue;
            }
            break;
        }

        // With not even the first segment in common, the end path is returned unchanged.
        if (nLastCommonRoot == -1)
            return toPath;

        // Empty segments from a trailing separator add no "..". For example, "C:\a\b\" to
        // "C:\a\c\d.txt" gives "..\c\d.txt".
        for (int i = nLastCommonRoot + 1; i < strFromDirectories.Length; i++)
        {
            if (strFromDirectories[i].Length > 0)
                lstRelativePath.Add("..");
        }

        for (int i = nLastCommonRoot + 1; i < strToDirectories.Length; i++)
            lstRelativePath.Add(strToDirectories[i]);

        string[] pe = new string[lstRelativePath.Count];
        lstRelativePath.CopyTo(pe, 0);
        return string.Join(Path.DirectorySeparatorChar.ToString(), pe);
    }

    #endregion
}
