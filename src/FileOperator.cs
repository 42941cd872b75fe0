/*
 * Static helpers that list, read and delete files and folders, and that read and write INI values
 * through the Windows kernel32 profile functions.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace AutoUpdater
{
    /// <summary>
    /// 文件帮助类
    /// </summary>
    public class FileOperator
    {
        /// <summary>
        /// 写入INI文件
        /// </summary>
        /// <param name="section">段落</param>
        /// <param name="key">键</param>
        /// <param name="val">值</param>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filepath);

        /// <summary>
        /// Copies the value, or def when the key is missing, into retval and returns the number of
        /// characters copied.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retval, int size, string filePath);

        /// <summary>
        /// Returns the full paths of files directly inside path, without subfolders, or null when
        /// the folder does not exist.
        /// </summary>
        public static List<string> getDirectoryFile(string path)
        {
            if (!Directory.Exists(path))
            {
                return null;
            }

            List<string> fileList = new List<string>();
            DirectoryInfo TheFolder = new DirectoryInfo(path);

            //遍历文件夹

            foreach (FileInfo file in TheFolder.GetFiles())
                fileList.Add(file.FullName);

            return fileList;

        }

        /// <summary>
        /// Reads the whole file with the system ANSI code page (Encoding.Default); gives null when
        /// the file is absent.
        /// </summary>
        public static string getFileData(string path)
        {
            string data;
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path, Encoding.Default))
                {
                    data = reader.ReadToEnd();
                }
            }
            else
            {
                return null;
            }
            return data;

        }

        /// <summary>
        /// Returns true only when a file was there to delete.
        /// </summary>
        public static bool deletFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only removes a folder that holds no files and no subfolders, and reports false in every
        /// other case.
        /// </summary>
        public static bool deleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {

                if(Directory.GetDirectories(path).Length==0&& Directory.GetFiles(path).Length==0)
                {
                    Directory.Delete(path);
                    return true;
                }
                
            }

            return false;
        }

        /// <summary>
        /// Deletes files one by one, clearing read-only flags first so File.Delete does not refuse
        /// them, then recurses into subfolders.
        /// </summary>
        public static void DeleteFolder(string dir)
        {
            if (Directory.Exists(dir)) //如果存在这个文件夹删除之 
            {
                foreach (string d in Directory.GetFileSystemEntries(dir))
                {
                    if (File.Exists(d))
                    {
                        FileInfo fi = new FileInfo(d);
                        if (fi.IsReadOnly)
                            fi.IsReadOnly = false;
                        File.Delete(d); //直接删除其中的文件 
                    }
                    else
                    {
                        DeleteFolder(d); //递归删除子文件夹 
                    }
                }
                // Removes the folder itself, recursively, once its contents have been handled.
                Directory.Delete(dir, true); //删除已空文件夹 
            }
        }



        /// <summary>
        /// 写入INI文件
        /// </summary>
        public static bool WriteINI(string section,string key, string val, string filepath)
        {
            try
            {
                // The native return value is ignored, so true only means no exception was thrown.
                WritePrivateProfileString(section, key, val, filepath);
                return true;
            }
            catch
            {
            }

            return false;

        }

        /// <summary>
        /// 读取INI文件
        /// </summary>
        /// <param name="section">段落</param>
        /// <param name="key">键</param>
        /// <param name="def">值</param>
        /// <param name="retval">stringbulider对象</param>
        /// <param name="size">字节大小</param>
        /// <param name="filePath">文件路径</param>
        public static bool ReadINI(string section, string key, string def, StringBuilder retval, int size, string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    // With def set to an empty string, a missing key and an empty value both give
                    // 0 and therefore false.
                    int i = GetPrivateProfileString(section, key, def, retval, size, filePath);

                    if (i > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    
                }
            }

            return false;
        }
    }
}
