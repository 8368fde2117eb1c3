using System.Diagnostics;

namespace BrireTo.SelmeVex.LDWebSockets;

/// <summary>Levels of the websocket log, least to most severe.</summary>
public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal }

/// <summary>The log a <see cref="WebSocket"/> writes its connection steps to.</summary>
public interface IWebSocketLogger
{
    LogLevel Level { get; set; }
    void Trace(string message);
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Fatal(string message);
}

/// <summary>Writes the messages at or above <see cref="Level"/> to the debug output.</summary>
public class Logger : IWebSocketLogger
{
    public Logger(LogLevel level = LogLevel.Error) => Level = level;

    public LogLevel Level { get; set; }

    private void Output(LogLevel level, string message)
    {
        if (level >= Level)
            System.Diagnostics.Debug.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{level,-5}|{message}", "LDWebSockets");
    }

    public void Trace(string message) => Output(LogLevel.Trace, message);
    public void Debug(string message) => Output(LogLevel.Debug, message);
    public void Info(string message) => Output(LogLevel.Info, message);
    public void Warn(string message) => Output(LogLevel.Warn, message);
    public void Error(string message) => Output(LogLevel.Error, message);
    public void Fatal(string message) => Output(LogLevel.Fatal, message);
}
