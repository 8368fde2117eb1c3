/*
 * A disposable object with a settable header and nickname.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILegacyCompliant : IDisposable
{
	string Header { get; set; }
	string Nickname { get; set; }
}
