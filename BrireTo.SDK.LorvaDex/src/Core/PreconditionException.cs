using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Core;

public class PreconditionException : Exception
{
	public PreconditionException(string message) : base(message)
	{
	}
	/// <summary>
	/// This method will throw <see cref="PreconditionException"/> when compiled for DEBUG builds only.
	/// </summary>
	/// <param name="valid">If the pre-condition is not met, in which case the application becomes invalid.</param>
	/// <param name="msg">Message to pass along to the exception.</param>
	/// <exception cref="PreconditionException"></exception>
	[Conditional("DEBUG")]
	public static void ThrowIfFalse(bool valid, string msg)
	{
		if (!valid)
			throw new PreconditionException(msg);
	}
}
