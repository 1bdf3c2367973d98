using System;
using System.Collections.Generic;

namespace Muckheim
{
    /// <summary>
    /// Recognises the folders where the normal game keeps its saves.
    /// </summary>
    internal static class SavePaths
    {
        /// <summary>The folders where the normal game keeps its own saves.</summary>
        public static readonly string[] NormalSaveFolders = { "worlds", "worlds_local", "characters", "characters_local" };

        /// <summary>Checks a path against the folders a Muckheim writer must not use.</summary>
        public static bool IsInNormalSaveFolder(string path, IEnumerable<string> roots)
        {
            // Null or empty is never inside a normal folder.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            string norm = Normalize(path);
            string full = FullDiskPath(norm);
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }
                // FullDiskPath always ends in '/', so root + folder gives root/worlds and so on.
                string rootFull = FullDiskPath(Normalize(root));
                foreach (string folder in NormalSaveFolders)
                {
                    if (IsUnder(full, rootFull + folder))
                    {
                        return true;
                    }
                }
            }

            // A Windows-looking path names a different drive letter even when it
            // is not a drive on this machine, so never compare it by folder name
            if (IsWindowsDiskPath(norm))
            {
                return false;
            }
            // Fallback for paths that match no root: a relative or '/'-rooted path matches when
            // its first segment after collapsing is a normal folder. For example,
            // "./worlds/../worlds_local/a" becomes "worlds_local/a/" and matches.
            string collapsed = Collapse(norm).TrimStart('/');
            foreach (string folder in NormalSaveFolders)
            {
                if (IsUnder(collapsed, folder))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when the path is inside Muckheim's own save folder only.</summary>
        public static bool IsInMuckheimFolder(string path, IEnumerable<string> roots, string folderName)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            string norm = Normalize(path);
            // A relative path resolves against the game's own working directory
            if (!IsWindowsDiskPath(norm) && !norm.StartsWith("/"))
            {
                return false;
            }
            string full = FullDiskPath(norm);
            bool inMuckheim = false;
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }
                if (IsUnder(full, FullDiskPath(Normalize(root)) + folderName))
                {
                    inMuckheim = true;
                }
            }
            // Both checks are needed, since a path under root/Muckheim may still fall under
            // another root's normal folder.
            return inMuckheim && !IsInNormalSaveFolder(path, roots);
        }

        private static string Normalize(string path)
        {
            return path.Replace('\\', '/');
        }

        private static bool IsWindowsDiskPath(string path)
        {
            // A drive letter such as "C:" or a UNC path starting with "//".
            return (path.Length >= 2 && path[1] == ':') || path.StartsWith("//");
        }

        /// <summary>
        /// The result always ends in '/'. Collapsing '/'-rooted paths by hand keeps them free of a
        /// drive letter on any system.
        /// </summary>
        private static string FullDiskPath(string path)
        {
            if (IsWindowsDiskPath(path))
            {
                return Normalize(System.IO.Path.GetFullPath(path)).TrimEnd('/') + "/";
            }
            // A rooted path is already absolute
            if (path.StartsWith("/"))
            {
                return Collapse(path);
            }
            string full = Normalize(System.IO.Path.GetFullPath(path));
            return IsWindowsDiskPath(full) ? full.TrimEnd('/') + "/" : Collapse(full);
        }

        /// <summary>
        /// Drops empty and "." parts, and ignores ".." above the top, so "/a/../../b" gives "/b/".
        /// No links are resolved.
        /// </summary>
        private static string Collapse(string path)
        {
            List<string> kept = new List<string>();
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0 || part == ".")
                {
                    continue;
                }
                if (part == "..")
                {
                    if (kept.Count > 0)
                    {
                        kept.RemoveAt(kept.Count - 1);
                    }
                    continue;
                }
                kept.Add(part);
            }
            return kept.Count == 0 ? "/" : "/" + string.Join("/", kept) + "/";
        }

        private static bool IsUnder(string fullPath, string folder)
        {
            if (!fullPath.EndsWith("/"))
            {
                fullPath += "/";
            }
            // The comparison ignores case and stops at a '/', so worlds does not match
            // worlds_local; the folder itself counts as inside.
            return fullPath.StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
