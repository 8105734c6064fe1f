/*
 * Extension helpers: an enum value's DescriptionAttribute text, conversion of a struct to and from
 * its marshalled bytes through a pinned array, and ASCII decoding of a byte array up to its first
 * zero byte.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ExtensionsLibrary
{
    public static class Extensions
    {
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();

            DescriptionAttribute? description = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>();

            // A value with no field of its own, such as a number outside the enum, has no
            // attribute to find, so the ToString text is returned.
            return description?.Description ?? name;
        }

        public static byte[] ToBytes<T>(this T structure) where T : struct
        {
            // The size is the unmanaged, marshalled size of T, which can differ from its managed
            // size.
            byte[] bytes = new byte[Marshal.SizeOf<T>()];

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }

        public static T ToStructure<T>(this IEnumerable<byte> bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes.ToArray(), GCHandleType.Pinned);

            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        public static string ToNullTerminatedString(this byte[] bytes)
        {
            // With no zero byte, IndexOf gives -1 and the whole array is decoded; for example {
            // 0x41, 0x42, 0, 0x43 } gives "AB".
            int length = Array.IndexOf(bytes, (byte)0);

            return Encoding.ASCII.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }
    }
}
