/*
 * Reads the 64-bit and 32-bit Program Files folders from environment variables; each returns null
 * if the variable is unset.
 */
using System;

namespace daldenia.Core
{
    public class FileSystem
    {
        public static string GetProgramFilesPath()
        {
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        public static string GetProgramFilesX86Path()
        {
            return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        }
    }
}
