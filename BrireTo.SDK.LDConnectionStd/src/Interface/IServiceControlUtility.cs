namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Controls the connection server's Windows service; callers only hold and pass it on.
	/// </summary>
	public interface IServiceControlUtility
	{
	}
}
