/*
 * Checks the lower-level rules that the service's settings and registry jobs depend on: default
 * fallbacks in AppConfiguration, the choice of initial VNC port, and the return codes of the
 * registry helpers.
 */
using AetherServiceLib;
using Microsoft.Win32;
using PocketCloudCommonCode;
using Xunit;

namespace PocketCloudService.Tests
{
	// The rules the jobs rest on; in the service's collection, since they share its settings file and registry.
	[Collection("service")]
	public class RuleTests
	{
		private readonly AppConfiguration config = new AppConfiguration();

		/// <summary>
		/// Asking for the fixture makes xUnit set up the collection's shared state before these
		/// tests run; the instance is not kept.
		/// </summary>
		public RuleTests(ServiceFixture fixture)
		{
		}

		[Fact]
		public void AppConfigurationKeepsEachKeyAndFallsBackToTheDefault()
		{
			config.WriteSettings("IconCache", "/var/cache/icons");
			config.WriteSettings("PocketCloudWebUrl", "https://web.invalid/");
			Assert.Equal("/var/cache/icons", config.ReadSettings("IconCache"));
			Assert.Equal("https://web.invalid/", config.ReadSettings("PocketCloudWebUrl"));

			// A missing key and a non-numeric value both give the default.
			Assert.Equal(7, config.ReadSettingsInteger("TalkPort", 7));
			config.WriteSettings("DisableSleep", "yes");
			Assert.Equal(7, config.ReadSettingsInteger("DisableSleep", 7));

			object obj = new object();
			// Empty JSON gives -1, and an empty object read into a null reference gives -2.
			Assert.Equal(-1, AppConfiguration.GetObjectFromJson("", ref obj));
			obj = null;
			Assert.Equal(-2, AppConfiguration.GetObjectFromJson("{}", ref obj));
		}

		[Fact]
		public void InitialVncPortFollowsVncChoice()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess"))
				key.SetValue("RfbPort", 28800);

			// With VncChoice unset, VncPort wins when present, and otherwise the registry RfbPort
			// 28800 is used. With VncChoice 0, RfbPort is used even though VncPort is set. With
			// VncChoice 1, VncPort is used, or 5900 when it is missing.
			config.WriteSettings("VncChoice", null);
			config.WriteSettings("VncPort", "5902");
			Assert.Equal("5902", AetherInterfaceImpl.GetInitialRightVncPort());
			config.WriteSettings("VncPort", null);
			Assert.Equal("28800", AetherInterfaceImpl.GetInitialRightVncPort());

			config.WriteSettings("VncChoice", "0");
			config.WriteSettings("VncPort", "5902");
			Assert.Equal("28800", AetherInterfaceImpl.GetInitialRightVncPort());

			config.WriteSettings("VncChoice", "1");
			Assert.Equal("5902", AetherInterfaceImpl.GetInitialRightVncPort());
			config.WriteSettings("VncPort", null);
			Assert.Equal("5900", AetherInterfaceImpl.GetInitialRightVncPort());
		}

		[Fact]
		public void RegistryHelpersDeleteAValueAndFallBackOnAMissingKey()
		{
			const string missing = @"Software\Talnerel\Missing";

			Utility.SetDWORDToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "Deleted", 1);
			Utility.DeleteRegistryValue(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "Deleted");
			// After the value is deleted, the getter falls back to its default.
			Assert.Equal(5, Utility.GetDWORDFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "Deleted", 5));

			// On a missing key the getters return their defaults, while the setters return -2.
			Assert.Equal(5, Utility.GetDWORDFromRegistry(Registry.LocalMachine, missing, "Value", 5));
			Assert.Equal("none", Utility.GetStringFromRegistry(Registry.LocalMachine, missing, "Value", "none"));
			Assert.Equal(-2, Utility.SetDWORDToRegistry(Registry.LocalMachine, missing, "Value", 1));
			Assert.Equal(-2, Utility.SetStringToRegistry(Registry.LocalMachine, missing, "Value", "x"));
		}
	}
}
