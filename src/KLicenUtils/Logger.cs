/*
 * Writes each message as one console line with the local time to the millisecond and a bracketed
 * level; the message follows the bracket with no space.
 */
using System;

namespace KLicenUtils
{
	/// <summary>
	/// 日志: 每条一行, 带时间和级别, 输出到控制台
	/// </summary>
	public static class Logger
	{
		public static void Info(string message)
		{
			write("INFO", message);
		}

		public static void Error(string message)
		{
			write("ERROR", message);
		}

		private static void write(string level, string message)
		{
			Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}]{2}", DateTime.Now, level, message);
		}
	}
}
