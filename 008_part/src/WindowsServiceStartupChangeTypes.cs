namespace ServiceController
{
	/// Startup types WindowsServiceApi.SetStartupType can set.
	public enum WindowsServiceStartupChangeTypes
	{
		Automatic,
		AutomaticDelayedStart,
		Manual,
		Disabled
	}
}
