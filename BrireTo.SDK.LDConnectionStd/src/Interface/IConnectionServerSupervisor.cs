namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Starts the local connection server and restarts it when it goes away.
	/// </summary>
	public interface IConnectionServerSupervisor
	{
		bool ShouldAutoRestart { get; set; }
		void StartUpConnectionServer(bool isRestart = false);
		void DeregisterDependency();
	}
}
