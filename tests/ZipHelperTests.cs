/*
 * Builds a zip that holds a folder entry, nested files, a root file and an entry named
 * ../outside.txt. It unpacks the zip with ZipHelper.UnZip and checks that each file lands under
 * the target folder with its content, while nothing is written beside that folder. It also expects
 * false for a missing archive and for a file that is not a zip.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace AutoUpdater.Tests
{
    public class ZipHelperTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        [Fact]
        public void UnpacksIntoTheFolderAndNothingAboveIt()
        {
            string zip = Path.Combine(dir, Global.DOWNLOAD_ZIP_NAME);
            string app = Path.Combine(dir, "app");
            // No constructor creates the folder, so the test makes it here, and Dispose still
            // deletes it.
            Directory.CreateDirectory(dir);
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(zip)))
            {
                zs.PutNextEntry(new ZipEntry("lib/"));
                foreach (string name in new[] { "lib/a.dll", "bin/b.dll", "app.exe", "../outside.txt" })
                {
                    zs.PutNextEntry(new ZipEntry(name));
                    byte[] text = Encoding.UTF8.GetBytes("content of " + name);
                    zs.Write(text, 0, text.Length);
                }
            }

            Assert.True(ZipHelper.UnZip(zip, app, null));
            Assert.Equal("content of lib/a.dll", File.ReadAllText(Path.Combine(app, "lib", "a.dll")));
            Assert.Equal("content of bin/b.dll", File.ReadAllText(Path.Combine(app, "bin", "b.dll")));
            Assert.Equal("content of app.exe", File.ReadAllText(Path.Combine(app, "app.exe")));
            // The ../ entry would resolve to dir, one level above app, and the test expects no
            // file there.
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));

            // The failing cases come after the good unpack, so app already exists when they run.
            Assert.False(ZipHelper.UnZip(Path.Combine(dir, "missing.zip"), app, null));
            File.WriteAllText(zip, "not a zip");
            Assert.False(ZipHelper.UnZip(zip, app, null));
        }

        public void Dispose()
        {
            FileOperator.DeleteFolder(dir);
        }
    }
}
