namespace ServiceController
{
	/// A Windows service on a machine, read through WindowsServiceApi (optionally under other credentials).
	public class ServiceController
	{
		private readonly WindowsServiceApi api;

		public ServiceController(string serviceName, string machineName, string domain, string user, string password)
		{
			api = new WindowsServiceApi(machineName, serviceName, domain, user, password);
		}

		/// <summary>The account the service logs on as.</summary>
		public string LogOnUserName
		{
			get { return api.GetLogOnUserName(); }
		}
	}
}
