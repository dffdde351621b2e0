/*
 * Runs as a Windows service that hosts the service implementation on one net.tcp endpoint with
 * transport security. OnStart opens the host and OnStop closes it. Start builds and opens the host
 * by itself, so it can also be called outside the service controller.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using AetherHelperLib;
using AetherServiceLib;

namespace PocketCloudService
{
	class Service : ServiceBase
	{
		public const string Address = "net.tcp://127.0.0.1:8791/PocketCloudService";

		private ServiceHost host;

		public Service()
		{
			ServiceName = "PocketCloudService";
		}

		static void Main()
		{
			ServiceBase.Run(new Service());
		}

		protected override void OnStart(string[] args)
		{
			host = Start();
		}

		protected override void OnStop()
		{
			host.Close();
		}

		public static ServiceHost Start()
		{
			AetherInterfaceImpl service = new AetherInterfaceImpl();
			AetherInterfaceImpl.InitService();

			ServiceHost host = new ServiceHost(service);
			host.AddServiceEndpoint(typeof(IAetherInterface), new NetTcpBinding(SecurityMode.Transport), Address);
			// Find keeps the behavior from being added twice, which the keyed behavior collection
			// rejects with an exception.
			if (host.Description.Behaviors.Find<AetherInterfaceImpl>() == null)
				host.Description.Behaviors.Add(service);
			host.Open();
			return host;
		}
	}
}
