/*
 * Converts between structs and their marshalled byte layout by pinning a managed buffer and
 * copying through its address. It also formats bytes as uppercase hex.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NorlaLia.Core.Device
{
    internal static class ArrayExtention
    {
        public static string ByteArrayToHexString(byte[] Bytes)
        {
            StringBuilder Result = new StringBuilder(Bytes.Length * 2);
            string HexAlphabet = "0123456789ABCDEF";

            foreach (byte B in Bytes)
            {
                // High nibble first, then low, and every byte, the last included, is followed by a
                // comma: {0x3C, 0x05} gives "3C,05,".
                Result.Append(HexAlphabet[(int)(B >> 4)]);
                Result.Append(HexAlphabet[(int)(B & 0xF)]);
                Result.Append(',');
            }

            return Result.ToString();
        }

        public static byte[] ToByteArray<T>(this T structure) where T : struct
        {
            // Sized from the struct's marshalled size, which can differ from its managed size.
            byte[] buffer = new byte[Marshal.SizeOf(structure)];
            GCHandle handle = new GCHandle();
            try
            {
                // Pinning keeps the buffer from moving while it is written through its raw
                // address. The finally block releases the handle even if marshalling throws.
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
            return buffer;
        }

        public static T ToStruct<T>(this byte[] buffer) where T : struct
        {
            T result = new T();
            GCHandle handle = new GCHandle();
            try
            {
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                result = Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
            return result;
        }
    }

}
