/*
 * Static helpers shared by the parsers: assertions that turn failed format checks into exceptions,
 * readers for zero-terminated and fixed-width strings, and fixed-point readers that delegate
 * conversion to DSMath. Array formatting is also here. Warning routes through Logger, so whether
 * it prints anything depends on Logger's console and file flags.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
 
namespace Glycerin
{
	static class Utils {

        /// <summary>
        /// Throws InvalidDataException; Assert below throws AssertionFailedException instead, which
        /// NitroSection's magic check uses and NCERold catches to retry a different section type.
        /// </summary>
        public static void AssertIDE(bool statement, string messageFormat, params object[] args) {
            if (!statement) {
                throw new InvalidDataException(string.Format(messageFormat, args));
            }
        }

		public static void Assert(bool statement, string messageFormat, params object[] args) {
			if (!statement) {
				throw new AssertionFailedException(string.Format(messageFormat, args));
			}
		}

        /// <summary>
        /// Any nonzero byte fails; an empty array passes.
        /// </summary>
        public static void AssertPadding(byte[] padding, string messageFormat, params object[] args) {
            for (int i = 0; i < padding.Length; i++) {
                if (padding[i] != 0) {
                    throw new InvalidDataException(string.Format(messageFormat, args));
                }
            }
        }

        public static void Warning(string messageFormat, params object[] args) {
            Logger.LogLine(messageFormat, args);
        }

        public static string Read0TerminatedString(BinaryReader reader) {
            StringBuilder sb = new StringBuilder();
            // Reads until a zero char and consumes it; the terminator is not appended.
            for (char c = reader.ReadChar(); c != 0; c = reader.ReadChar()) {
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Read0TerminatedString(BinaryReader reader, int maxLength) {
            StringBuilder sb = new StringBuilder();
            char c;
            // Stops at maxLength without reading further, so a terminator right after a
            // full-length string remains in the stream.
            while (sb.Length < maxLength && (c = reader.ReadChar()) != 0) {
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads string sized maxLength or 0-terminated.
        /// </summary>
        /// <param name="reader">Reader to read from.</param>
        /// <param name="maxlength">Maximum number of chars to read.</param>
        /// <returns>Read string.</returns>
        public static string ReadString(BinaryReader reader, int maxlength) {
            StringBuilder sb = new StringBuilder();
            // PeekChar leaves the zero unread, and the skip below then moves past the rest of the
            // field, so with single-byte chars the reader advances exactly maxlength bytes: for
            // maxlength 16 and "ABC\0" it reads 3 chars and skips 13.
            while (sb.Length < maxlength && (reader.PeekChar() != 0)) {
                sb.Append(reader.ReadChar());
            }
            reader.BaseStream.Position += maxlength - sb.Length;
            return sb.ToString();
        }

        public static float ReadDSF32(BinaryReader reader) {
            //question is, whether we want to return a float,
            //but i'll forget it for now
            uint n = reader.ReadUInt32();
            return Glycerin.DSMath.IntToF32(n);
        }

        public static float ReadDSV16(BinaryReader reader) {
            ushort n = reader.ReadUInt16();
            return Glycerin.DSMath.ShortToV16(n);
        }

        public static float ReadDST16(BinaryReader reader) {
            ushort n = reader.ReadUInt16();
            return Glycerin.DSMath.ShortToT16(n);
        }
	    
		
 
// Arrays
        public static string ArrayToString<T>(T[] array) {
            // Prefixes the element type name, so new int[]{1,2} becomes "System.Int32[1, 2]" and
            // an empty array becomes "System.Int32[]".
            string result = typeof(T).ToString() + "[";
            if (array.Length > 0) {
                result += array[0];
                for (int i = 1; i < array.Length; i++) {
                    result += ", " + array[i];
                }
            }
            return result + "]";
        }
	}
 
	public class AssertionFailedException: Exception {
		public AssertionFailedException() {
		}
		public AssertionFailedException(string message): base(message) {
		}
		public AssertionFailedException(string message, Exception innerException): base(message, innerException) {
		}
	}
}
