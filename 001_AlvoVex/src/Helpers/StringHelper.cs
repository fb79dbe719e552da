/*
 * Finds the part of a path that follows the first occurrence of the "OEBPS" folder name; paths
 * without it give an empty string.
 */
using System;

namespace AlvoVex.Helpers
{
    public static class StringHelper
    {
        #region Constants

        static readonly string OepbsString = "OEBPS";

        #endregion

        #region methods
        public static string GetPathForOebpsResource(string originalPath)
        {
            string result = string.Empty;
            if (IsOebpsResource(originalPath))
            {
                // Skips past the marker itself: "book/OEBPS/images/a.png" gives "/images/a.png".
                // The match is case-sensitive.
                int indexOf = originalPath.IndexOf(OepbsString, 0) + OepbsString.Length;
                result = originalPath.Substring(indexOf);
            }

            return result;
        }

        public static bool IsOebpsResource(string originalPath)
        {
            return originalPath.Contains(OepbsString);
        }
        #endregion
    }
}
