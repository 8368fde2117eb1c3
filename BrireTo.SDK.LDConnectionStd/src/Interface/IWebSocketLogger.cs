namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Receives the debug lines of a meter's web socket.
	/// </summary>
	public interface IWebSocketLogger
	{
		void Debug(string message);
	}
}
