/*
 * Compares paths and rewrites one path relative to another after putting them in a common form.
 * The FileSystemInfo overloads pass FullName to the string versions. The string versions first
 * make any unrooted input absolute against the current directory.
 */
using System.Collections.Generic;

namespace System.IO
{
    public static class PathEx
    {
        public static bool EqualPath(this FileSystemInfo pathInfo, string pathEq, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase)
        {
            return EqualPath(pathInfo.FullName, pathEq, comparisonType);
        }
        public static bool EqualPath(this FileSystemInfo pathInfo, FileSystemInfo pathInfoEq, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase)
        {
            return EqualPath(pathInfo.FullName, pathInfoEq.FullName, comparisonType);
        }
        public static bool EqualPath(string path, string pathEq, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase)
        {
            if(!Path.IsPathRooted(path))
                path = Path.GetFullPath(path);
            if(!Path.IsPathRooted(pathEq))
                pathEq = Path.GetFullPath(pathEq);

            // On Windows, "C:/a/" and "C:\a" both become "C:\a", and a root such as "C:\" becomes
            // "C:" on both sides alike.
            path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            pathEq = pathEq.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

            return path.Equals(pathEq, comparisonType);
        }



		public static string GetRelativePath(this FileSystemInfo pathInfo, string relativeTo = null, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase)
		{
			return GetRelativePath(pathInfo.FullName, relativeTo, comparisonType);
		}
		public static string GetRelativePath(string absolutePath, string relativeTo = null, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase)
		{
			// This keeps the caller's original string, which is returned unchanged when no leading
			// segment matches, as with paths on different drives.
			string relativePath = absolutePath;

			if(!Path.IsPathRooted(absolutePath))
                absolutePath = Path.GetFullPath(absolutePath);

			if(string.IsNullOrEmpty(relativeTo))
				relativeTo = Directory.GetCurrentDirectory();

            if(!Path.IsPathRooted(relativeTo))
                relativeTo = Path.GetFullPath(relativeTo);

            // Splitting on both separators and dropping empty segments means doubled or trailing
            // separators have no effect.
            List<string> absParts = new List<string>(absolutePath.Split('\\','/'));
            List<string> rltParts = new List<string>(relativeTo.Split('\\','/'));

            while(absParts.Remove("")) ;
            while(rltParts.Remove("")) ;

            bool increase = false;

            // Whole segments are compared, so "C:\ab" and "C:\a" share only "C:".
            while(absParts.Count > 0 && rltParts.Count > 0 && absParts[0].Equals(rltParts[0], comparisonType))
            {
                absParts.RemoveAt(0);
                rltParts.RemoveAt(0);
                increase = true;
            }
            if(!increase)
                return relativePath;

            // Each leftover relativeTo segment adds one "..\". For example, C:\a\b\c against
            // C:\a\x leaves [x] and [b,c], giving "..\b\c".
            if(rltParts.Count > 0)
            {
                relativePath = "";
                for(int i = 0; i < rltParts.Count; i++)
                {
                    relativePath += "..\\";
                }
            }
            else
                relativePath = ".\\";

            if(absParts.Count > 0)
            {
                relativePath = Path.Combine(relativePath, string.Join("\\", absParts.ToArray()));
            }
            // A child path yields "b", but equal paths keep ".\".
            return relativePath.StartsWith(".\\") && relativePath.Length > 2 ? relativePath.Substring(2) : relativePath;
        }
    }
}
