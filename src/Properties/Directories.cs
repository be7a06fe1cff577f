/*
 * Resolves paths from the application base directory: the root itself and its Logs subfolder.
 */
using System;
using System.IO;

namespace RalviTor.Src.Properties
{
    public static class Directories
    {
        public static string RootPath => AppDomain.CurrentDomain.BaseDirectory;
        public static string LogPath => Path.Combine(RootPath, "Logs");
    }
}
