/*
 * Unpacks a zip into a folder with SharpZipLib, creating subfolders and skipping entries that
 * resolve outside that folder. It returns false when the zip is missing or when extraction throws,
 * in which case it shows the error message.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Windows;
namespace AutoUpdater
{
    public class ZipHelper
    {
        public static bool UnZip(string fileToUnZip, string zipedFolder, string password)
        {
            bool result = true;
            FileStream fs = null;
            ZipInputStream zipStream = null;
            ZipEntry ent = null;
            string fileName;

            if (!File.Exists(fileToUnZip))
                return false;

            if (!Directory.Exists(zipedFolder))
                Directory.CreateDirectory(zipedFolder);

            try
            {
                // The trailing separator makes the prefix test exact, so a target of C:\app does
                // not also accept C:\app2\x.
                string baseDir = Path.GetFullPath(zipedFolder);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                zipStream = new ZipInputStream(File.OpenRead(fileToUnZip));
                if (!string.IsNullOrEmpty(password)) zipStream.Password = password;
                while ((ent = zipStream.GetNextEntry()) != null)
                {
                    if (!string.IsNullOrEmpty(ent.Name))
                    {
                        fileName = Path.Combine(zipedFolder, ent.Name);
                        // Zip entry names use '/', which is changed to '\' so the folder check and
                        // directory creation work.
                        fileName = fileName.Replace('/', '\\');
                        if (!Path.GetFullPath(fileName).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Entries whose names end in a separator are folders and produce no file.
                        if (fileName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(fileName);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                        // File.Create overwrites an existing file with the same name.
                        fs = File.Create(fileName);
                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            // Reads the current entry in 2048-byte chunks until Read returns 0 at
                            // its end.
                            size = zipStream.Read(data, 0, data.Length);
                            if (size > 0)
                                fs.Write(data, 0, size);
                            else
                                break;
                        }
                        fs.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Files unpacked before the error stay on disk; the caller only sees false.
                result = false;

                MessageBox.Show(ex.Message + ex.StackTrace);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (zipStream != null)
                {
                    zipStream.Close();
                    zipStream.Dispose();
                }
                if (ent != null)
                {
                    ent = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            return result;

        }
    }
}
