using System;

namespace BrireTo.SDK.TelvoTec.Utilities
{
	/// <summary>
	/// CRC-16 of the Spartan block payloads (polynomial 0x1021, most significant bit first, no
	/// final xor). The seed is the running value, so a CRC chained over two buffers equals one CRC
	/// over their concatenation, as the mergers rely on.
	/// </summary>
	public static class Crc
	{
		private const ushort Polynomial = 0x1021;

		private static readonly ushort[] Table = BuildTable();

		private static ushort[] BuildTable()
		{
			var table = new ushort[256];
			for (int i = 0; i < 256; i++)
			{
				ushort value = (ushort)(i << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					value = (value & 0x8000) != 0 ? (ushort)((value << 1) ^ Polynomial) : (ushort)(value << 1);
				}
				table[i] = value;
			}
			return table;
		}

		public static ushort Crc16(ushort seed, byte[] data, int offset, int length)
		{
			ushort crc = seed;
			for (int i = offset; i < offset + length; i++)
			{
				crc = (ushort)((crc << 8) ^ Table[((crc >> 8) ^ data[i]) & 0xFF]);
			}
			return crc;
		}

		public static ushort Crc16(ushort seed, byte[] data) => Crc16(seed, data, 0, data.Length);
	}
}
