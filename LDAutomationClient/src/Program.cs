/*
 * Starts the client and keeps the process alive until the container's trigger fires; Ctrl+C and
 * process exit both shut the client down.
 */
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace LDAutomationClient;

[SupportedOSPlatform("windows10.0.19041")]
internal static class Program
{
	private static LDAutomationClient ldAutomationClient;
	private static bool shouldExit;

	private static void Main(string[] args)
	{
		var c = new TriggerContainer();
		c.Triggered += Service_Exited;
		Console.CancelKeyPress += OnExit;
		AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

		ldAutomationClient = new(Ioc.Default, c);
		ldAutomationClient.Initialize();

		// Polls once a second, and only Service_Exited, run through the container's trigger, ends
		// the loop.
		while(!shouldExit)
		{
			Thread.Sleep(1000);
		}
	}

	private static void Service_Exited()
		=> shouldExit = true;

	private static void OnExit(object? sender, ConsoleCancelEventArgs e)
		=> Cleanup();

	private static void OnProcessExit(object? sender, EventArgs e)
		=> Cleanup();

	/// <summary>
	/// The null check covers an exit signal that arrives before the client is assigned, since the
	/// handlers are attached first.
	/// </summary>
	private static void Cleanup()
		=> ldAutomationClient?.ShutdownClient();
}

public class TriggerContainer
{
	public event Action? Triggered;

	public void Trigger()
		=> Triggered!.Invoke();
}
