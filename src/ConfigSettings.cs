/*
 * Gathers installer settings in layers. The constructor first reads defaults from the
 * application's appSettings and then applies command-line switches. If those switches name both an
 * existing config file and a non-empty key, it reads that key's value from the file, splits it
 * like a Windows command line, and applies it as a second set of switches. Each layer overwrites
 * only the fields whose switches it contains, so file values win over the command line, which wins
 * over appSettings. Each recognised switch takes the following argument as its value, except /log
 * and /args.
 */
namespace MsiInstaller{
	#region Using Directives 
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.ComponentModel; 
	using System.Collections;
	using System.Configuration;
	#endregion

	public class ConfigSettings
	{
		#region Constants
		private const int DOTNET_DEFAULT_INSTALLER_TIMEOUT_SEC = 3600;
		private const string DOTNET_DEFAULT_INSTALLER_ARGUMENTS = "/qb /norestart";
		private const string CURRENT_PATH = @".\";

		private const string CmdLinePropLogging = "/log";
		private const string CmdLinePropDotNetVersion = "/v";
		private const string CmdLinePropDotNetServicePack = "/sp";
		private const string CmdLinePropDotNetUrl = "/url";
		private const string CmdLinePropDotNetInstallCmdLineArgs = "/args";
		private const string CmdLinePropDotNetInstallTimeout = "/timeout";
		private const string CmdLinePropConfigFile = "/config";
		private const string CmdLinePropConfigKey = "/key";
		#endregion
		#region Properties

		public string[] CommandLineArgs
		{
			get{ return m_strCmdLineArgs;}
			set{ m_strCmdLineArgs = value;}
		}

		public bool LoggingOn
		{
			get{return m_bLogging;	}
		}
		public string DotNetVersion
		{
			get{return m_strDotNetVersion;		}
		}

		public string DotNetServicePack
		{
			get{return m_strDotNetServicePack;	}
		}

		public string DotNetUrl
		{
			get{return m_strDotNetUrl;}
		}

		/// <summary>
		/// Returns null rather than throwing when DotNetUrl is null or not an absolute URI, for
		/// example a relative path such as tools\setup.exe. Program's ValidConfiguration treats
		/// null as a local path.
		/// </summary>
		public Uri DotNetUri
		{
			get
			{
				Uri  uri = null;
				try{
					uri = new Uri(DotNetUrl);
				}catch(Exception){
					uri = null;
				}
				return uri;
			}
		}

		public string DotNetInstallCommandLineArguments
		{
			get{return m_strDotNetInstallCmdLineArgs; }
		}

		public int DotNetInstallTimeoutSeconds
		{
			get{return m_nDotNetInstallTimeoutSeconds;}
		}

		public int DotNetInstallTimeoutMS
		{
			// For example, the 3600-second default gives 3,600,000 ms.
			get{ return (DotNetInstallTimeoutSeconds * 1000); }
		}

		public string ConfigurationFile
		{
			get{return m_strConfigFile; }
			// Resolves the value to an absolute path. If no file exists there, it falls back to
			// the same file name in the current directory when that file exists, so a missing
			// C:\x\app.ini with .\app.ini present stores the current-directory path. If resolution
			// throws, it tries the current-directory name once more and stores null if that also
			// throws.
			set
			{
				try{
					m_strConfigFile = System.IO.Path.GetFullPath(value);
					if(!System.IO.File.Exists(m_strConfigFile)){
						string configFileInCurrentPath = System.IO.Path.GetFullPath(ConfigSettings.CURRENT_PATH + System.IO.Path.GetFileName(m_strConfigFile));
						if(System.IO.File.Exists(configFileInCurrentPath))
							m_strConfigFile = configFileInCurrentPath;
					}
				}catch(Exception){
					try{
						m_strConfigFile = System.IO.Path.GetFullPath(ConfigSettings.CURRENT_PATH + System.IO.Path.GetFileName(value));
					}catch(Exception){
						m_strConfigFile = null;
					}
				}
			}
		}

		public string ConfigurationKey
		{
			get{ return m_strConfigKey;		}
		}

		public bool ReadFromConfigFile
		{
			// True only when the file exists at the time of the call and a non-empty key was set,
			// so both /config and /key are needed for the file layer.
			get{ return ( ((ConfigurationFile != null) && File.Exists(ConfigurationFile)) && ( (ConfigurationKey != null) && (ConfigurationKey.Length > 0)) ); }
		}

		#endregion

