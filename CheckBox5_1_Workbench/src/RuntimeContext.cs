/*
 * Holds the application's shared file and folder locations and a few run-wide settings. Init
 * builds most paths under the common application-data and common-documents folders, and builds the
 * database file path from a configured folder. It then creates the settings and user-defined
 * reports folders. The path properties stay null until Init runs. Init reads DbName and the new
 * folders back through Context.RuntimeContext, so it sees its own values only when called on that
 * shared instance.
 */
#region

using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace CheckBox5_1_Workbench {
  class RuntimeContext {
    private static readonly ILog log = LogManager.GetLogger(typeof(RuntimeContext));

    /// <summary>
    /// Fixed file name that Init joins to the configured or fallback database folder.
    /// </summary>
    internal string DbName {
      get { return "CheckBox.sdf"; }
    }

    /// <summary>
    /// Private setters mean only Init assigns these paths.
    /// </summary>
    internal string LogFilePath { get; private set; }
    internal string LogConfig { get; private set; }
    internal string DatabaseFilePath { get; private set; }
    internal string DatabaseBackupPath { get; private set; }
    internal string ConfigFilePath { get; private set; }
    internal string LanguageFilePath { get; private set; }
    internal string ReportsPath { get; private set; }
    internal string UserDefinedReportsPath { get; private set; }
    internal string ReportsImagePath { get; private set; }
    internal string LicFilePath { get; private set; }
    internal string UserSettingsPath { get; private set; }
    internal Authorization Authorization = new Authorization();
    internal CbExport Export = new CbExport();   
    internal DateTime DefaultTimeStamp = new DateTime(1900, 1, 1);
    /// <summary>
    /// Export flag plus string-keyed settings; the dictionary starts empty rather than null.
    /// </summary>
    public class CbExport {
      public bool IsExport { get; set; }
      public Dictionary<string, string> ExportSettings = new Dictionary<string, string>();
    }

    public void Init() {
      LanguageFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\lang.xml");
      ConfigFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\config.xml");
      // If the configured folder is empty, Combine yields just the file name, which has no
      // directory part, so Init_DatabasePath switches to the fallback Db folder.
      DatabaseFilePath = Init_DatabasePath(System.IO.Path.Combine(Data.Config.GetValue(CONFIG.DatabasePath), Context.RuntimeContext.DbName), System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Db"));
      LogFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), @"TORVEDEX-Garmerio");
      // Resolved against the application's base directory, not the shared data folders.
      LogConfig = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"Log\logConfig.xml"); ;
      DatabaseBackupPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Db_Backup");
      ReportsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Reports");
      UserDefinedReportsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Reports\userdefined");
      ReportsImagePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Img");
      LicFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\lic.torvedex");
      UserSettingsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"TORVEDEX-Garmerio\CheckBox5+1 Workbench\Settings");
      // Only these two folders are created here; the other paths may not exist yet.
      Utils.EnsurePathExists(Context.RuntimeContext.UserSettingsPath);
      Utils.EnsurePathExists(Context.RuntimeContext.UserDefinedReportsPath);
    }
    /// <summary>
    /// Returns path unchanged when it has a directory part; otherwise builds the database file path
    /// from defaultPath.
    /// </summary>
    private string Init_DatabasePath(string path, string defaultPath) {
      if (String.IsNullOrEmpty(System.IO.Path.GetDirectoryName(path))) {
        // Saves the fallback folder to config so later reads of the database path setting return
        // it.
        Data.Config.SetValue(Data.CONFIG.DatabasePath, defaultPath); // default path
        return System.IO.Path.Combine(defaultPath, Context.RuntimeContext.DbName);
      }
      return path;
    }

  }

}
