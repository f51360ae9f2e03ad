/*
 * Computes Adler-32 checksums and converts 32-bit integers to and from big-endian bytes, the
 * helpers MessageConverter uses to frame and verify packets.
 */
using System.Net;

namespace ClientServer
{
	class Codec
	{
		/// <summary>
		/// Continues a running Adler-32 from adler (pass 1 to start) over length bytes at index;
		/// e.g. adler 1 over the single byte 0x61 gives s1 98, s2 98, result 0x00620062. A null
		/// buffer returns 1.
		/// </summary>
		public static int Adler32(int adler, byte[] buffer, int index, int length)
		{
			if (buffer == null)
			{
				return 1;
			}

			long s1 = (adler & 0xffff);
			long s2 = ((adler >> 16) & 0xffff);

			while (length > 0)
			{
				// Blocks of at most 5552 bytes keep the sums small before each modulo.
				int k = length < 5552 ? length : 5552;
				length -= k;
				while (k >= 16)
				{
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					s1 += (buffer[index++] & 0xff); s2 += s1;
					k -= 16;
				}
				if (k != 0)
				{
					do
					{
						s1 += (buffer[index++] & 0xff); s2 += s1;
					}
					while (--k != 0);
				}
				s1 %= 65521L;
				s2 %= 65521L;
			}
			return (int)((s2 << 16) | s1);
		}

		public static byte[] EncodeInt32(int value)
		{
			// Yields big-endian bytes whatever the host order, e.g. 1 becomes 00 00 00 01.
			return System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(value));
		}

		public static int DecodeInt32(byte[] data, int offset)
		{
			var value = System.BitConverter.ToInt32(data, offset);
			return System.Net.IPAddress.NetworkToHostOrder(value);
		}
	}
}
