/*
 * Unit tests for the .NET detector, the downloader, the settings parser and the process runner.
 * Each test sets up its own state: registry values, ini files in fresh temp folders, or a one-shot
 * HTTP server on a free loopback port. The static constructor redirects the registry before any
 * test writes to Registry.LocalMachine.
 */
namespace MsiInstaller.Tests{
	#region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using Microsoft.Win32;
	using MsiInstaller.AppUpdater;
	using Xunit;
	#endregion

	// The public classes, in this process; its registry is a temp folder of its own
	public class ClassTests
	{
		#region Constants
		private const string REGKEY_NDP = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
		#endregion

		static ClassTests()
		{
			// Setting MONO_REGISTRY_PATH here, before any test runs, sends this process's registry
			// writes to a new folder.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", ProgramTests.NewFolder());
		}

		/// <summary>
		/// strValueName is Release for the v4 key and Install for the older key, as the tests use
		/// it. Version and SP are written too.
		/// </summary>
		private static void SetDotNet(string strKey, string strValueName, int nValue, int nServicePack)
		{
			using(RegistryKey key = Registry.LocalMachine.CreateSubKey(REGKEY_NDP + strKey)){
				key.SetValue(strValueName, nValue);
				key.SetValue("Version", "4.7.2");
				key.SetValue("SP", nServicePack);
			}
		}

		private static string IniWith(string strLines)
		{
			string strIni = Path.Combine(ProgramTests.NewFolder(), "MsiInstaller.ini");
			File.WriteAllText(strIni, strLines);
			return strIni;
		}

		#region DotNetDetector
		[Fact]
		public void DotNetCheckReadsReleaseOfV4()
		{
			string strVersionInfo;
			SetDotNet(@"v4\Full", "Release", 461808, 0);
			Assert.True(DotNetDetector.MinimumDotNetFrameworkInstalled("4.72", "0", out strVersionInfo));
			Assert.Equal(".Net v4.7.2 sp0", strVersionInfo);
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// de-DE uses a comma as its decimal separator, so this repeats the check to see that
			// "4.72" still parses.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			bool bFoundWithCommaCulture = DotNetDetector.MinimumDotNetFrameworkInstalled("4.72", "0", out strVersionInfo);
			Thread.CurrentThread.CurrentCulture = culture;
			Assert.True(bFoundWithCommaCulture);
			// A Release one below the value that passed must fail the same check.
			SetDotNet(@"v4\Full", "Release", 461807, 0);
			Assert.False(DotNetDetector.MinimumDotNetFrameworkInstalled("4.72", "0", out strVersionInfo));
		}

		[Fact]
		public void DotNetCheckByInstallServicePackAndUnknownVersions()
		{
			string strVersionInfo;
			SetDotNet("v2.0.50727", "Install", 1, 1);
			Assert.True(DotNetDetector.MinimumDotNetFrameworkInstalled("2.0", "1", out strVersionInfo));
			Assert.False(DotNetDetector.MinimumDotNetFrameworkInstalled("2.0", "2", out strVersionInfo));
			// No keys are written for 9.9 or 3.0, so both checks are expected to fail.
			Assert.False(DotNetDetector.MinimumDotNetFrameworkInstalled("9.9", "0", out strVersionInfo));
			Assert.False(DotNetDetector.MinimumDotNetFrameworkInstalled("3.0", "0", out strVersionInfo));
		}
		#endregion

