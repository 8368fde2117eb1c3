/*
 * Async contract that takes a source and a destination stream and reports success as a bool.
 */
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.Tools.WinSpecific.Utilities
{
	public interface IZipDecompressor
	{
		Task<bool> Decompress( Stream source, Stream dest );
	}
}
