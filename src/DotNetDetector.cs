/*
 * Decides whether a required .NET Framework version and service pack are present by reading the
 * framework setup keys under HKEY_LOCAL_MACHINE. The string overload parses a version such as
 * "3.5" and a service pack number, maps the version to DotNetVersionType, and delegates to the
 * enum overload. That overload opens the matching key, checks its Install flag or Release number,
 * then compares its SP value. Both overloads report false instead of throwing on any failure.
 */
namespace MsiInstaller{
	using System;
	using System.Globalization;
	using Microsoft.Win32;

	public class DotNetDetector
	{
		#region Constants

		private const string REGKEY_DOTNET_V11 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322";
		private const string REGKEY_DOTNET_V20 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727";
		private const string REGKEY_DOTNET_V30 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0";
		private const string REGKEY_DOTNET_V35 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
		private const string REGKEY_DOTNET_V4x = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
		
		private const string REGKEY_DOTNET_INSTALL_VALUE_NAME = "Install";
		private const string REGKEY_DOTNET_RELEASE_VALUE_NAME = "Release";
		private const string REGKEY_DOTNET_VERSION_VALUE_NAME = "Version";
		private const string REGKEY_DOTNET_SERVICEPACK_VALUE_NAME = "SP";

		/// <summary>
		/// Decimal equality ignores trailing zeros, so a parsed "2.00" still matches 2.0.
		/// </summary>
		private static readonly decimal DOTNET_V11  = new decimal(1.1);
		private static readonly decimal DOTNET_V20  = new decimal(2.0);
		private static readonly decimal DOTNET_V30  = new decimal(3.0);
		private static readonly decimal DOTNET_V35  = new decimal(3.5);
		private static readonly decimal DOTNET_V40  = new decimal(4.0);
		private static readonly decimal DOTNET_V452 = new decimal(4.52);
		private static readonly decimal DOTNET_V472 = new decimal(4.72);

		private const int DOTNET_V452_Release_Registry_Value = 379893;
		private const int DOTNET_V472_Release_Registry_Value = 461808;
		#endregion

		public static bool MinimumDotNetFrameworkInstalled(string strCommonVersion, string servicePack, out string strVersionInfo)
		{
			strVersionInfo = null;
			bool foundMinimum  = false;
			try{
				if(strCommonVersion != null && strCommonVersion.Length > 0){
					// Invariant culture makes "3.5" parse the same under any thread culture. A
					// version not listed below leaves None, which opens no key and yields false.
					decimal dotNetVersion      = Decimal.Parse(strCommonVersion, CultureInfo.InvariantCulture);

					DotNetVersionType baseVersion  = DotNetDetector.DotNetVersionType.None;
					// Throws on a null or non-numeric service pack, which the catch turns into
					// false.
					int sp               = Int32.Parse(servicePack);
					if(dotNetVersion == DOTNET_V11)
						baseVersion = DotNetVersionType.V11;
					else if(dotNetVersion == DOTNET_V20)
						baseVersion = DotNetVersionType.V20;
					else if(dotNetVersion == DOTNET_V30)
						baseVersion = DotNetVersionType.V30;
					else if(dotNetVersion == DOTNET_V35)
						baseVersion = DotNetVersionType.V35;
					else if(dotNetVersion == DOTNET_V40)
						baseVersion = DotNetVersionType.V40;
					else if(dotNetVersion == DOTNET_V452)
						baseVersion = DotNetVersionType.V452;
					else if(dotNetVersion == DOTNET_V472)
						baseVersion = DotNetVersionType.V472;

					foundMinimum = MinimumDotNetFrameworkInstalled(baseVersion, sp, out strVersionInfo);
				}
			}catch(Exception){
				foundMinimum = false;
			}
			return foundMinimum;
		}
		public static bool MinimumDotNetFrameworkInstalled(DotNetVersionType baseVersion, int servicePack, out string strVersionInfo)
		{
			bool foundMinimum = false;
			strVersionInfo = string.Empty;
			try{
				RegistryKey dotNetRegKey  = null;
				switch(baseVersion){
					case DotNetVersionType.V11:
						dotNetRegKey = Registry.LocalMachine.OpenSubKey(REGKEY_DOTNET_V11);
						break;
					case DotNetVersionType.V20:
						dotNetRegKey = Registry.LocalMachine.OpenSubKey(REGKEY_DOTNET_V20);
						break;
					case DotNetVersionType.V30:
						dotNetRegKey = Registry.LocalMachine.OpenSubKey(REGKEY_DOTNET_V30);
						break;
					case DotNetVersionType.V35:
						dotNetRegKey = Registry.LocalMachine.OpenSubKey(REGKEY_DOTNET_V35);
						break;
					// The three 4.x types share one key and are told apart only by the Release
					// value below.
					case DotNetVersionType.V40: // same as V452 & V472
					case DotNetVersionType.V452:
					case DotNetVersionType.V472:
						dotNetRegKey = Registry.LocalMachine.OpenSubKey(REGKEY_DOTNET_V4x);
						break;
					default:
						break;
				}
				if(dotNetRegKey != null){
					// A missing Version or SP value shows as 0 in this text because of the
					// GetValue default.
					strVersionInfo = string.Format(".Net v{0} sp{1}", dotNetRegKey.GetValue(REGKEY_DOTNET_VERSION_VALUE_NAME, 0), dotNetRegKey.GetValue(REGKEY_DOTNET_SERVICEPACK_VALUE_NAME, 0));
					bool foundBaseVersion = false;
					// Relies on enum declaration order: None through V40 use the Install flag and
					// later members use the Release number, so new members must keep ascending
					// order.
					if(baseVersion <= DotNetVersionType.V40){
						foundBaseVersion = (Convert.ToInt32(dotNetRegKey.GetValue(REGKEY_DOTNET_INSTALL_VALUE_NAME, 0)) > 0 );
					}else{
						// For example, a Release of 461808 or more satisfies both V452 and V472,
						// while 379893 satisfies only V452.
						int version = Convert.ToInt32(dotNetRegKey.GetValue(REGKEY_DOTNET_RELEASE_VALUE_NAME, 0));
						switch(baseVersion){
							case DotNetVersionType.V452:
								foundBaseVersion = (version >= DOTNET_V452_Release_Registry_Value);
								break;
							case DotNetVersionType.V472:
								foundBaseVersion = (version >= DOTNET_V472_Release_Registry_Value);
								break;
							default:
								break;
						}	
					}
					if(foundBaseVersion){
						// Runs only once the base version is found. A missing SP value counts as
						// 0, so a requested service pack of 0 passes.
						foundMinimum = (Convert.ToInt32(dotNetRegKey.GetValue(REGKEY_DOTNET_SERVICEPACK_VALUE_NAME, 0)) >= servicePack );
					}
					dotNetRegKey.Close();
				}
			}catch(Exception){
				foundMinimum = false;
			}
			return foundMinimum;
		}

		public enum DotNetVersionType
		{
			None,
			V11,
			V20,
			V30,
			V35,
			V40,
			V452,
			V472,
		}

	}
}
