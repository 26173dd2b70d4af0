// Stand-in for the .NET Framework 4.7.2 installer (ndp472.exe): marks .NET 4.7.2 installed
// in the registry it runs against and exits 0.
namespace MsiInstaller.Stubs{
	#region Using Directives
	using Microsoft.Win32;
	#endregion

	class DotNetInstaller
	{
		static int Main(string[] args)
		{
			using(RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")){
				key.SetValue("Install", 1);
				key.SetValue("Release", 461808);
				key.SetValue("Version", "4.7.03062");
				key.SetValue("SP", 0);
			}
			return 0;
		}
	}
}
