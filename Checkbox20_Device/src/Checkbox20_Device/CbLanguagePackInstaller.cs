using Ionic.Zip;
using Checkbox20_CommonTypes;

namespace Checkbox20_Device
{
    /// <summary>
    /// Enables the firmware to install a language pack from a usb-stick or from a file.
    /// </summary>
    class CbLanguagePackInstaller
    {
        // the usb-stick root
        const string MediaPath = "/media/";

        // a temporaray directory where the decrypted data should be extracted to
        const string LangPackTmpDirectory = "/tmp/Checkbox20LangPack/";

        // the filename of the file where the language name is stored in
        const string LangInfoFilename = "lng.info";

        /// <summary>
        /// Set only by GetLanguagePackLanguageNames and never cleared here, so it keeps the last
        /// pack found even if a later search finds none; InstallLanguagePack relies on it.
        /// </summary>
        private string languagePackFilename;


        private static CbLanguagePackInstaller _instance;
        /// <summary>
        /// Lazily created on first call, with no locking.
        /// </summary>
        public static CbLanguagePackInstaller GetInstance()
        {
            if (_instance == null)
            {
                _instance = new CbLanguagePackInstaller();
            }

            return _instance;
        }

        /// <summary>
        /// Extracts the file with the real valued language names from the language pack and returns the file content.
        /// </summary>
        /// <param name="filename">Path to a language pack</param>
        /// <returns>The language names in the given languages pack, or an empty string if this file doesn't contain an valid
        /// language pack</returns>
        private string ExtractLanguagePackLanguageNames(string filename)
        {
            // Clear the temp directory first so the lng.info read below comes from this pack and
            // not from an earlier extraction.
            CbCommon.Bash("rm " + LangPackTmpDirectory + " -rf");

            try
            {
                using (ZipFile zip = ZipFile.Read(filename))
                {
                    zip.Password = "<LANGUAGE_PACK_ZIP_PASSWORD>";
                    zip.ExtractSelectedEntries("name=" + LangInfoFilename, null, LangPackTmpDirectory);
                }

                string content = File.ReadAllText(LangPackTmpDirectory + "/" + LangInfoFilename);

                return content;
            }
            catch (ZipException)
            {
                return string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Performs decryption and extraction of a language pack.
        /// </summary>
        /// <param name="filename">Path to a language pack</param>
        /// <param name="languageName">The language in the language pack that should be installed</param>
        private void ExtractLanguagePack( string filename, string languageName )
        {
            using (ZipFile zip = ZipFile.Read(filename))
            {
                zip.Password = "<LANGUAGE_PACK_ZIP_PASSWORD>";
                // Archive paths are kept below the temp directory, so files land in
                // LangPackTmpDirectory/<languageName>/..., where InstallLanguagePack copies from.
                // Overwrite is needed because this path does not clear the temp directory first.
                zip.ExtractSelectedEntries("*.*", languageName, LangPackTmpDirectory, ExtractExistingFileAction.OverwriteSilently);
                // Files under <languageName>/audio are extracted separately from those directly
                // under <languageName>.
                zip.ExtractSelectedEntries("*.*", languageName + "/audio", LangPackTmpDirectory, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        /// <summary>
        /// Determines whether there is an usb-stick connected that contains language packs or not.
        /// </summary>
        /// <returns>True, if there is an usb-stick with language packs connected; otherwise false</returns>
        /// <exception cref="InvalidProgramException">Thrown, if the path "/media/" doesn't exist</exception>
        public bool IsLanguagePackUsbStickAvailable()
        {
            if (!Directory.Exists(MediaPath))
            {
                throw new InvalidProgramException("/media/ is not available!");
            }

            // search for a language pack
            string[] dirs = Directory.GetDirectories(MediaPath);
            foreach(string dir in dirs)
            {
                // Only *.lng files directly in a mounted directory count; subfolders are not
                // searched.
                string[] files = Directory.GetFiles(dir, "*.lng", SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the language names from the usb-stick.
        /// </summary>
        /// <returns>A string including a list of languages in the language pack of the usb-stick; String.Empty if no usb-stick is
        /// connected or the usb-stick contains no language pack or the language pack isn't valid.
        /// The returned string contains items of the pattern "[LANGUAGE1][LANGUAGE1-TRANSLATION][LANGUAGE2][LANGUAGE2-TRANSLATION]...</returns>
        /// <exception cref="InvalidProgramException">Thrown, if the path "/media/" doesn't exist</exception>
        public string GetLanguagePackLanguageNames()
        {
            if (!Directory.Exists(MediaPath))
            {
                throw new InvalidProgramException("/media/ is not available!");
            }

            // search for a language pack
            string[] dirs = Directory.GetDirectories(MediaPath);
            foreach (string dir in dirs)
            {
                string[] files = Directory.GetFiles(dir, "*.lng", SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    // The first mount directory holding any pack wins; within it, the last file
                    // returned by GetFiles is used.
                    this.languagePackFilename = files.Last();
                    break;
                }
            }

            // we should hold a valid language pack now
            if (this.languagePackFilename != null)
            {
                return ExtractLanguagePackLanguageNames(this.languagePackFilename);
            }

            return string.Empty;
        }

        /// <summary>
        /// Performs the installation of a language pack to the firmware.
        /// </summary>
        /// <param name="languageName">The language that should be installed</param>
        public void InstallLanguagePack(string languageName)
        {
            // Does nothing unless GetLanguagePackLanguageNames has found a pack before.
            if (!string.IsNullOrEmpty(this.languagePackFilename))
            {
                // we have a valid language pack content here
                ExtractLanguagePack(this.languagePackFilename, languageName);

                // from now on, the language pack is available in LangPackTmpDirectory

                // first, remove all Audio-Files
                CbCommon.Bash("rm /opt/Checkbox20/audio/ -rf");
                // Recreated empty so no prompt files of the previously installed language remain.
                CbCommon.Bash("mkdir /opt/Checkbox20/audio/");

                // the language name is quoted so that it is never interpreted by the shell
                string quotedLanguageName = "'" + (languageName ?? string.Empty).Replace("'", "'\\''") + "'";

                // copy audio-files
                CbCommon.Bash($"cp {LangPackTmpDirectory}/{quotedLanguageName}/audio/* /opt/Checkbox20/audio/ -r", true, 30000);

                // copy lang.id
                CbCommon.Bash($"cp {LangPackTmpDirectory}/{quotedLanguageName}/lang.id /opt/Checkbox20/ -f");
            }
        }

    }
}
