/*
 * Names of the INI file, sections and keys, and of the downloaded zip, shared by the window and
 * the downloader.
 */
namespace AutoUpdater
{
    public class Global
    {
        public static string VERSION_INFO_SECTION = "versioninfo";
        public static string VERSIONS = "versions";
        public static string VERSION_NAME = "version_name";

        public static string RUN_INI_FILE = "run.ini";
        public static string DOWNLOAD_SECTION = "download";
        public static string DOWNLOAD_LINK_KEY = "link";
        public static string START_UP_NAME = "start";
        public static string DOWNLOAD_VERSION_KEY = "currversion";
        public static string DOWNLOAD_VERSION_NAME_KEY = "currversionname";
        public static string DOWNLOAD_ZIP_NAME = "upgrade.zip";

    }


}
