/*
 * Tests Server over real loopback sockets. Some tests use an EchoServer that sends every frame
 * back, so a query receives its own request as the reply. Others open their own TcpListener,
 * accept the client socket and read or write raw frames to simulate error codes, compression,
 * dropped peers and reconnects. Listeners bound to port 0 get a port chosen by the OS. Every wait
 * is bounded by Timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using KLicenCommon;
using Xunit;

namespace ClientServer.Tests
{
	/// <summary>
	/// Server的测试: 对端是替身服务器EchoServer, 或者测试自己的监听(断开、错误码、重连)
	/// </summary>
	public class ServerTests
	{
		/// <summary>
		/// Upper bound for each wait, so a missing frame or event fails the test instead of hanging
		/// it.
		/// </summary>
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
		/// <summary>
		/// This static initializer starts the echo server, unawaited, the first time the class is
		/// used; it then keeps listening for the rest of the process.
		/// </summary>
		private static readonly int EchoPort = StartEchoServer();

		private static int StartEchoServer()
		{
			var port = FreePort();
			_ = EchoServer.Main(new[] { port.ToString() });
			return port;
		}

		/// <summary>
		/// Binds port 0 so the OS assigns a free port, then stops the listener, leaving nothing
		/// listening there; tests use this to make connects fail.
		/// </summary>
		private static int FreePort()
		{
			var listener = Listen();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static TcpListener Listen(int port = 0)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			return listener;
		}

		private static Server NewServer(TcpListener listener)
		{
			return new Server("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, new TestMap());
		}

		/// <summary>
		/// Reads one frame. The first four bytes hold the total length including themselves, so the
		/// rest is length minus 4 bytes; for example, a length field of 40 means 36 more bytes.
		/// Each read fails after Timeout, and a peer that closes early makes ReadExactlyAsync
		/// throw.
		/// </summary>
		private static async Task<byte[]> ReadFrame(Socket peer)
		{
			// This NetworkStream does not own the socket, so dropping it leaves peer open for
			// later sends.
			var stream = new NetworkStream(peer);
			var length = new byte[4];
			await stream.ReadExactlyAsync(length).AsTask().WaitAsync(Timeout);
			var frame = new byte[Codec.DecodeInt32(length, 0)];
			length.CopyTo(frame, 0);
			await stream.ReadExactlyAsync(frame, 4, frame.Length - 4).AsTask().WaitAsync(Timeout);
			return frame;
		}

		[Fact]
		public async Task Run_Connects_OrReturnsFalseWhenNothingListens()
		{
			var server = new Server("127.0.0.1", EchoPort, new TestMap());
			var changed = new TaskCompletionSource<bool>();
			server.ConnectionChanged += (connected, s) => changed.TrySetResult(connected);

			Assert.True(await server.Run());
			Assert.True(await changed.Task.WaitAsync(Timeout));
			server.Dispose();

			// FreePort leaves nothing listening, so the connection is refused and Run must return
			// false.
			Assert.False(await new Server("127.0.0.1", FreePort(), new TestMap()).Run());
		}

		[Fact]
		public async Task SendMessage_FailsWhenItCannotConnect()
		{
			var port = FreePort();
			// The server was never Run, so SendMessage attempts the connection itself, and its
			// error text embeds both host and port.
			var result = await new Server("127.0.0.1", port, new TestMap()).SendMessage(new TestMessage { Text = "hello" });

			Assert.False(result.IsSuccessed);
			Assert.Equal("无法连接到服务器127.0.0.1:" + port, result.ErrorMessage);
		}

		[Fact]
		public async Task SendMessage_WhileAnotherIsRetried_IsSentToo()
		{
			var listener = Listen();
			var server = NewServer(listener);
			Assert.True(await server.Run());
			var peer = await listener.AcceptSocketAsync().WaitAsync(Timeout);
			var message = new TestMessage { Text = "again" };

			//映射里没有的消息发送失败, 每2秒重发
			await server.SendMessage(new object());
			await Task.Delay(500);
			await server.SendMessage(message, true);

			// The first frame that arrives must belong to the second message, identified by its
			// session id at offset 4, so the unmapped object still failing does not hold it back.
			Assert.Equal(message.GetHashCode(), Codec.DecodeInt32(await ReadFrame(peer), 4));
			server.Dispose();
		}

		[Fact]
		public async Task Query_ReturnsTheReplyWithItsSessionId()
		{
			var server = new Server("127.0.0.1", EchoPort, new TestMap());
			var request = new TestMessage { Text = "hello" };

			// The echo server returns the request frame unchanged, so the reply carries the
			// request's hash code as Tag and the same text.
			var reply = await new QueryObject(request).Query(server).WaitAsync(Timeout);

			Assert.True(reply.IsSuccessed);
			Assert.Equal(request.GetHashCode(), reply.Tag);
			Assert.Equal("hello", ((TestMessage)reply.Value).Text);
			server.Dispose();
		}

		[Fact]
		public async Task Query_FailsOnAReplyWithAnErrorCode()
		{
			var listener = Listen();
			var server = NewServer(listener);
			// The query starts before the connection is accepted and Run is never called, so the
			// query connects by itself; its request frame is then read from the accepted socket.
			var query = new QueryObject(new TestMessage { Text = "hello" }).Query(server);
			var peer = await listener.AcceptSocketAsync().WaitAsync(Timeout);

			// The request comes back with error code 7 and a recomputed checksum, so the query
			// must fail with that code at the start of its message.
			await peer.SendAsync(MessageConverterTests.WithErrorCode(await ReadFrame(peer), 7));

			var reply = await query.WaitAsync(Timeout);
			Assert.False(reply.IsSuccessed);
			Assert.StartsWith("错误码：7, ", reply.ErrorMessage);
			server.Dispose();
		}

		[Fact]
		public async Task LargeMessage_IsSentCompressed_AndComesBackEqual()
		{
			var listener = Listen();
			var server = NewServer(listener);
			var text = new string('x', 5000);
			var query = new QueryObject(new TestMessage { Text = text }).Query(server);
			var peer = await listener.AcceptSocketAsync().WaitAsync(Timeout);

			var frame = await ReadFrame(peer);
			// At 5000 characters the message is sent compressed, so flag 1 is expected at offset
			// 12; the frame is echoed unchanged and must decompress to the same text.
			Assert.Equal(1, Codec.DecodeInt32(frame, 12));
			await peer.SendAsync(frame);

			Assert.Equal(text, ((TestMessage)(await query.WaitAsync(Timeout)).Value).Text);
			server.Dispose();
		}

		[Fact]
		public async Task PeerDrop_RaisesFailedMessage_ThenDisconnects()
		{
			var listener = Listen();
			var server = NewServer(listener);
			Assert.True(await server.Run());
			var failed = new TaskCompletionSource<Result<object>>();
			var changed = new TaskCompletionSource<bool>();
			server.MessageArrived += result => failed.TrySetResult(result);
			// This sets true only for a disconnect that comes after the failed message, which
			// checks the order: MessageArrived with a failure first, then ConnectionChanged with
			// false.
			server.ConnectionChanged += (connected, s) => changed.TrySetResult(!connected && failed.Task.IsCompleted);

			(await listener.AcceptSocketAsync().WaitAsync(Timeout)).Close();

			Assert.False((await failed.Task.WaitAsync(Timeout)).IsSuccessed);
			Assert.True(await changed.Task.WaitAsync(Timeout));
			Assert.False(server.Connected);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public async Task Reconnect_ToThePeerBack_SendsTheAutoResendMessageAgain(bool replied)
		{
			var listener = Listen();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var server = NewServer(listener);
			var disconnected = new TaskCompletionSource<bool>();
			server.ConnectionChanged += (connected, s) => { if (!connected) disconnected.TrySetResult(true); };
			Assert.True(await server.Run());
			var peer = await listener.AcceptSocketAsync().WaitAsync(Timeout);

			// The message is sent with the second argument true, and the test expects it to be
			// sent again after reconnecting. With replied true the echo arrives before the drop;
			// with false it never does.
			await server.SendMessage(new TestMessage { Text = "again" }, true);
			var frame = await ReadFrame(peer);
			if (replied)
			{
				await peer.SendAsync(frame);
			}
			peer.Close();
			// With the listener stopped, reconnect attempts cannot succeed until the same port is
			// bound again one second later.
			listener.Stop();
			await disconnected.Task.WaitAsync(Timeout);

			// Reconnect is started without awaiting so that it runs while nothing listens; it must
			// complete within Timeout once the listener is back.
			var reconnect = server.Reconnect(10);
			await Task.Delay(1000);
			listener = Listen(port);
			await reconnect.WaitAsync(Timeout);
			Assert.True(server.Connected);
			var again = await ReadFrame(await listener.AcceptSocketAsync().WaitAsync(Timeout));
			// The resent frame must match byte for byte, including its session id and checksum.
			Assert.Equal(frame, again);
			server.Dispose();
			listener.Stop();
		}

		[Fact]
		public async Task Dispose_ClosesTheConnection()
		{
			var server = new Server("127.0.0.1", EchoPort, new TestMap());
			Assert.True(await server.Run());
			var changed = new TaskCompletionSource<bool>();
			server.ConnectionChanged += (connected, s) => changed.TrySetResult(connected);

			server.Dispose();

			// Dispose must raise ConnectionChanged with false.
			Assert.False(await changed.Task.WaitAsync(Timeout));
		}
	}
}