		#region Member Variables
		private string[] m_strCmdLineArgs;
		private bool m_bLogging;
		private string m_strDotNetVersion;
		private string m_strDotNetServicePack;
		private string m_strDotNetUrl;
		private string m_strDotNetInstallCmdLineArgs;
		private int m_nDotNetInstallTimeoutSeconds;
		private string m_strConfigFile;
		private string m_strConfigKey;
		#endregion

		#region Init
		// double quotes are escaped with a preceding backslash for interal double quotes
		// backslashes are interpreted literally, unless immediately followed by a double quote
		// if even number of backslashes are followed by a double quote, one backslash is put into the argv for each pair of backslashes, and the double quote is interpreted as a string delimiter
		// if odd number of backslashes are followed by a double quote, one backslash is put into the argv for each pair of backslashes, and the double is interpreted as an escape sequence (adding one double quote ")
		private static string[] SplitArgs(string unsplitArgumentLine)
		{
			int numberOfArgs;
			IntPtr ptrToSplitArgs;
			string[] splitArgs;

			// CommandLineToArgvW allocates one block holding both the pointer array and the
			// strings. That block must be released with LocalFree, which the finally ensures even
			// if reading throws.
			ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);
			if(ptrToSplitArgs == IntPtr.Zero) throw new ArgumentException("Unable to split argument.", new Win32Exception());
 
			try
			{
				splitArgs = new string[numberOfArgs];

				for (int i = 0; i < numberOfArgs; i++)
				{
					// Reads the i-th pointer at offset i * IntPtr.Size, so the walk works in both
					// 32- and 64-bit processes.
					splitArgs[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrToSplitArgs, i * IntPtr.Size));
				}
		
