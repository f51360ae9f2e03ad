// 消息服务器的替身(stand-in): 真正的消息服务器在这里无法获得。
// 在127.0.0.1:PORT上监听, 同时服务多个客户端, 把收到的每个帧原样(逐字节)写回给发送它的客户端,
// 所以每个请求都以它自己的会话id得到回复。没有预设的回复。
// 启动: dotnet run --project stubs/EchoServer -- PORT
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

public static class EchoServer
{
	public static async Task Main(string[] args)
	{
		var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("EchoServer listening on {0}", listener.LocalEndpoint);
		while (true)
		{
			var client = await listener.AcceptTcpClientAsync();
			_ = Echo(client);
		}
	}

	private static async Task Echo(TcpClient client)
	{
		var remote = client.Client.RemoteEndPoint;
		Console.WriteLine("client {0} connected", remote);
		using (client)
		{
			var stream = client.GetStream();
			try
			{
				await stream.CopyToAsync(stream);
			}
			catch (Exception)
			{
			}
		}
		Console.WriteLine("client {0} left", remote);
	}
}
