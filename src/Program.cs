/*
 * Entry point of a bootstrapper that can first ensure a .NET Framework version and then installs
 * an MSI package through msiexec. Main reads its settings from an .ini file named after the
 * executable. Unless /msi is the first argument, it runs the framework check, downloads or locates
 * the framework installer and runs it when needed, and stops on any exit code other than 0 or
 * 3010. It then runs an optional task named in the .ini and launches msiexec with the product
 * file, a verbose log in the temp folder and the remaining arguments. Output goes to the console
 * and, when enabled, to a temp log file kept in static state.
 */
namespace MsiInstaller{
	#region Using Directives
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Globalization;
	using MsiInstaller.AppUpdater;
	#endregion

	class Program
  {
		#region Constants

		private const string CMD_RUNMSI_ONLY = "/msi";

		private const int SUCCESS              = 0;
		private const int SUCCESS_REBOOT_REQUIRED = 3010;
		private const int ERROR_INVALID_CONFIGURATION_FILE = -1;
		private const int ERROR_INSTALLER_FILE_NOT_FOUND   = -2;
		private const int ERROR_EXCEPTION_PROGRAM_FAILURE  = -3;

		private const string EXT_INI           = "ini";
		private const string EXT_MSI           = "msi";

		private const string INI_PRODUCT_FILE_KEY = "ProductFile";
		private const string INI_OPTIONAL_TASK_KEY = "OptionalTask";

		private const string MSIEXEC_EXE = "msiexec.exe";
		private const string MSIEXEC_LOG_FILE = "msi_log_file.txt";
		private const string MSIEXEC_CMD_LINE_ARGS = "/i \"{0}\" /L*v \"{1}\" {2}";
		private const string NETINSTALLER_CMD_LINE_ARGS = "/config,{0},/key,NetInstaller";
		#endregion

		#region Members
		private static bool m_bSkipDotNetCheck = false;
		private static String m_strAdditionalMsiExecArgs = string.Empty;
		#endregion

		static int Main(string[] args)
    {
			// Fixes the culture so that ValidConfiguration, which parses with the thread culture,
			// reads "3.5" with a dot.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			ProcessCommandLineArgs(args);
			string pathToIniFile = utils.DetermineFriendFile(EXT_INI);
			if(!m_bSkipDotNetCheck){
				Console.WriteLine("Checking .Net Framework Version...");
				// Comma-splitting the template gives the arguments /config, the .ini path, /key
				// and NetInstaller. ConfigSettings therefore reads its settings from the
				// NetInstaller line of the same .ini.
				string dotnetCommandLine = string.Format(NETINSTALLER_CMD_LINE_ARGS, pathToIniFile);
				string[] netInstallerArgs = dotnetCommandLine.Split(',');
				int exitCode = RunNetInstaller(netInstallerArgs);
				// 3010 counts as success, so a framework install that needs a reboot still
				// proceeds to the MSI.
				if(exitCode != Program.SUCCESS && exitCode != Program.SUCCESS_REBOOT_REQUIRED) return exitCode;
			}
			Console.WriteLine("Running optional task and IxroRa Installer...");
			return RunOptionalTaskAndMSIPackage(pathToIniFile);
    }

		private static void ProcessCommandLineArgs(string[] args)
		{
			if((args != null) && (args.Length > 0)){
				// quote the value of an argument with spaces, as in PROP="C:\My Folder"
				for(int i = 0; i < args.Length; i++){
					// Wraps the part after the first '=' in quotes, so INSTALLDIR=C:\My App
					// becomes INSTALLDIR="C:\My App". With no '=', IndexOf gives -1, eqPos becomes
					// 0, and the whole argument is quoted.
					if(args[i].IndexOf(' ') >= 0){
						int eqPos = args[i].IndexOf('=') + 1;
						args[i] = args[i].Substring(0, eqPos) + "\"" + args[i].Substring(eqPos) + "\"";
					}
				}
				// /msi is recognised only as the first argument, ignoring case. It is dropped from
				// the msiexec arguments, while every other argument passes through.
				m_bSkipDotNetCheck = string.Equals(args[0].Trim().ToLower(), CMD_RUNMSI_ONLY);
				if(args.Length > 0){
					if(!m_bSkipDotNetCheck){
						m_strAdditionalMsiExecArgs = string.Join(" ", args);
					}else{
						if(m_bSkipDotNetCheck && args.Length > 1){
							m_strAdditionalMsiExecArgs = string.Join(" ", args, 1, args.Length-1);
						}
					}
				}
			}
		}

