// QuickLZ的替身(stand-in): 真正的QuickLZ压缩库在这里无法获得。
// 这里只有库里被调用的compress/decompress, 交给框架的DeflateStream做真实的压缩;
// 输出不是QuickLZ的格式, 所以压缩过的帧(消息体大于4048字节)只有同样使用本替身的对端才能读懂。
using System.IO;
using System.IO.Compression;

namespace KLicenUtils
{
	public static class QuickLZ
	{
		public static byte[] compress(byte[] source, int level)
		{
			var output = new MemoryStream();
			// The level argument is ignored here, whereas QuickLZ itself chooses its compression
			// method by level.
			using (var deflate = new DeflateStream(output, CompressionLevel.Fastest))
			{
				deflate.Write(source, 0, source.Length);
			}
			return output.ToArray();
		}

		public static byte[] decompress(byte[] source)
		{
			var output = new MemoryStream();
			using (var deflate = new DeflateStream(new MemoryStream(source), CompressionMode.Decompress))
			{
				deflate.CopyTo(output);
			}
			return output.ToArray();
		}
	}
}
