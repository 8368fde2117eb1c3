/*
 * Async message-box contract with info, warning and error shortcuts plus a general
 * ShowMessageAsync that takes an explicit LDMessageBoxImage. Each returns the LDMessageBoxResult
 * for the given LDMessageBoxButton set.
 */
using BrireTo.SDK.LDDialogServiceStd;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IShowMessage
{
    Task<LDMessageBoxResult> ShowInfoMessageAsync(
       string title, string message, LDMessageBoxButton button);

    Task<LDMessageBoxResult> ShowWarningMessageAsync(
        string title, string message, LDMessageBoxButton button);

    Task<LDMessageBoxResult> ShowErrorMessageAsync(
        string title, string message, LDMessageBoxButton button);

    Task<LDMessageBoxResult> ShowMessageAsync(
        string title, string message, LDMessageBoxButton button, LDMessageBoxImage image);
}
