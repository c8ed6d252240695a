/*
 * Builds a relative path from a directory to a target by comparing their separator-split segments
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace cytaRia {
	class PathUtils {
		public static string RelativePathTo(string fromDirectory, string toPath) {
			if (fromDirectory == null) throw new ArgumentNullException("fromDirectory");
			if (toPath == null) throw new ArgumentNullException("toPath");

			bool isRooted = Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath);

			if (isRooted) {
				// When both paths are rooted on different roots, no relative path exists and the
				// target comes back unchanged.
				bool isDifferentRoot = string.Compare(Path.GetPathRoot(fromDirectory),
					Path.GetPathRoot(toPath), true) != 0;

				if (isDifferentRoot) return toPath;
			}

			var relativePath = new List<string>();
			// Only DirectorySeparatorChar splits segments.
			var fromDirectories = fromDirectory.Split(Path.DirectorySeparatorChar);

			var toDirectories = toPath.Split(Path.DirectorySeparatorChar);

			int length = Math.Min(fromDirectories.Length, toDirectories.Length);

			int lastCommonRoot = -1;

			// find common root
			for (int x = 0; x < length; x++) {
				if (String.Compare(fromDirectories[x], toDirectories[x], true) != 0) break;
				lastCommonRoot = x;
			}
			// With no shared first segment the target is returned as given.
			if (lastCommonRoot == -1) return toPath;

			// add relative folders in from path
			for (int x = lastCommonRoot + 1; x < fromDirectories.Length; x++)
				if (fromDirectories[x].Length > 0) relativePath.Add("..");

			// add to folders to path
			for (int x = lastCommonRoot + 1; x < toDirectories.Length; x++)
				relativePath.Add(toDirectories[x]);

			// create relative path
			var relativeParts = new string[relativePath.Count];
			relativePath.CopyTo(relativeParts, 0);

			// Empty segments, as from a trailing separator, add no "..". On Windows, from "C:\a\b"
			// to "C:\a\c\d.txt" shares "C:" and "a", adds one "..", and gives "..\c\d.txt"; equal
			// paths give an empty string.
			string newPath = string.Join(Path.DirectorySeparatorChar.ToString(), relativeParts);

			return newPath;
		}
	}
}
