using System;
using System.Collections.Generic;
using System.IO;

internal sealed class PathHelper
{
    #region Methods

    /// <summary>
    /// Creates a relative path from one file or folder to another.
    /// </summary>
    /// <param name="strPath">
    /// Contains the path that defines the start of the relative path.
    /// </param>
    /// <param name="strFromPath">
    /// Contains the path that defines the endpoint of the relative path.
    /// </param>
    /// <returns>
    /// The relative path from the start directory to the end path or
    /// <c>strFromPath</c> if the paths are not related.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="strPath"/> or <paramref name="strFromPath"/> is <c>null</c>.
    /// </exception>
    public static string MakeRelativePath(string strPath, string strFromPath)
    {
        // strPath is the start and strFromPath is the end, despite the names.
        if (strPath == null)
            throw new ArgumentNullException("strPath");

        if (strFromPath == null)
            throw new ArgumentNullException("strFromPath");

        // Paths on different roots cannot be related, so the end path is returned unchanged.
        bool isRooted = Path.IsPathRooted(strPath) && Path.IsPathRooted(strFromPath);

        if (isRooted)
        {
            bool isDifferentRoot = string.Compare(Path.GetPathRoot(strPath),
                Path.GetPathRoot(strFromPath), true) != 0;

            if (isDifferentRoot)
                return strFromPath;
        }

        List<string> lstRelativePath = new List<string>();
        // Only DirectorySeparatorChar splits segments, and segments are compared
        // case-insensitively.
        string[] strFromDirectories = strPath.Split(Path.DirectorySeparatorChar);
        string[] strToDirectories = strFromPath.Split(Path.DirectorySeparatorChar);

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
            return strFromPath;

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
