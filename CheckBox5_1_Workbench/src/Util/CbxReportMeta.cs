/*
 * Stores a report's display name and report file path in an indented JSON meta file, and keeps
 * that meta file, the report file and other files sharing the meta file's base name in step on
 * disk. An instance is built from explicit names (invalid file-name characters stripped), loaded
 * from an existing meta file, or created empty for the JSON deserializer. Rename moves both files
 * to names built from the new name, deletes leftovers with the old base name, then saves. Delete
 * recycles every file with the meta base name. The meta path sits only in a private field, so it
 * is not written into the JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CheckBox5_1_Workbench.Util
{
    public class CbxReportMeta
    {
        private string? filename;

        public string? Name { get; set; }

        public string? ReportFilename { get; set; }

        /// <summary>
        /// File.Exists gives false for a null or missing path, so this is false until
        /// ReportFilename points at an existing file.
        /// </summary>
        public bool ExistsReportFilename
        {
            get { return File.Exists(this.ReportFilename); }
        }

        public CbxReportMeta(string name, string metaFilename, string reportFilename)
        {
            this.Name = name;
            // Only the file-name part is filtered; the directory part is kept as given. Example:
            // "Report?1.cbxreport" in some folder becomes "Report1.cbxreport" in that same folder.
            this.filename = Path.Combine(Path.GetDirectoryName(metaFilename), this.FilterInvalidCharsFromFilename(Path.GetFileName(metaFilename)));
            this.ReportFilename = Path.Combine(Path.GetDirectoryName(reportFilename), this.FilterInvalidCharsFromFilename(Path.GetFileName(reportFilename)));
        }

        /// <summary>
        /// The path is stored unfiltered, and Name and ReportFilename come from the file's JSON.
        /// </summary>
        public CbxReportMeta(string metaFilename)
        {
            this.filename = metaFilename;

            Deserialize(this.filename);
        }

        /// <summary>
        /// Needed by JsonSerializer.Deserialize in Deserialize, which builds a temporary instance
        /// this way.
        /// </summary>
        public CbxReportMeta()
        {
        }

        private string FilterInvalidCharsFromFilename(string filename)
        {
            var invalidChars = Path.GetInvalidFileNameChars();

            return new string(filename.Where(c => !invalidChars.Contains(c)).ToArray());
        }

        private void Serialize(string filename)
        {
            string jsonString = JsonSerializer.Serialize(this, new JsonSerializerOptions()
            {
                WriteIndented = true
            });

            File.WriteAllText(filename, jsonString);
        }

        private void Deserialize(string filename)
        {
            CbxReportMeta? meta = JsonSerializer.Deserialize<CbxReportMeta>(File.ReadAllText(filename));

            // JSON holding just null yields no object, leaving both properties unchanged.
            if (meta != null)
            {
                this.Name = meta.Name;
                this.ReportFilename = meta.ReportFilename;
            }
        }

        public void Rename(string name)
        {
            // The old path is kept because the field is overwritten below but its base name is
            // still needed to find leftover files.
            var oldFilename = this.filename;

            this.Name = name;

            // rename meta file
            var newMetaFilename = Path.Combine(Path.GetDirectoryName(this.filename), this.FilterInvalidCharsFromFilename(name) + ".cbxreportmeta");
            // The file is moved only if present, but the field is updated either way so the final
            // Save writes to the new path.
            if (File.Exists(this.filename))
            {
                File.Move(this.filename, newMetaFilename);
            }

            this.filename = newMetaFilename;

            // rename report file
            var newReportFilename = Path.Combine(Path.GetDirectoryName(this.ReportFilename), this.FilterInvalidCharsFromFilename(name) + ".cbxreport");
            if (File.Exists(this.ReportFilename))
            {
                File.Move(this.ReportFilename, newReportFilename);
            }

            this.ReportFilename = newReportFilename;

            // remove all other files
            var directory = Path.GetDirectoryName(this.filename);
            // Matches files whose name is the old base name followed by an extension.
            var filesToDelete = Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(oldFilename) + ".*");

            foreach (var file in filesToDelete)
            {
                // The two renamed files are skipped in case they match the old pattern too.
                // Example: renaming "Q1" to "q1" lists both new files under "Q1.*", and without
                // this check they would be deleted. Matching ignores case.
                if (string.Equals(file, this.filename, StringComparison.OrdinalIgnoreCase) || string.Equals(file, this.ReportFilename, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                File.Delete(file);
            }

            // save meta
            this.Save();
        }

        public void Delete()
        {
            var directory = Path.GetDirectoryName(this.filename);
            // Same name match as in Rename, so the meta file, the report and any companion
            // files are all sent to the recycle bin.
            var filesToDelete = Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(this.filename) + ".*");

            foreach (var file in filesToDelete)
            {
                // Goes through the Visual Basic file API so each file is sent to the recycle bin;
                // a dialog appears only on errors.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        }

        /// <summary>
        /// Writes the current Name and ReportFilename as JSON to the meta path, which Rename may
        /// have changed.
        /// </summary>
        public void Save()
        {
            this.Serialize(this.filename);
        }
    }
}
