/*
 * End-to-end tests that copy the built exe and its config into a fresh folder for each test
 * instance and write the ini there. Each test runs the exe under mono with stdout captured, then
 * checks the output, the exit code and logs in the instance's own temp folder. Field initialisers
 * give each instance new folders, and m_strPath may be changed before Run.
 */
namespace MsiInstaller.Tests{
	#region Using Directives
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using Xunit;
	#endregion

	// Runs a copy of the built MsiInstaller.exe under Mono in its own folder, with its own
	// registry and temp folder, and the stand-ins on PATH and LD_LIBRARY_PATH
	public class ProgramTests
	{
		#region Members
		private static readonly string m_strBin = AppDomain.CurrentDomain.BaseDirectory;
		private readonly string m_strFolder = NewFolder();
		private readonly string m_strTemp = NewFolder();
		/// <summary>
		/// The test binaries folder comes first, so its programs are found before system ones.
		/// </summary>
		private string m_strPath = m_strBin + ":" + Environment.GetEnvironmentVariable("PATH");
		private string m_strOutput;
		#endregion

		#region Helpers
		public static string NewFolder()
		{
			string strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(strFolder);
			return strFolder;
		}

		/// <summary>
		/// Call once per instance: File.Copy without overwrite throws if the exe is already there.
		/// </summary>
		private int Run(string strIni, params string[] args)
		{
			foreach(string strFile in new string[]{"MsiInstaller.exe", "MsiInstaller.exe.config"})
				File.Copy(Path.Combine(m_strBin, strFile), Path.Combine(m_strFolder, strFile));
			File.WriteAllText(Path.Combine(m_strFolder, "MsiInstaller.ini"), strIni);
			ProcessStartInfo psi = new ProcessStartInfo("mono", "MsiInstaller.exe " + string.Join(" ", args));
			psi.WorkingDirectory = m_strFolder;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["PATH"] = m_strPath;
			psi.EnvironmentVariables["LD_LIBRARY_PATH"] = m_strBin;
			// A fresh registry folder for each run means no .NET version is recorded when the
			// program starts.
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = NewFolder();
			psi.EnvironmentVariables["TMPDIR"] = m_strTemp;
			using(Process process = Process.Start(psi)){
				// Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
				// child.
				m_strOutput = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		// msiexec is started without waiting: wait for its log
		private string MsiLog()
		{
			string strLog = Path.Combine(m_strTemp, "msi_log_file.txt");
			// Polls up to 100 times, 100 ms apart, about 10 s in all. If the Properties line never
			// appears, the final read returns the partial text or throws.
			for(int i = 0; i < 100 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains("Properties:")); i++)
				Thread.Sleep(100);
			return File.ReadAllText(strLog);
		}
		#endregion

		#region Runs
		[Fact]
		public void BootstrapRunInstallsDotNetThenStartsMsiexecWithAllArgs()
		{
			string strProduct = Path.Combine(m_strFolder, "Product.msi");
			File.WriteAllText(strProduct, "");
			// 4.72 is absent from the empty registry, so an upgrade using ndp472.exe from the test
			// binaries is expected before msiexec starts.
			string strIni = string.Format("NetInstaller=/v 4.72 /sp 0 /url {0} /timeout 60 /args /q\nProductFile={1}\n", Path.Combine(m_strBin, "ndp472.exe"), strProduct);

			Assert.Equal(0, Run(strIni, "A=1", "\"B=C:\\My Files\""));
			Assert.Contains("Checking .Net Framework Version...", m_strOutput);
			Assert.Contains(" - Upgrade required!", m_strOutput);
			Assert.Contains("Process Exit Code: 0", m_strOutput);
			// Arguments appear as properties separated by |, with the quotes around B removed.
			Assert.Contains("Package: " + strProduct + "\nProperties: A=1|B=C:\\My Files\n", MsiLog());
		}

		[Fact]
		public void MsiSwitchSkipsDotNetStepAndPassesOnlyLaterArgs()
		{
			// /msi skips the .NET step, and only arguments after it are expected as properties.
			Assert.Equal(0, Run("", "/msi", "C=3"));
			Assert.DoesNotContain("Checking .Net", m_strOutput);
			Assert.Contains("Properties: C=3\n", MsiLog());
		}

		[Fact]
		public void OptionalTaskRunsAndItsExitCodeIsLogged()
		{
			Run("OptionalTask=/bin/false", "/msi");
			Assert.Contains("About to execute the optional task: /bin/false\nProcess Exit Code: 1", m_strOutput);
		}

		[Fact]
		public void BareProductFileIsTakenFromExeFolder()
		{
			Run("ProductFile=Other.msi", "/msi");
			Assert.Contains("Package: " + Path.Combine(m_strFolder, "Other.msi"), MsiLog());
		}

		[Fact]
		public void LogSwitchWritesNetInstallerLogAndFailedDownloadStopsBeforeMsiexec()
		{
			// Unix keeps only the low byte of an exit code, so -2 is seen as 254. Nothing is
			// expected to listen on port 1, so the download fails and msiexec never runs.
			Assert.Equal(-2 & 0xFF, Run("NetInstaller=/log /v 4.72 /sp 0 /url http://127.0.0.1:1/ndp472.exe"));
			Assert.False(File.Exists(Path.Combine(m_strTemp, "msi_log_file.txt")));
			string strLog = File.ReadAllText(Directory.GetFiles(m_strTemp, "NetInstaller_*.txt")[0]);
			Assert.Contains("Download failed", strLog);
			Assert.Contains("Downloaded program not found.", strLog);
			Assert.Contains("Return Code = -2", strLog);
		}
		#endregion

		#region Error Paths
		[Fact]
		public void MsiexecThatCannotStartGivesMinusTwo()
		{
			// Without the test binaries folder on PATH, starting msiexec is expected to fail.
			m_strPath = "/usr/bin:/bin";
			Assert.Equal(-2 & 0xFF, Run("", "/msi"));
		}

		[Fact]
		public void UnparsableVersionIsInvalidConfiguration()
		{
			Run("NetInstaller=/v x.y");
			Assert.Contains("Invalid Configuration", m_strOutput);
			Assert.Contains("Return Code = -1", m_strOutput);
		}

		[Fact]
		public void MissingOptionalTaskIsLogged()
		{
			Run("OptionalTask=/no/such/task", "/msi");
			Assert.Contains("ERROR: Cannot find file for optional task: /no/such/task", m_strOutput);
		}
		#endregion
	}
}
