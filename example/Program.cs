/*
 * Connects to the host and port given as the first two arguments, using a map that knows only
 * TextMessage, and prints connection changes and arriving messages through the events. It then
 * sends each further argument as a query and prints its reply or failure before disposing. Returns
 * 1 if Run cannot connect, otherwise 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ClientServer;

namespace Example
{
	/// <summary>
	/// 用法: dotnet run --project example -- HOST PORT TEXT...
	/// 连接服务器, 逐个查询每个TEXT并打印回复, 然后断开
	/// </summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			var server = new Server(args[0], int.Parse(args[1]), new TextMessageMap());
			server.ConnectionChanged += (connected, s) => Console.WriteLine("ConnectionChanged: {0}", connected);
			server.MessageArrived += result => Console.WriteLine("MessageArrived: {0}", result.IsSuccessed ? "text, " + ((TextMessage)result.Value).Text.Length + " chars" : result.ErrorMessage);

			if (!await server.Run())
			{
				Console.WriteLine("Run() failed: could not connect to {0}:{1}", args[0], args[1]);
				return 1;
			}

			foreach (var text in args.Skip(2))
			{
				// Each query is awaited before the next one starts, so replies print in argument
				// order.
				var reply = await new QueryObject(new TextMessage { Text = text }).Query(server);
				Console.WriteLine(reply.IsSuccessed ? string.Format("reply ({0} chars): {1}", ((TextMessage)reply.Value).Text.Length, ((TextMessage)reply.Value).Text) : "query failed: " + reply.ErrorMessage);
			}

			server.Dispose();
			return 0;
		}
	}
}
