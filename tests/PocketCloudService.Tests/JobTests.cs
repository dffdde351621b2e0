using System;
using AetherHelperLib;
using Xunit;

namespace PocketCloudService.Tests
{
	[Collection("service")]
	public class JobTests
	{
		private readonly ServiceFixture fixture;

		public JobTests(ServiceFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void LoginNotifiesTheAppOfTheLoginAndEachDevice()
		{
			AppCallbacks app = new AppCallbacks();
			IAetherInterface service = app.Connect();

			Assert.Equal(ILoginStatus.LOGINERR_OK, service.Login("user@example.com", "token-1", "refresh-1"));
			Assert.Equal(ILoginStatus.LOGINERR_OK, app.Next(app.Logins));
			string[] devices = { app.Next(app.Presences), app.Next(app.Presences) };
			Array.Sort(devices);
			Assert.Equal(new[] { "pc-1 Office PC PRESENCE_STATE_ONLINE COMPUTER_WINDOWS 2.7.15", "phone-1 Phone PRESENCE_STATE_ONLINE MOBILE_OS_IOS 3.1.0" }, devices);
			string username;
			Assert.Equal(ILoginState.LOGIN_STATE_ONLINE, service.GetLoginState(out username));
			Assert.Equal("user@example.com/PocketCloud", username);

			Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, service.Login("user@example.com", "", "refresh-1"));
		}
	}
}
