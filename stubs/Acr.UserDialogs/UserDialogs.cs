// Stand-in for Acr.UserDialogs, which no registry here serves: the dialogs show nothing and return at once.
namespace Acr.UserDialogs;

public interface IUserDialogs
{
    Task AlertAsync(string message, string? title = null, string? okText = null, CancellationToken? cancelToken = null);
}

public class UserDialogsImpl : IUserDialogs
{
    public Task AlertAsync(string message, string? title = null, string? okText = null, CancellationToken? cancelToken = null)
        => Task.CompletedTask;
}
