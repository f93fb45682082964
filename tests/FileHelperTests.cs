/*
 * Tests for FileHelper cover three cases: CSR text written to disk reads back unchanged, a path
 * with a special character is rejected before any file is made, and the create-new writer refuses
 * to overwrite an existing file.
 */
using System;
using System.IO;
using AppUI.Utilities;
using Xunit;

namespace AppUI.Tests
{
    public class FileHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh temp folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void WriteTextToFile_WritesCsrText()
        {
            string path = Path.Combine(_folder, "abc.csr");
            string csr = new CommunicationCertificate(2048).PrepareCsr("abc");

            FileHelper.WriteTextToFile(path, csr);

            Assert.Equal(csr, File.ReadAllText(path));
        }

        [Fact]
        public void WriteTextToFile_PathWithSpecialCharacter_ThrowsAndWritesNothing()
        {
            // The '?' is the special character the helper must reject.
            string path = Path.Combine(_folder, "abc?.csr");

            var ex = Assert.Throws<Exception>(() => FileHelper.WriteTextToFile(path, "csr"));

            Assert.Equal("File path cannot contains special characters!", ex.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void CreateNewFileAndWriteTextUsingStream_ExistingFile_ThrowsAndKeepsIt()
        {
            string path = Path.Combine(_folder, "abc.pfx");
            FileHelper.CreateNewFileAndWriteTextUsingStream(path, new byte[] { 1, 2, 3 });

            // The second write must fail, and the first file's three bytes must stay as they were.
            Assert.Throws<IOException>(() => FileHelper.CreateNewFileAndWriteTextUsingStream(path, new byte[] { 4 }));

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }
    }
}
