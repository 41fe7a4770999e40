/*
 * Converts structs to and from raw byte arrays by pinning the array and copying through Marshal at
 * its address, and formats bytes as hex text.
 */
using System.Runtime.InteropServices;

namespace NorlaLia.Core.Device
{
	static class ArrayExtention
	{
		static public string ByteArrayToHexString(byte[] Bytes)
		{
			System.Text.StringBuilder Result = new System.Text.StringBuilder(Bytes.Length * 2);
			string HexAlphabet = "0123456789ABCDEF";

			foreach (byte B in Bytes) {
				Result.Append(HexAlphabet[(int)(B >> 4)]);
				Result.Append(HexAlphabet[(int)(B & 0xF)]);
				// Every byte, the last included, is followed by a comma, so {0x1F, 0xA0} gives
				// "1F,A0,".
				Result.Append(',');
			}

			return Result.ToString();
		}

		public static byte[] ToByteArray<T>(this T structure) where T : struct
		{
			var bytes = new byte[Marshal.SizeOf(structure)];
			GCHandle gch = new GCHandle();

			try
			{
				// Pinning stops the GC from moving the array while Marshal writes to its address,
				// and the finally block frees the handle even if marshaling throws.
				gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				Marshal.StructureToPtr(structure, gch.AddrOfPinnedObject(), false);
			}
			finally
			{
				if (gch.IsAllocated)
				{
					gch.Free();
				}
			}

			return bytes;
		}

		public static T ToStruct<T>(this byte[] buffer) where T : struct
		{
			T tmp = default(T);
			GCHandle gch = new GCHandle();

			try
			{
				gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				tmp = Marshal.PtrToStructure<T>(gch.AddrOfPinnedObject());
			}
			finally
			{
				if (gch.IsAllocated)
				{
					gch.Free();
				}
			}

			return tmp;
		}
	}
}
