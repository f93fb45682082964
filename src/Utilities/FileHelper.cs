using System;
using System.IO;
using System.Text.RegularExpressions;

namespace AppUI.Utilities
{
    public static partial class FileHelper
    {
        public static void WriteTextToFile(string fullFilePath, string fileContent)
        {
            ArgumentNullException.ThrowIfNull(fullFilePath);
            ArgumentNullException.ThrowIfNull(fileContent);

            // Both path checks run before anything is written, so a rejected path leaves the disk
            // untouched.
            if (!VerifyFilePathForSpecialCharacters(fullFilePath))
            {
                throw new Exception("File path cannot contains special characters!");
            }

            if (!VerifyFilePathForSecurity(fullFilePath))
            {
                throw new Exception("Cannot write files in system directories!");
            }

            File.WriteAllText(fullFilePath, fileContent);
        }

        /// <summary>
        /// Reads are not path-checked; only the write methods restrict location.
        /// </summary>
        public static string ReadTextFromFile(string fullFilePath)
        {
            ArgumentNullException.ThrowIfNull(fullFilePath);

            return File.ReadAllText(fullFilePath);
        }

        public static void CreateNewFileAndWriteTextUsingStream(string fullFilePath, byte[] fileData)
        {
            ArgumentNullException.ThrowIfNull(fullFilePath);
            ArgumentNullException.ThrowIfNull(fileData);

            if (!VerifyFilePathForSpecialCharacters(fullFilePath))
            {
                throw new Exception("File path cannot contains special characters!");
            }

            if (!VerifyFilePathForSecurity(fullFilePath))
            {
                throw new Exception("Cannot write files in system directories!");
            }

            // CreateNew throws IOException if the file already exists, so existing files are never
            // overwritten here.
            using FileStream fs = new FileStream(fullFilePath, FileMode.CreateNew, FileAccess.Write);

            fs.Write(fileData);

            fs.Close();
        }

        /// <summary>
        /// Matches case-insensitively anywhere in the string, so any path containing the Windows or
        /// Program Files folder path is rejected, wherever it occurs. A folder that the machine lacks
        /// has an empty path and rejects nothing.
        /// </summary>
        public static bool VerifyFilePathForSecurity(string filePath)
        {
            if (ContainsFolderPath(filePath, Environment.SpecialFolder.Windows) ||
                ContainsFolderPath(filePath, Environment.SpecialFolder.ProgramFiles) ||
                ContainsFolderPath(filePath, Environment.SpecialFolder.ProgramFilesX86))
            {
                return false;
            }
            
            return true;
        }

        private static bool ContainsFolderPath(string filePath, Environment.SpecialFolder folder)
        {
            string folderPath = Environment.GetFolderPath(folder);

            return folderPath.Length > 0 && filePath.Contains(folderPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// False when the path holds a character that Windows forbids in a path: &lt; &gt; " | ? * or a
        /// control character. The drive's colon and the separators pass.
        /// </summary>
        public static bool VerifyFilePathForSpecialCharacters(string filePath)
        {
            return !ForbiddenPathCharactersRegex().IsMatch(filePath);
        }

        [GeneratedRegex(@"[<>""|?*\x00-\x1F]")]
        private static partial Regex ForbiddenPathCharactersRegex();
    }
}
