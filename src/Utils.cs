namespace MsiInstaller{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Reflection;

	/// <summary>
	/// Only static helpers.
	/// </summary>
	public abstract class utils
	{
		#region Constants
		#region Window Show Parameters
		/// <summary>
		/// Specifies how the window is to be shown
		/// </summary>
		private enum WindowShowStates
		{
			/// <summary>
			/// Hide the window and activate another window.
			/// </summary>
			SW_HIDE = 0,
			/// <summary>
			/// Maximize the specified window.
			/// </summary>
			SW_MAXIMIZE = 3,
			/// <summary>
			/// Minimize the specified window and activates the next top-level
			/// window in the Z order.
			/// </summary>
			SW_MINIMIZE = 6,
			/// <summary>
			/// Activate and display the window. If the window is minimized or 
			/// maximized, Windows restores it to its original size and position.
			/// An application should specify this flag when restoring a minimized window.
			/// </summary>
			SW_RESTORE = 9,
			/// <summary>
			/// Activates the window and displays it in its current size and position.
			/// </summary>
			SW_SHOW = 5,
			/// <summary>
			/// Sets the show state based on the SW_* value specified in the 
			/// STARTUPINFO structure passed to the CreateProcess function by the 
			/// program that started the application.
			/// </summary>
			SW_SHOWDEFAULT = 10,
			/// <summary>
			///  Activates the window and displays it as a maximized window.
			/// </summary>       
			SW_SHOWMAXIMIZED = 3,
			/// <summary>
			/// Activates the window and displays it as a minimized window.
			/// </summary>       
			SW_SHOWMINIMIZED = 2,
			/// <summary>
			/// Displays the window as a minimized window. This value is similar to
			/// <see cref="SW_SHOWMINIMIZED"/>, except the window is not actived.
			/// </summary>
			SW_SHOWMINNOACTIVE = 7,
			/// <summary>
			/// Displays the window in its current size and position. This value is 
			/// similar to <see cref="SW_SHOW"/>, except that the window is not 
			/// activated.
			/// </summary>
			SW_SHOWNA = 8,
			/// <summary>
			/// Displays a window in its most recent size and position. This value 
			/// is similar to <see cref="SW_SHOWNORMAL"/>, except that the window 
			/// is not actived.
			/// </summary>
			SW_SHOWNOACTIVATE = 4,
			/// <summary>
			/// Activates and displays a window. If the window is minimized or 
			/// maximized, Windows restores it to its original size and position.
			/// An application should specify this flag when displaying the window 
			/// for the first time.
			/// </summary>
			SW_SHOWNORMAL = 1,
		}
		#endregion
		#endregion

		#region PInvokes

		/// <summary>
		/// Find a window by the class name
		/// </summary>
		/// <param name="lpClassName">The class name</param>
		/// <param name="lpWindowName">The window's name</param>
		/// <returns>A pointer to the found window</returns>
		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		#endregion

		#region Public Functions
		public static void HideConsole()
		{
			Process myProcess = Process.GetCurrentProcess();
			// Looks up a top-level window by this process's main window title, which may match
			// another window with the same title.
			IntPtr ptrWnd     = utils.FindWindow(null, myProcess.MainWindowTitle);
			if(ptrWnd != IntPtr.Zero)
				ShowWindow(ptrWnd, (int)WindowShowStates.SW_HIDE);	
		}
		public static void ShowConsole()
		{
			Process myProcess = Process.GetCurrentProcess();
			IntPtr ptrWnd     = utils.FindWindow(null, myProcess.MainWindowTitle);
			if(ptrWnd != IntPtr.Zero)
				ShowWindow(ptrWnd, (int)WindowShowStates.SW_SHOWNORMAL);
		}

		/// <summary>
		/// Null or empty input gives empty, and ["a","b"] gives "a b".
		/// </summary>
		public static string JoinArray(string[] strArray){
			string argsStr = string.Empty;
			if(strArray!= null && strArray.Length > 0){
				foreach(string str in strArray){
					argsStr += str + " ";
				}
			}
			return argsStr.Trim();
		}
		
		/// <summary>
		/// Returns -2 if the process cannot start, -1 on timeout (after Kill), the child's exit
		/// code when waited, and 0 when not waiting.
		/// </summary>
		public static int CommandExecute(string strFile, string strArguments, int intTimeoutMilliseconds, bool bUseShellExecute, bool bWaitForExit, bool runAsAdmin){
			int exitCode                      = 0;
			ProcessStartInfo psi              = null;
			Process process                   = null;
			psi                               = new ProcessStartInfo();
			psi.FileName                      =  strFile;
			psi.Arguments                     =  strArguments;
			// For a bare name such as msiexec.exe this is empty, and the current directory is
			// used.
			psi.WorkingDirectory              =  Path.GetDirectoryName(strFile);
			psi.UseShellExecute               =  bUseShellExecute;
			// Redirection is only allowed without shell execute. The output is drained
			// asynchronously so the child cannot block on a full pipe.
			psi.RedirectStandardInput = !bUseShellExecute;
			psi.RedirectStandardOutput = !bUseShellExecute;
			psi.RedirectStandardError = !bUseShellExecute;
			if(runAsAdmin){
				// The runas verb takes effect only when bUseShellExecute is true.
				psi.Verb                      =  "runas";
			}

			process                           = new Process();
			process.StartInfo                 = psi;
			try{
				process.Start();
				if(!bUseShellExecute){
					process.BeginOutputReadLine(); //drain the redirected output so that the process cannot block on it
					process.BeginErrorReadLine();
				}
			}catch(Exception ex){
				exitCode = -2; //command not found
				process  = null;
				Program.Log(ex.ToString());
			}
			if(process != null & bWaitForExit){
				// A timeout of 0 returns immediately, so the child is killed unless it has already
				// exited.
				if(!process.WaitForExit(intTimeoutMilliseconds)){
					process.Kill();
					exitCode = -1;
					Program.Log("Timeout. Attempting to Kill process...returning Error Code -1");
				}else{
					exitCode = process.ExitCode;
					Program.Log(string.Format("Process Exit Code: {0}", exitCode));
				}
				process.Close();
			}else if(process != null){
				process.Close();
			}
			return exitCode;
		}

		public static string DetermineFriendFile(string strExtension)
		{
			// The executing assembly's path with the extension swapped, for example setup.exe
			// gives setup.ini.
			return Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, strExtension);
		}
		#endregion
	}
}
