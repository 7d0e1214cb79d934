/*
 * Flashes the transponder when a firmware folder exists in the given directory. PerformUpdate
 * takes the target version from the folder name and reads the running version over UART. It runs
 * FwLoaderConsole only when the two differ or the running version is unreadable, and then deletes
 * the folder either way.
 */
using System.Diagnostics;
using System.Text;
using Syvetra.Tools;
using Checkbox20_CommonTypes;
using Checkbox20Device;

namespace Checkbox20_Device;

class CbTransponderFirmwareUpdate
{
	private const int VersionReadTimeout = 200;
	
	private readonly string fwFolderPath;
	
	public CbTransponderFirmwareUpdate(string fwFolderPath)
	{
		this.fwFolderPath = fwFolderPath;
	}
	
	private string? GetAvailableTransponderFirmwarePath()
	{
		// Folders are sorted by creation time in ascending order, so with several candidates the
		// oldest is returned. A missing fwFolderPath makes GetDirectories throw.
		var firmwareFolders = new DirectoryInfo(fwFolderPath)
			.GetDirectories()
			.Where(di => di.Name.Contains("fw_Checkbox_"))
			.OrderBy(di => di.CreationTimeUtc);

		if (firmwareFolders.Any())
		{
			return firmwareFolders.First().FullName;
		}
		return null;
	}

	private Version? GetActualTransponderFirmwareVersion()
	{
		try
		{
			var request = new StringBuilder();
			request.Append("\u0002");
			request.Append("0B;;E8");
			request.Append("\u0003");
			var response = DeviceControl.GetInstance().SendUartRequest(request.ToString());
			if (!string.IsNullOrEmpty(response))
			{
				// Keeps the text between the first and second ';' (a;X;b leaves X) for
				// TTKeyValueStr, whose version entry, such as V1.2.3, becomes 1.2.3. Any failure
				// is logged and gives null.
				response = response[(response.IndexOf(';') + 1)..];
				response = response[0..response.IndexOf(';')];
			
				var kvs = new TTKeyValueStr(response);
				return Version.Parse(((string)kvs["version"]).TrimStart('V'));
			}
			
			return null;
		}
		catch (Exception ex)
		{
			CbLogger.Error(typeof(CbTransponderFirmwareUpdate), ex);
			return null;
		}
	}
	
	private void StartDownloadProcess()
	{
		CbLogger.Info(GetType(), $"Start Transponder Firmware Update: ");
		var loadProcess = new Process
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = "FwLoaderConsole",
				Arguments = $"--portName:/dev/ttymxc1 --devicename:{CbHostNameManager.GetName()}",
				RedirectStandardInput = false,
				RedirectStandardOutput = true,
				RedirectStandardError = false,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = "/opt/Checkbox20/",
			}
		};
		loadProcess.Start();

		// Polls until the loader exits and logs each stdout line as progress, so the caller stays
		// blocked for the whole flash.
		while (!loadProcess.HasExited)
		{
			if (!loadProcess.StandardOutput.EndOfStream)
			{
				CbLogger.Info(GetType(), $"Transponder Firmware Progress: {loadProcess.StandardOutput.ReadLine()}");
			}
		}
	}

	public void PerformUpdate()
	{
		CbLogger.Info(GetType(), "Check for new transponder firmware...");
		
		var transponderFirmwarePath = GetAvailableTransponderFirmwarePath();
		if (transponderFirmwarePath != null)
		{
			CbLogger.Info(GetType(), $"... new transponder firmware folder {transponderFirmwarePath} found!");
			
			// The version is the segment after the last underscore of the full path:
			// .../fw_Checkbox_V2.1.0 gives 2.1.0. An unparsable name throws out of PerformUpdate,
			// and any mismatch, older or newer, triggers flashing.
			var fwVersion = Version.Parse(transponderFirmwarePath.Split('_').Last().TrimStart('V'));
			var currentTransponderFwVersion = GetActualTransponderFirmwareVersion(); 
			CbLogger.Info(GetType(), $"Actual transponder-firmware: {currentTransponderFwVersion}");

			if (currentTransponderFwVersion == null || currentTransponderFwVersion != fwVersion)
			{
				CbUserInterface.ShowTransponderUpdateView();
		
				// Without the uart driver we should not have to deal with
				// partial frames
				DeviceControl.GetInstance().DisableUart();
		
				StartDownloadProcess();
		
				DeviceControl.GetInstance().EnableUart();
			}
			
			CbLogger.Info(GetType(), $"Transponder-firmware-download accomplished! Removing firmware files");
			Directory.Delete(transponderFirmwarePath, true);
		}
	}
}