		private static void RunOptionalTaskIfConfigured(string optionalTaskToExecute){
			if(String.IsNullOrEmpty(optionalTaskToExecute)) return;
			if(! File.Exists(optionalTaskToExecute)){
				Log("ERROR: Cannot find file for optional task: " + optionalTaskToExecute);
				return;
			}
			Log("About to execute the optional task: " + optionalTaskToExecute);
			// Runs through the shell with the runas verb and waits up to 30 seconds. Its exit code
			// is ignored, and CommandExecute kills it on timeout.
			utils.CommandExecute(optionalTaskToExecute, string.Empty, 30000, true, true, true);
		}

		private static int RunOptionalTaskAndMSIPackage(string strIniFileToRead)
		{
			if(strIniFileToRead == null || strIniFileToRead.Trim().Length == 0){
				return Program.ERROR_INVALID_CONFIGURATION_FILE;
			}

			// Copies the .ini into the temp folder, first clearing a read-only flag on an earlier
			// copy so File.Copy can overwrite it. The copy is skipped when the .ini already lives
			// there, and the reads below still use the original path.
			if(File.Exists(strIniFileToRead)){
				FileInfo iniFInfoOrig = new FileInfo(strIniFileToRead);
				FileInfo iniFInfo     = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetFileName(strIniFileToRead)));
				if(iniFInfo.Exists && (iniFInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly){
					iniFInfo.Attributes = FileAttributes.Archive;
				}
				if(!iniFInfoOrig.FullName.Equals(iniFInfo.FullName)){
					File.Copy(strIniFileToRead, Path.Combine(Path.GetTempPath(), Path.GetFileName(strIniFileToRead)), true);
				}
			}

			RunOptionalTaskIfConfigured(ConfigSettings.ReadConfigFile(strIniFileToRead, INI_OPTIONAL_TASK_KEY));

			string msiToExecuteOnDotNetSuccess =  ConfigSettings.ReadConfigFile(strIniFileToRead, INI_PRODUCT_FILE_KEY);
			// Without a ProductFile entry, the package is taken to sit beside the .ini with the
			// same base name, so setup.ini gives setup.msi. A bare file name is resolved against
			// the .ini's folder, while a path with directories is used as given.
			if(msiToExecuteOnDotNetSuccess == null || msiToExecuteOnDotNetSuccess.Trim().Length == 0){
				msiToExecuteOnDotNetSuccess =  Path.ChangeExtension(strIniFileToRead, EXT_MSI);
			}else if(string.Compare(msiToExecuteOnDotNetSuccess, Path.GetFileName(msiToExecuteOnDotNetSuccess), true) == 0 ){
				msiToExecuteOnDotNetSuccess =  Path.Combine(Path.GetDirectoryName(strIniFileToRead), msiToExecuteOnDotNetSuccess);
			}

			string msiLogFile = Path.Combine(Path.GetTempPath(), MSIEXEC_LOG_FILE);

			// Yields for example /i "C:\pkg\setup.msi" /L*v "<temp>\msi_log_file.txt" followed by
			// the passed-through arguments.
			string msiExecCmdLine = string.Format(MSIEXEC_CMD_LINE_ARGS, msiToExecuteOnDotNetSuccess, msiLogFile, m_strAdditionalMsiExecArgs);

