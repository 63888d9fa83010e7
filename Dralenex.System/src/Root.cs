/*
 * Holds a process-wide URL root and file-system root, set once by Initialize; every other member
 * throws InvalidOperationException until then. It converts between rooted URL paths, rooted file
 * paths and paths relative to either root.
 */
using System;
using System.IO;
using System.Web.Configuration;

namespace Dralenex.System
{
    public static class Root
    {
        /// <summary>
        /// Stored without a trailing '/'; Initialize("/") stores an empty string.
        /// </summary>
        private static string __UrlPath;

        /// <summary>
        /// Absolute and without a trailing separator, and the directory existed when Initialize
        /// ran.
        /// </summary>
        private static string __FilePath;

        private static bool __Initialized;

        public static string AppendPath(string path)
        {
            if (!__Initialized)
            {
                throw new InvalidOperationException("Root has not been initialized.");
            }

            // Paths starting with neither '/' nor the platform separator count as relative and
            // come back unchanged; an empty path throws IndexOutOfRangeException.
            if (path[0] != '/' && path[0] != Path.DirectorySeparatorChar)
            {
                return path;
            }
            
            if (path[0] == '/')
            {
                // With URL root "/app", "/x/" becomes "/app/x".
                return __Trim(__UrlPath + path);
            }
            
            return __Trim(__FilePath + path);
        }

        public static string FilePath
        {
            get
            {
                if (!__Initialized)
                {
                    throw new InvalidOperationException("Root has not been initialized.");
                }

                return __FilePath;
            }
        }

        public static string GetRelativePath(string path)
        {
            if (!__Initialized)
            {
                throw new InvalidOperationException("Root has not been initialized.");
            }

            if (path[0] == '/')
            {
                // Matching ignores case; the result keeps its leading separator, so with root
                // "/app", "/app/x/" gives "/x".
                if (path.StartsWith(__UrlPath, StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(__UrlPath.Length);
                }
            }
            else if (path.StartsWith(__FilePath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(__FilePath.Length);
            }

            // A path under neither root comes back unchanged apart from one trailing separator.
            return __Trim(path);
        }

        public static void Initialize(string urlPath, string filePath)
        {
            if (__Initialized)
            {
                throw new InvalidOperationException("Root has already been initialized.");
            }

            if (urlPath[0] != '/')
            {
                throw new ArgumentException("Path '" + urlPath + "' is not a url path.", "urlPath");
            }

            __UrlPath = __Trim(urlPath);
            // A relative file path is resolved against the application's base directory, and
            // DirectoryInfo.FullName normalizes any "." or ".." segments.
            __FilePath = filePath;

            if (!Path.IsPathRooted(__FilePath))
            {
                __FilePath = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, __FilePath)).FullName;
            }

            __FilePath = __Trim(__FilePath);

            if (!Directory.Exists(__FilePath))
            {
                throw new InvalidConfigurationException("Path '" + __FilePath + "' does not exist.");
            }

            // Set last, so a call that throws leaves Root uninitialized and Initialize can be
            // called again.
            __Initialized = true;
        }

        public static string MapPath(string urlPath)
        {
            if (!__Initialized)
            {
                throw new InvalidOperationException("Root has not been initialized.");
            }

            if (urlPath[0] != '/')
            {
                throw new ArgumentException("Path '" + urlPath + "' is not a url path.", "urlPath");
            }

            // With URL root "/app" and file root "C:\site", "/app/a/b.txt" becomes "/a/b.txt",
            // then "\a\b.txt", then "C:\site\a\b.txt".
            string mappedPath = AppendPath(GetRelativePath(urlPath).Replace('/', Path.DirectorySeparatorChar));

            DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(mappedPath));

            // The mapping is rejected if normalizing the directory changes it, which "." or ".."
            // segments cause, or if the result lies outside the file root.
            if (String.Compare(directoryInfo.FullName, Path.GetDirectoryName(mappedPath), StringComparison.OrdinalIgnoreCase) != 0 || !mappedPath.ToLower().StartsWith(__FilePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path '" + urlPath + "' is invalid.", "urlPath");
            }

            return mappedPath;
        }

        private static string __Trim(string path)
        {
            if (path == "")
            {
                return path;
            }

            // The separator follows the path's kind: '/' for URL paths, the platform separator
            // otherwise; at most one trailing separator is removed.
            char separator = path[0] == '/' ? '/' : Path.DirectorySeparatorChar;

            if (path[path.Length - 1] == separator)
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path;
        }

        public static string URLPath
        {
            get
            {
                if (!__Initialized)
                {
                    throw new InvalidOperationException("Root has not been initialized.");
                }

                return __UrlPath;
            }
        }
    }
}
