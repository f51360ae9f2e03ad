/*
 * Wraps Task.Delay, so -1 waits forever and other negative values throw.
 */
using System.Threading.Tasks;

namespace KLicenUtils
{
	public static class Util
	{
		/// <summary>
		/// 延时指定毫秒数
		/// </summary>
		public static Task Delay(int milliseconds)
		{
			return Task.Delay(milliseconds);
		}
	}
}
