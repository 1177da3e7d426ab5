using System.Buffers.Binary;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// IFC GlobalId: the 128 bits of a GUID, in the order its text shows them, written as 22
    /// characters of 6 bits each (the first carries the top 2 bits).
    /// </summary>
    public static class GlobalId
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string Format(Guid guid)
        {
            var value = BinaryPrimitives.ReadUInt128BigEndian(guid.ToByteArray(bigEndian: true));
            var chars = new char[22];
            for (int i = chars.Length - 1; i >= 0; i--)
            {
                chars[i] = Alphabet[(int)(value & 63)];
                value >>= 6;
            }

            return new string(chars);
        }
    }
}