				return splitArgs;
			}
			finally
			{
				LocalFree(ptrToSplitArgs);
			}
		}
		public ConfigSettings()
		{
			this.LoadConfigSettings();
		}
		/// <summary>
		/// Chaining to this() loads the appSettings defaults before any switch is applied, which is
		/// what lets switches override them.
		/// </summary>
		public ConfigSettings(string[] cmdLineArgs) : this()
		{
			LoadCmdLineSettings(cmdLineArgs);
			// The file's argument string is applied as a second pass, so any switch it contains
			// overwrites the command-line value, and CommandLineArgs then holds the file's
			// arguments.
			if(ReadFromConfigFile){
				string args = ReadConfigFile(ConfigurationFile, ConfigurationKey);
				if(args != null && args.Length > 0){
					LoadCmdLineSettings(SplitArgs(args));
				}
			}
		}
		#endregion

		#region Private Functions

		private static ArrayList CreateCommandLineSwitchesList()
		{
			// LoadCmdLineSettings switches on each entry's index in this list, so inserting or
			// reordering entries changes which field a switch sets.
			ArrayList switchList = new ArrayList(){CmdLinePropLogging, CmdLinePropDotNetVersion, CmdLinePropDotNetServicePack, CmdLinePropDotNetUrl, CmdLinePropDotNetInstallCmdLineArgs, CmdLinePropDotNetInstallTimeout, CmdLinePropConfigFile, CmdLinePropConfigKey};
			switchList.TrimToSize();
			return switchList;
		}
		private void LoadCmdLineSettings(string[] cmdLineArgs)
		{
			CommandLineArgs = cmdLineArgs;
			if( (cmdLineArgs != null) && (cmdLineArgs.Length > 0)){
				bool parseOtherArgs = false;
				ArrayList switchList = ConfigSettings.CreateCommandLineSwitchesList();				
				for(int x=0;x<cmdLineArgs.Length;x++){

					// Matching is exact and case-sensitive. A switch's value is not skipped: it
					// reaches the default branch on the next pass, which is harmless because every
					// value-taking switch has already cleared parseOtherArgs.
					int arrayIndex = switchList.IndexOf(cmdLineArgs[x]);

					// A value-taking switch in last position has no value, so its field keeps its
					// earlier setting.
					bool onLastArg = (x >= (cmdLineArgs.Length -1));
					//has trailing value for switch
					switch(arrayIndex){
					case 0:
						parseOtherArgs = false;
						this.m_bLogging = true;
						continue;
					case 1:
						parseOtherArgs = false;
						if(!onLastArg) 
							this.m_strDotNetVersion = cmdLineArgs[x+1];
						continue;
					case 2:
						parseOtherArgs = false;
						if(!onLastArg)
							this.m_strDotNetServicePack = cmdLineArgs[x+1];
						continue;
					case 3:
						parseOtherArgs = false;
						if(!onLastArg)
							this.m_strDotNetUrl = cmdLineArgs[x+1];
						continue;
					case 4:
						// Every later argument that is not a recognised switch is appended with a
						// trailing space until the next switch. For example, /args /q /norestart
						// /v 4.0 yields "/q /norestart ".
						parseOtherArgs = true;
						this.m_strDotNetInstallCmdLineArgs = string.Empty;
						continue;
					case 5:
						parseOtherArgs = false;
						if(!onLastArg){
							try{
								// An unparsable timeout falls back to the 3600-second default
								// rather than keeping the earlier value.
								this.m_nDotNetInstallTimeoutSeconds = Int32.Parse(cmdLineArgs[x+1]);
							}catch{
								this.m_nDotNetInstallTimeoutSeconds = DOTNET_DEFAULT_INSTALLER_TIMEOUT_SEC;
							}
						}
						continue;
					case 6:
						parseOtherArgs = false;
						if(!onLastArg)
							this.ConfigurationFile = cmdLineArgs[x+1];
						continue;
					case 7:
						parseOtherArgs = false;
						if(!onLastArg)
							this.m_strConfigKey = cmdLineArgs[x+1];
						continue;
					default:
						break;
					}
					if(parseOtherArgs)
						this.m_strDotNetInstallCmdLineArgs += cmdLineArgs[x] + " ";
				}
			}
		}

		/// <summary>
		/// Scans an INI-style file for the first line that starts with the key, ignoring case, and
		/// has an '=' after its first character. It returns the trimmed text after that '=', or an
		/// empty string when the file or key is missing. Because the match is by prefix, a key Task
		/// would also match a line Taskbar=1.
		/// </summary>
		public static string ReadConfigFile(string strFileToRead, string strKey)
		{
			string strValue = string.Empty;
			
			FileStream fsIni = null;
			StreamReader srIni  = null;
			if(File.Exists( strFileToRead))
			{
				fsIni = new FileStream(strFileToRead, FileMode.Open, FileAccess.Read, FileShare.Read);
			} 

			if(fsIni != null && fsIni.CanRead && strKey != null && strKey.Length > 0)
			{
				int eqPos;
				string loweredKey=strKey.ToLower();
				string line;
				// The true argument lets the reader detect the encoding from a byte-order mark.
				srIni = new StreamReader(fsIni, true);
				while(srIni.Peek() >= 0)
				{
					line = srIni.ReadLine();
                    if ((line == null) || (line.Length == 0))
                        continue;
					if (line.ToLower().StartsWith(loweredKey))
					{
						eqPos = line.IndexOf("=", 0, line.Length);
						if (eqPos > 0)
						{
							// For the line "ProductFile = setup.msi", eqPos is 12, and the text
							// after it trims to setup.msi.
							strValue = line.Substring(eqPos + 1, line.Length - eqPos - 1);
							break;
						}
					}
				}
			}

			if(srIni != null)
				srIni.Close();
			if(fsIni != null)
				fsIni.Close();
			return strValue.Trim();
		}

		private void LoadConfigSettings()
		{
			// Logging is on only when TurnOnLogging is exactly "1". Missing keys leave the string
			// fields null, while the install arguments become empty and the timeout falls back to
			// 3600 because parsing null throws.
			this.m_bLogging = "1".Equals(ConfigurationSettings.AppSettings.Get("TurnOnLogging"));
			this.m_strDotNetVersion = ConfigurationSettings.AppSettings.Get("DotNetVersion");
			this.m_strDotNetServicePack = ConfigurationSettings.AppSettings.Get("DotNetServicePack");
			this.m_strDotNetUrl = ConfigurationSettings.AppSettings.Get("DotNetUrl");
			string timeoutSec = ConfigurationSettings.AppSettings.Get("DotNetInstallTimeout");
			string cmdLineArgs = ConfigurationSettings.AppSettings.Get("DotNetInstallCommandLineArgs");
			this.m_strDotNetInstallCmdLineArgs = cmdLineArgs == null ? string.Empty : cmdLineArgs;
			try{
				this.m_nDotNetInstallTimeoutSeconds = Int32.Parse(timeoutSec);
			}catch(Exception){
				this.m_nDotNetInstallTimeoutSeconds = DOTNET_DEFAULT_INSTALLER_TIMEOUT_SEC;
			}

		}
		#endregion

		#region Pinvokes

		/// <summary>
		/// SetLastError lets the Win32Exception in SplitArgs capture the failure code.
		/// </summary>
		[DllImport("shell32.dll", SetLastError = true)]
		private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LocalFree(IntPtr hMem);
		#endregion
	}
}