			// The call does not wait, so the result is 0, or -2 when msiexec cannot be started,
			// and never msiexec's own exit code.
			return utils.CommandExecute(MSIEXEC_EXE, msiExecCmdLine, 0, true, false, false);
		}

		private static int RunNetInstaller(string[] args)
    {
			int exitCode                    = Program.SUCCESS;
			DateTime startTime              = DateTime.Now;
			DateTime startDotNetDownloadTime= startTime;
			DateTime exeAndWaitTime         = startTime;

			try
			{
				startTime = DateTime.Now;
				// Must precede OpenLog, which reads LoggingOn from this object.
				m_configSettings = new ConfigSettings(args);
				OpenLog();
				Log(string.Format("NetInstaller Starting: {0}", startTime));
				Log(string.Format("Command Line Arguments: {0}", utils.JoinArray(args)));
				if(m_configSettings.ReadFromConfigFile){
					Log(string.Format("Config File: {0}", m_configSettings.ConfigurationFile));
					Log(string.Format("Config Params: {0}", utils.JoinArray(m_configSettings.CommandLineArgs)));
				}
				if(!ValidConfiguration()){
					exitCode = Program.ERROR_INVALID_CONFIGURATION_FILE;
				}else{					
					string versionInfo        = null;
					//check version
					if(!DotNetDetector.MinimumDotNetFrameworkInstalled(m_configSettings.DotNetVersion, m_configSettings.DotNetServicePack, out versionInfo)){
						Log(versionInfo + " - Upgrade required!");
						string downloadTo = Path.GetTempPath();
						//download
						string downloadedProgramName = Path.GetFileName(m_configSettings.DotNetUrl);
						string url = m_configSettings.DotNetUrl.Replace(downloadedProgramName, string.Empty);
						// Only an absolute non-file URI is downloaded into the temp folder. A file
						// URI or a plain path is run from its own folder.
						if(m_configSettings.DotNetUri != null && !m_configSettings.DotNetUri.IsFile){
							WebFileLoader.OnFileStatusMsg += new WebFileLoader.FileStatusEventHandler(Log);
							startDotNetDownloadTime = DateTime.Now;
							WebFileLoader.Download(url, downloadTo, downloadedProgramName);
							Log(string.Format("Download Time: {0}", DateTime.Now.Subtract(startDotNetDownloadTime)));
						}else{
							downloadTo = url;
						}
						string programPath = Path.GetFullPath(Path.Combine(downloadTo, downloadedProgramName));
						if(File.Exists(programPath)){
							Log(string.Format("Executing .Net installer: {0} {1} Timeout(MS) = {2}", programPath, m_configSettings.DotNetInstallCommandLineArguments, m_configSettings.DotNetInstallTimeoutMS));
							exeAndWaitTime = DateTime.Now;
							
							// Runs without the shell and waits up to the configured timeout. Its
							// exit code, or -1 on timeout, becomes this method's result and
							// decides in Main whether to continue.
							exitCode = utils.CommandExecute(programPath, m_configSettings.DotNetInstallCommandLineArguments, m_configSettings.DotNetInstallTimeoutMS, false, true, false);  

							Log(string.Format(".Net Installer Time: {0}", DateTime.Now.Subtract(exeAndWaitTime)));
						}else{
							Log("Downloaded program not found.");
							exitCode = Program.ERROR_INSTALLER_FILE_NOT_FOUND;
						}
					}else{
						Log(versionInfo + " - No upgrade required!");
					}
				}
			}catch(Exception ex){
				// Any exception in the check, download or install maps to -3, and the finally
				// still writes the summary and closes the log.
				exitCode = Program.ERROR_EXCEPTION_PROGRAM_FAILURE;
				Log(ex.ToString());
			}finally{
				Log(string.Format("NetInstaller Exiting: {0}  Return Code = {1}", DateTime.Now, exitCode));
				Log(string.Format("Total Time: {0}", DateTime.Now.Subtract(startTime)));
				CloseLog();
			}

			//set exit code of parent process (exe.config). Will be queried using ERRORLEVEL env. variable in scripts.
			System.Environment.ExitCode = exitCode;

			return exitCode;

		}

