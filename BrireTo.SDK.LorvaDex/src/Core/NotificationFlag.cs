/*
 * Declares a flags enum for notifications whose only defined value is None, zero.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core;

[Flags]
public enum NotificationFlag
{
    None = 0
}
