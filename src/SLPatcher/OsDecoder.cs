/*
 * Decodes a binary OSC-style message into its address and its arguments. Decode reads the
 * null-terminated address, which leaves the position on the next 4-byte boundary. DecodeBinary
 * then walks the comma-led type tag string and takes one argument per tag from the data area that
 * follows it, advancing a shared read position. DecodeBytes puts each multi-byte field into host
 * order so BitConverter can read it. Malformed structure caught by the checks makes the decode
 * return null.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace SLPatcher
{
    public class OsDecoder
    {
        /// <summary>
        /// Reverses size bytes from offset in place on little-endian hosts, turning a big-endian
        /// field into host order, then moves offset past the field either way. Example: 00 00 00 2A
        /// at offset 8 becomes 2A 00 00 00, and offset becomes 12.
        /// </summary>
        public static void DecodeBytes(byte[] array, ref int offset, int size)
        {
            if (BitConverter.IsLittleEndian)
            {
                // Only half the bytes are visited, each swapped with its mirror, so an odd size
                // leaves the middle byte in place.
                int size2 = size / 2;
                for (int i = 0; i < size2; i++)
                {
                    byte tmp = array[offset + i];
                    array[offset + i] = array[(offset + size) - i - 1];
                    array[(offset + size) - i - 1] = tmp;
                }
            }

            offset += size;
        }

        /// <summary>
        /// Takes bytes up to the first zero, or the end of the array, one char per byte, so
        /// multi-byte UTF-8 is not decoded here.
        /// </summary>
        static public String DecodeAddress(byte[] message, ref int pos)
        {
            StringBuilder address = new StringBuilder();
            while (pos < message.Length && message[pos] != 0)
                address.Append((char)message[pos++]);

            // Skips the terminator and rounds up to a multiple of four. A 5-byte address leaves
            // pos at 5, and (5+4)&~3 gives 8. An 8-byte address leaves pos at 8, and the result is
            // 12.
            pos = (pos + 4) & ~3;
            return address.ToString();
        }

        static public Object DecodeBinary(byte[] message, int offset)
        {
            int i = offset;
            int b = offset;

            // The type tag string must start with a comma at offset; otherwise null is returned.
            if (offset < 0 || offset >= message.Length || message[i] != (byte)',')
                return null;

            // b finds the tag string's terminator. It then moves one past it and rounds up to a
            // 4-byte boundary, which is where the argument data starts.
            while (b < message.Length && message[b] != 0)
                b++;

            if (b >= message.Length)
                return null;

            b++;
            while ((b & 3) > 0)
                b++;

            // The bottom list collects top-level arguments. '[' pushes a new list, and ']' pops it
            // and appends it to the list below.
            var lists = new Stack<List<Object>>();
            lists.Push(new List<Object>());

            // i starts on the comma, which matches no case, and stops at the terminator found
            // above. Unknown tags consume no data.
            for (; message[i] != 0; i++)
            {
                switch ((char)message[i])
                {
                    case 's': // string
                        int endIndex;
                        // A string with no terminator before the end of the array makes the whole
                        // message invalid.
                        for (endIndex = b; endIndex < message.Length && message[endIndex] != 0; endIndex++) ;
                        if (endIndex >= message.Length)
                            return null;
                        int length = endIndex - b;
                        lists.Peek().Add(Encoding.UTF8.GetString(message, b, length));

                        endIndex++; // Go past the 0 terminator

                        while ((endIndex & 3) > 0) // Align to the next 32-bit boundary
                            endIndex++;

                        b = endIndex;
                        break;

                    case 'f': // float
                        if (!HasBytes(message, b, 4))
                            return null;
                        OsDecoder.DecodeBytes(message, ref b, 4);
                        // DecodeBytes has already moved b past the field, so the value is read
                        // from b - 4.
                        lists.Peek().Add(BitConverter.ToSingle(message, b - 4));
                        break;

                    case 'c': // unicode character
                    // All four tags are read as signed 32-bit ints, so an 'r' value above
                    // int.MaxValue comes back negative.
                    case 'i': // int32
                    case 'm': // MIDI message. 4 byte MIDI packet. Bytes from MSB to LSB are: port id, status byte, data1, data2
                    case 'r': // uint32
                        if (!HasBytes(message, b, 4))
                            return null;
                        OsDecoder.DecodeBytes(message, ref b, 4);
                        lists.Peek().Add(BitConverter.ToInt32(message, b - 4));
                        break;

                    case 'h': // 64 bit int
                    // The time tag is returned as its raw 64-bit integer, not converted to a date.
                    case 't': // OSC time tag: 64-bit big-endian fixed-point time tag
                        if (!HasBytes(message, b, 8))
                            return null;
                        OsDecoder.DecodeBytes(message, ref b, 8);
                        lists.Peek().Add(BitConverter.ToInt64(message, b - 8));
                        break;

                    case 'd': // 64 bit double
                        if (!HasBytes(message, b, 8))
                            return null;
                        OsDecoder.DecodeBytes(message, ref b, 8);
                        lists.Peek().Add(BitConverter.ToDouble(message, b - 8));
                        break;

                    // T, F and N carry no data bytes, so b stays where it is.
                    case 'T': // boolean true
                        lists.Peek().Add(true);
                        break;
                    case 'F': // boolean false
                        lists.Peek().Add(false);
                        break;
                    case 'N': // nil
                        lists.Peek().Add(null);
                        break;

                    case '[': // array start
                        lists.Push(new List<Object>());
                        break;

                    case ']': // array end
                        // A ']' with no open '[' would otherwise pop the root list.
                        if (lists.Count < 2)
                            return null;
                        List<Object> top = lists.Pop();
                        lists.Peek().Add(top);
                        break;
                }
            }

            // An unclosed '[' makes the whole message invalid, as an unopened ']' does.
            if (lists.Count > 1)
                return null;

            // A single argument is returned on its own, so ",s" yields a string and a lone array
            // yields its inner list. Zero or several arguments come back as the root list.
            if (lists.Peek().Count == 1)
                return lists.Peek()[0];

            return lists.Peek();
        }

        /// <summary>
        /// The subtraction form keeps pos + size from overflowing.
        /// </summary>
        private static bool HasBytes(byte[] message, int pos, int size)
        {
            return pos >= 0 && size <= message.Length - pos;
        }

        static public Object Decode(out String address, byte[] message)
        {
            // The address decode leaves offset on the aligned start of the tags, where
            // DecodeBinary expects the comma.
            int offset = 0;
            address = DecodeAddress(message, ref offset);
            return DecodeBinary(message, offset);
        }
    }
}