		#region Logging

		/// <summary>
		/// Closes any open log first, so reopening never leaves a writer open. Hour, minute and
		/// second are unpadded, so 9:05:07 gives NetInstaller_957.txt.
		/// </summary>
		private static void OpenLog()
		{
			try{
				CloseLog();
				// only write log if logging is turned on
				if(m_configSettings.LoggingOn){
					string nowStr = string.Format("{0}{1}{2}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
					m_logWriter   = new StreamWriter(Path.Combine(Path.GetTempPath(), string.Format("NetInstaller_{0}.txt", nowStr)));
				}else{
					m_logWriter   = null;
				}
			}catch(Exception ex){
				m_logWriter = null; //couldn't open log, so don't use it.
				Console.WriteLine(ex);
			}
		}
		/// <summary>
		/// Works like OpenLog() but with a caller-chosen prefix. When logging is off, the writer
		/// stays null because of the preceding CloseLog.
		/// </summary>
		private static void OpenLog(string strLogFilePrefix)
		{
			try{
				CloseLog();
				if(m_configSettings.LoggingOn){
					string nowStr = string.Format("{0}{1}{2}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
					m_logWriter = new StreamWriter( Path.Combine( Path.GetTempPath(), string.Format("{0}_{1}.txt", strLogFilePrefix, nowStr) ) );
				}
			}catch(Exception ex){
				m_logWriter = null; //couldn't open log, so don't use it.
				Console.WriteLine(ex);
			}
		}
		private static void CloseLog()
		{
			if(m_logWriter != null){
				m_logWriter.Flush();
				m_logWriter.Close();
				m_logWriter = null;
			}
		}
		/// <summary>
		/// Always echoes to the console, and writes to the file only while a log is open. Messages
		/// logged before OpenLog or after CloseLog, including those from utils.CommandExecute,
		/// reach only the console.
		/// </summary>
		public static void Log(string strMsg)
		{
			if(m_logWriter != null)
				m_logWriter.WriteLine(strMsg);
			Console.WriteLine(strMsg);
		}
		#endregion

		#region Other Functions
		/// <summary>
		/// Valid when the version and service pack parse as numbers and the URL is either an
		/// absolute URI with a well-formed scheme or a string that resolves to a full path. The
		/// parsed numbers are only checked, not kept, and any exception marks the configuration
		/// invalid.
		/// </summary>
		private static bool ValidConfiguration()
		{
			bool valid = false;
			try{
				Log(string.Format("Upgrade Configuration: .Net={0}, SP={1}, URL={2}", m_configSettings.DotNetVersion, m_configSettings.DotNetServicePack, m_configSettings.DotNetUrl));
				decimal version = Decimal.Parse(m_configSettings.DotNetVersion );
				int sp          = Int32.Parse(m_configSettings.DotNetServicePack);
				if(m_configSettings.DotNetUri == null){
					string fullPath = Path.GetFullPath(m_configSettings.DotNetUrl);
					valid = (fullPath != null && fullPath.Trim().Length > 0);
				}else{
					valid = Uri.CheckSchemeName(m_configSettings.DotNetUri.Scheme);
				}
			}catch(Exception ex){
				Log("Invalid Configuration:  " + ex.ToString());
				valid = false;
			}
			return valid;
		}
		#endregion

		#region Members
		/// <summary>
		/// Shared by RunNetInstaller, the logging methods and ValidConfiguration. OpenLog and
		/// ValidConfiguration need it set before they run.
		/// </summary>
		private static ConfigSettings m_configSettings = null;
		private static StreamWriter m_logWriter     = null;
		#endregion

	}
}
