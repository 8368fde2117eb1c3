/*
 * A behavior trigger action that runs a bound ICommand when its trigger fires. Command and
 * CommandParameter are dependency properties, so both can be data-bound in XAML. When the trigger
 * invokes the action, the bound parameter is preferred, and the argument supplied by the trigger
 * is the fallback.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Helpers;

/// <summary>
/// Execute a command when a behavior is invoked.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class CustomCommandAction : TriggerAction<DependencyObject>
{
    #region DependencyProperties

    /// <summary>
    /// <see cref="DependencyProperty"/> for the <seealso cref="CommandParameter"/> property.
    /// </summary>
    public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
        "CommandParameter", typeof(object), typeof(CustomCommandAction), null);

    /// <summary>
    /// <see cref="DependencyProperty"/> for the <see cref="Command"/> property.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(CustomCommandAction), null);

    #endregion

    #region Properties

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    #endregion Properties

    #region protected Methods

    /// <summary>
    /// Does nothing while detached (no AssociatedObject) or when no command is bound. CanExecute is
    /// asked with the same argument that Execute would get, so a command that refuses that argument
    /// is skipped without any error.
    /// </summary>
    protected override void Invoke(object parameter)
    {
        if (AssociatedObject != null)
        {
            ICommand command = Command;
            if (command != null)
            {
                // A non-null CommandParameter always wins. The trigger's own argument is used only
                // when the bound parameter is null, for example when its binding resolves to
                // nothing.
                if (CommandParameter != null)
                {
                    if (command.CanExecute(CommandParameter))
                    {
                        command.Execute(CommandParameter);
                    }
                }
                else
                {
                    if (command.CanExecute(parameter))
                    {
                        command.Execute(parameter);
                    }
                }
            }
        }
    }

    #endregion
}
