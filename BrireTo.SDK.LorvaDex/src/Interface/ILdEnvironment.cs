/*
 * Puts the host environment behind one interface: raw and named command-line arguments, service
 * names and toggles, upload block size and retries, OS and process facts, environment variables,
 * file-system queries and current time. File checks, folder listings and clock reads all go
 * through members here, so an implementation can supply them without the real machine.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILdEnvironment
{
		
	bool AllowPoleAutoDownload { get; }
	string AutomationServiceName { get; }
	string[] CommandLineArgs { get; }
	string ConnectionServiceName { get; }
	bool Debug { get; }
	ServiceToggle EnableAutomationService { get; }
	ServiceToggle EnableConnService { get; }
	uint FileUploadBlockSize { get; }
	uint FileUploadRetries { get; }
	bool FinalizeInstall { get; }
	/// <summary>
	/// InManufacturing and InEngineering are the only settable bools here; every other flag is
	/// read-only.
	/// </summary>
	bool InManufacturing { get; set; }
	bool InEngineering { get; set; }
	bool ShowRecalcSection { get; }
	bool SkipPreBoot { get; }

	string ConvertMappedDrivePaths(string path);
	/// <summary>
	/// The string form returns the argument text, while the int and uint forms return a bool and
	/// hand the number back in the out parameter.
	/// </summary>
	string GetNamedArgument(NamedCommandLineArg argName);
	bool GetNamedArgument(NamedCommandLineArg argName, out int value);
	bool GetNamedArgument(NamedCommandLineArg argName, out uint value);


	(string, int, int, int) GetOSVersion();
	bool IsLinux();
	bool IsMacOS();
	bool IsWindows();
	bool IsWindows10OrGreater();
	string GetEnvironmentVariable(string name);
	string GetFolderPath(System.Environment.SpecialFolder folder);
	bool FolderExists(string path);
	bool FileExists(string path);
	void CreateDirectory(string path);
	string[] GetDirectories(string path);
	FileInfo[] GetFileInfos(string path, string filter);
	string GetFullPath(string path);
	string ProcessName { get; }
	bool Is64BitOs { get; }
	bool Is64BitProcess { get; }
	string ProcessLocation { get; }
	System.DateTime Now { get; }
	System.DateTime UtcNow { get; }

	/// <summary>
	/// A settable map from each meter type to a firmware version string.
	/// </summary>
	Dictionary<MeterType, string> TargetFirmwareVersions { get; set; }

	bool LoadLocal { get; }
}
