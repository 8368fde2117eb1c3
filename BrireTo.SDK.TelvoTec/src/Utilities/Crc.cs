using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec.Utilities
{
	/// <summary>
	/// CRC-16 of the Spartan block payloads (polynomial 0x1021, most significant bit first, no
	/// final xor). The seed is the running value, so a CRC chained over two buffers equals one CRC
	/// over their concatenation, as the mergers rely on. Also the CRC-32 the firmware uploads send.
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

		private static readonly uint[] Table32 = BuildTable32();

		private static uint[] BuildTable32()
		{
			var table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint value = i;
				for (int bit = 0; bit < 8; bit++)
				{
					value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
				}
				table[i] = value;
			}
			return table;
		}

		/// <summary>
		/// CRC-32 (IEEE, as zip) of the data. The seed is a previous result (0 to start), so a CRC
		/// chained over consecutive chunks equals one CRC over all of them, as the uploads send it.
		/// </summary>
		public static uint Crc32(uint seed, IEnumerable<byte> data)
		{
			uint crc = ~seed;
			foreach (var b in data)
			{
				crc = (crc >> 8) ^ Table32[(crc ^ b) & 0xFF];
			}
			return ~crc;
		}

		/// <summary>
		/// CRC-32 of the whole content of the store's file.
		/// </summary>
		public static uint Crc32DataStore(DataStore store)
		{
			uint crc = 0;
			using (var stream = store.GetStream(FileMode.Open, FileAccess.Read))
			{
				var buffer = new byte[65536];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					crc = Crc32(crc, new ArraySegment<byte>(buffer, 0, read));
				}
			}
			return crc;
		}
	}
}