		#region WebFileLoader
		[Fact]
		public void DownloadFetchesFileFromHttpServer()
		{
			// Binding port 0 lets the OS pick a free port, which is read and then released so that
			// HttpListener can claim it.
			TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
			portFinder.Start();
			string strUrl = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)portFinder.LocalEndpoint).Port);
			portFinder.Stop();
			HttpListener server = new HttpListener();
			server.Prefixes.Add(strUrl);
			server.Start();
			// The server answers one request by echoing its path, so the file's content shows
			// which URL was fetched.
			server.BeginGetContext(delegate(IAsyncResult result){
				HttpListenerContext context = server.EndGetContext(result);
				byte[] content = Encoding.ASCII.GetBytes("path " + context.Request.Url.AbsolutePath);
				context.Response.OutputStream.Write(content, 0, content.Length);
				context.Response.Close();
			}, null);
			List<string> messages = new List<string>();
			string strFolder = ProgramTests.NewFolder();

			WebFileLoader.FileStatusEventHandler handler = new WebFileLoader.FileStatusEventHandler(messages.Add);
			WebFileLoader.OnFileStatusMsg += handler;
			WebFileLoader.Download(strUrl, strFolder, "ndp472.exe");
			// The event is static, so the handler is removed to keep later downloads from adding
			// to this list.
			WebFileLoader.OnFileStatusMsg -= handler;
			server.Stop();

			Assert.Equal("path /ndp472.exe", File.ReadAllText(Path.Combine(strFolder, "ndp472.exe")));
			// "path /ndp472.exe" is 5 + 11 = 16 ASCII bytes.
			Assert.Contains("Downloaded 16 bytes", messages);
		}
		#endregion

		#region ConfigSettings
		[Fact]
		public void IniLineOverridesSwitchesWhichOverrideAppConfig()
		{
			// The NetInstaller line beats the switches (/sp 1 over /sp 3), and a switch it leaves
			// unset keeps its value (/v 2.0). Settings that neither sets take app config defaults,
			// and the Other line is ignored.
			string strIni = IniWith("Other=/sp 5\nNetInstaller=/sp 1 /url ndp.exe\n");
			ConfigSettings settings = new ConfigSettings(new string[]{"/v", "2.0", "/sp", "3", "/config", strIni, "/key", "NetInstaller"});
			Assert.Equal("2.0", settings.DotNetVersion);
			Assert.Equal("1", settings.DotNetServicePack);
			Assert.Equal("ndp.exe", settings.DotNetUrl);
			Assert.Equal("/qb /norestart", settings.DotNetInstallCommandLineArguments);
			Assert.Equal(3600, settings.DotNetInstallTimeoutSeconds);
		}

		[Fact]
		public void IniLineSplitsAsWindowsDoes()
		{
			// Unescaped, the args read a\\\"b c\\\\"d e". Three backslashes and a quote give \" (a
			// literal quote), while four give \\ and open a quoted run, so the args become /q a\"b
			// c\\d e with a trailing space. The non-numeric timeout falls back to 3600.
			string strIni = IniWith("NetInstaller=/url \"C:\\My Files\\ndp.exe\" /args /q a\\\\\\\"b c\\\\\\\\\"d e\" /timeout x /v 4.0\n");
			ConfigSettings settings = new ConfigSettings(new string[]{"/config", strIni, "/key", "NetInstaller"});
			Assert.Equal("C:\\My Files\\ndp.exe", settings.DotNetUrl);
			Assert.Equal("/q a\\\"b c\\\\d e ", settings.DotNetInstallCommandLineArguments);
			Assert.Equal(3600, settings.DotNetInstallTimeoutSeconds);
			Assert.Equal("4.0", settings.DotNetVersion);
		}

		[Fact]
		public void ReadConfigFileMatchesKeyAtLineStartAndTrimsValue()
		{
			string strIni = IniWith("[Setup]\nproductfile = a.msi \n");
			// The key matches case-insensitively and the value is trimmed. A missing key and a
			// missing file both give "".
			Assert.Equal("a.msi", ConfigSettings.ReadConfigFile(strIni, "PRODUCTFILE"));
			Assert.Equal("", ConfigSettings.ReadConfigFile(strIni, "OptionalTask"));
			Assert.Equal("", ConfigSettings.ReadConfigFile(strIni + ".none", "ProductFile"));
		}
		#endregion

		#region utils
		[Fact]
		public void CommandExecuteReturnsExitCode()
		{
			Assert.Equal(3, utils.CommandExecute("/bin/sh", "-c \"exit 3\"", 10000, false, true, false));
		}

		[Fact]
		public void CommandExecuteKillsOnTimeoutAndFailsToStart()
		{
			// The process is expected to be killed at 200 ms, well before sleep's 10 seconds,
			// giving -1; a program that cannot start gives -2.
			Assert.Equal(-1, utils.CommandExecute("/bin/sleep", "10", 200, false, true, false));
			Assert.Equal(-2, utils.CommandExecute("/no/such/program", "", 200, false, true, false));
		}
		#endregion
	}
}
