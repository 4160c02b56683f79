namespace ServiceController
{
	/// Startup types as WindowsServiceApi.GetStartupType reads them.
	public enum WindowsServiceStartupTypes
	{
		Boot,
		System,
		Auto,
		AutoDelayedStart,
		Manual,
		Disabled
	}
}
