/*
 * Tests FileOperator's INI reading and writing and its file and folder helpers inside a fresh temp
 * folder, which the constructor creates and Dispose deletes. The INI test writes values under the
 * Global section and key constants and reads them back through a small helper that turns a failed
 * read into null. The helper tests check what each method answers for a present path and for a
 * missing one.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace AutoUpdater.Tests
{
    public class FileOperatorTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FileOperatorTests()
        {
            Directory.CreateDirectory(dir);
        }

        private static string Read(string section, string key, string path)
        {
            // The buffer and its declared size of 1024 must match, and a false return from ReadINI
            // becomes null, so a failed read shows as null rather than as the empty default.
            StringBuilder sb = new StringBuilder(1024);
            return FileOperator.ReadINI(section, key, "", sb, 1024, path) ? sb.ToString() : null;
        }

        [Fact]
        public void RunIniIsReadAndWrittenAsMainWindowDoes()
        {
            string ini = Path.Combine(dir, Global.RUN_INI_FILE);
            Assert.True(FileOperator.WriteINI(Global.DOWNLOAD_SECTION, Global.START_UP_NAME, "app.exe|app2.exe", ini));
            FileOperator.WriteINI(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_LINK_KEY, "http://127.0.0.1/upgrade.zip", ini);
            FileOperator.WriteINI(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_KEY, "2", ini);
            FileOperator.WriteINI(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_NAME_KEY, "v2.0", ini);
            Assert.Equal("app.exe|app2.exe", Read(Global.DOWNLOAD_SECTION, Global.START_UP_NAME, ini));
            // Reading with literal names checks that the constants write the section and key as
            // DOWNLOAD and Link.
            Assert.Equal("http://127.0.0.1/upgrade.zip", Read("DOWNLOAD", "Link", ini));
            Assert.Equal("2", Read(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_KEY, ini));
            Assert.Equal("v2.0", Read(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_NAME_KEY, ini));

            // Writing an empty value is expected to make the next read fail, which gives null.
            FileOperator.WriteINI(Global.DOWNLOAD_SECTION, Global.START_UP_NAME, "", ini);
            Assert.Null(Read(Global.DOWNLOAD_SECTION, Global.START_UP_NAME, ini));
            // Writing a second section must leave the first untouched and keep keys apart: the
            // version name stays readable under the download section, and START_UP_NAME is absent
            // from the version section.
            FileOperator.WriteINI(Global.VERSION_INFO_SECTION, Global.VERSIONS, "2", ini);
            FileOperator.WriteINI(Global.VERSION_INFO_SECTION, Global.VERSION_NAME, "v2.0", ini);
            Assert.Equal("2", Read(Global.VERSION_INFO_SECTION, Global.VERSIONS, ini));
            Assert.Equal("v2.0", Read(Global.VERSION_INFO_SECTION, Global.VERSION_NAME, ini));
            Assert.Equal("v2.0", Read(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_NAME_KEY, ini));
            Assert.Null(Read(Global.VERSION_INFO_SECTION, Global.START_UP_NAME, ini));

            // A file that does not exist reads as null, not as the default.
            Assert.Null(Read(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_LINK_KEY, Path.Combine(dir, "missing.ini")));
        }

        [Fact]
        public void DeleteFolderRemovesSubfoldersAndReadOnlyFiles()
        {
            string temp = Path.Combine(dir, "temp");
            Directory.CreateDirectory(Path.Combine(temp, "sub"));
            File.WriteAllText(Path.Combine(temp, "upgrade.zip"), "zip");
            string readOnly = Path.Combine(temp, "sub", "readonly.txt");
            File.WriteAllText(readOnly, "text");
            // The read-only file in a subfolder is expected to be removed together with the rest
            // of the tree.
            new FileInfo(readOnly).IsReadOnly = true;

            FileOperator.DeleteFolder(temp);

            Assert.False(Directory.Exists(temp));
        }

        [Fact]
        public void FileHelpersAnswerForPresentAndMissingPaths()
        {
            string file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "data");
            string full = Path.Combine(dir, "full");
            Directory.CreateDirectory(full);
            File.WriteAllText(Path.Combine(full, "b.txt"), "b");
            string missing = Path.Combine(dir, "missing");

            // Only the file is listed, not the subfolder full, and a missing folder gives null.
            Assert.Equal(new[] { file }, FileOperator.getDirectoryFile(dir));
            Assert.Null(FileOperator.getDirectoryFile(missing));
            Assert.Equal("data", FileOperator.getFileData(file));
            Assert.Null(FileOperator.getFileData(missing));

            // deleteDirectory is expected to refuse a folder that still holds a file, so its file
            // is deleted first. Deleting that file a second time returns false, and a missing
            // folder also gives false.
            Assert.False(FileOperator.deleteDirectory(full));
            Assert.True(Directory.Exists(full));
            Assert.True(FileOperator.deletFile(Path.Combine(full, "b.txt")));
            Assert.False(FileOperator.deletFile(Path.Combine(full, "b.txt")));
            Assert.True(FileOperator.deleteDirectory(full));
            Assert.False(Directory.Exists(full));
            Assert.False(FileOperator.deleteDirectory(missing));
        }

        public void Dispose()
        {
            // Removes everything the tests created, subfolders included.
            FileOperator.DeleteFolder(dir);
        }
    }
}
