/*
 * Wraps a TCP connection to one host and port. It reads length-prefixed messages in a loop, raises
 * MessageArrived for each one, and hands queued outgoing messages to a worker that retries them.
 * SendMessage connects if needed, stores the message in one of two pending collections, and starts
 * sendWorker unless a worker is already running. Auto-resend messages are kept per type, are sent
 * again after every reconnect, and wait for a reply. Other messages are keyed by hash code and get
 * up to three write attempts. ConnectionChanged either starts the worker or flags everything
 * pending for resend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KLicenCommon;
using KLicenUtils;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace ClientServer
{
	public class Server : IDisposable
	{
		/// <summary>
		/// The empty default handlers let startReadLoop and connectOnce raise the events without a
		/// null check.
		/// </summary>
		public event Action<bool, Server> ConnectionChanged = (isConnected, server) => { };
		public event Action<Result<object>> MessageArrived = (result) => { };

		private TcpClientAsync _tcpClient;
		private string _host;
		private int _port;
		private bool _isSending;
		private ISerializationMap _serializationMap;
		/// <summary>
		/// Holds commands to redeliver after a reconnect. SendMessage keeps only the latest message
		/// of each type here.
		/// </summary>
		private List<SendCommand> _autoResendCommandList = new List<SendCommand>();
		/// <summary>
		/// Holds one-shot commands keyed by message.GetHashCode(). An entry is dropped when a
		/// successful result whose Tag equals that key arrives.
		/// </summary>
		private Dictionary<int, SendCommand> _tempCommandDic = new Dictionary<int, SendCommand>();

		public Server(string host, int port, ISerializationMap serializationMap)
		{
			_host = host;
			_port = port;
			_serializationMap = serializationMap;
			_tcpClient = new TcpClientAsync();
			this.ConnectionChanged += this.Server_ConnectionChanged;
			this.MessageArrived += this.Server_MessageArrived;
		}

		private void Server_MessageArrived(Result<object> result)
		{
			// Count is read outside the lock as an early exit. An unsuccessful result never
			// removes an entry.
			if (this._tempCommandDic.Count > 0)
			{
				lock (this._tempCommandDic)
				{
					if (result.IsSuccessed)
					{
						this._tempCommandDic.Remove(result.Tag);
					}
				}
			}
		}

		private void Server_ConnectionChanged(bool isConnected, Server server)
		{
			// Times is not reset here. So a one-shot command that used all three attempts gets one
			// more: Times goes from 3 to 4, and NeedSend becomes false because 4 < 3 fails.
			if (isConnected)
			{
				//开启待发送消息发送线程
				ThreadPool.QueueUserWorkItem(sendWorker);
				return;
			}
			lock (_autoResendCommandList)
			{
				foreach (var command in _autoResendCommandList)
				{
					command.NeedSend = true;
				}
			}

			lock (this._tempCommandDic)
			{
				foreach (var command in this._tempCommandDic.Values)
				{
					command.NeedSend = true;
				}
			}
		}

		/// <summary>
		/// 发送消息
		/// 异步接口
		/// </summary>
		/// <param name="message">消息实例</param>
		/// <param name="autoResendWhileDisconnect">断线重发标识</param>
		/// <returns></returns>
		public async Task<Result> SendMessage(object message, bool autoResendWhileDisconnect = false)
		{
			// If connecting on demand fails, the message is not queued and a failure Result is
			// returned.
			if (!Connected)
			{
				await connectOnce();
			}
			if (!Connected)
			{
				return new Result(false, string.Format("无法连接到服务器{0}:{1}", _host, _port));
			}

			if (autoResendWhileDisconnect)
			{
				lock (_autoResendCommandList)
				{
					// Remove(null) does nothing when no earlier command of this type exists.
					var command = _autoResendCommandList.FirstOrDefault(c => c.Message.GetType() == message.GetType());
					_autoResendCommandList.Remove(command);
					_autoResendCommandList.Add(new SendCommand(message));
				}
			}
			else
			{
				lock (this._tempCommandDic)
				{
					// A message with the same hash code replaces the earlier command. Replies are
					// matched against this same value through their Tag.
					var hashCode = message.GetHashCode();
					var command = this._tempCommandDic.ContainsKey(hashCode) ? this._tempCommandDic[hashCode] : null;
					if (command != null)
					{
						this._tempCommandDic.Remove(hashCode);
					}
					this._tempCommandDic.Add(hashCode, new SendCommand(message));
				}
			}

			// sendWorker checks _isSending again under the lock, so a second worker queued here
			// exits at once.
			if (!this._isSending)
			{
				ThreadPool.QueueUserWorkItem(sendWorker);
			}

			// Success means the message was queued, not delivered.
			return new Result(true);
		}

		/// <summary>
		/// 发送消息线程
		/// </summary>
		/// <param name="state"></param>
		private async void sendWorker(object state)
		{
			// Locking on _autoResendCommandList guards _isSending, so only one worker drains the
			// queues at a time.
			lock (this._autoResendCommandList)
			{
				//已有发送线程时由它发送
				if (_isSending)
				{
					return;
				}
				_isSending = true;
			}
			List<SendCommand> commandList;
			lock (this._autoResendCommandList)
			{
				commandList = this._autoResendCommandList.Where(c => c.NeedSend).ToList();
			}
			// Each auto-resend command waits for its reply before the next is sent. The pause
			// between rounds grows with the highest attempt count: after three failed attempts,
			// the next round waits 6000 ms.
			while (Connected && commandList.Count > 0)
			{
				foreach (var command in commandList)
				{
					var result = await sendSingleMessageAwaitResult(command.Message);
					command.NeedSend = !result.IsSuccessed;
					command.Times += 1;
				}
				lock (this._autoResendCommandList)
				{
					commandList = this._autoResendCommandList.Where(c => c.NeedSend).ToList();
				}
				if (!Connected || commandList.Count == 0)
				{
					break;
				}

				await Util.Delay(2000 * commandList.Max(c => c.Times));
			}

			//遍历待发送消息，发送失败时每2秒重发一次，最多发送3次
			List<SendCommand> tempCommandList;
			lock (this._tempCommandDic)
			{
				tempCommandList = this._tempCommandDic.Values.Where(c => c.NeedSend).ToList();
			}
			// Success here is only a completed write. Times rises 1, 2, 3, and at 3 NeedSend turns
			// false even if the write failed.
			while (Connected && tempCommandList.Count > 0)
			{
				foreach (var command in tempCommandList)
				{
					var result = await sendSingleMessageAsync(command.Message);
					command.Times += 1;
					command.NeedSend = !result.IsSuccessed && command.Times < 3;
				}
				lock (this._tempCommandDic)
				{
					tempCommandList = this._tempCommandDic.Values.Where(c => c.NeedSend).ToList();
				}
				if (!Connected || tempCommandList.Count == 0)
				{
					break;
				}

				await Util.Delay(2000);
			}
			// _isSending is cleared and the pending check runs under both locks. Any command still
			// flagged, such as one added during this run, makes the worker queue a fresh one.
			lock (this._autoResendCommandList)
			{
				lock (this._tempCommandDic)
				{
					_isSending = false;
					//结束前加入的待发送消息由新的发送线程发送
					if (!Connected || !this._autoResendCommandList.Any(c => c.NeedSend) && !this._tempCommandDic.Values.Any(c => c.NeedSend))
					{
						return;
					}
				}
			}
			ThreadPool.QueueUserWorkItem(sendWorker);
		}

		/// <summary>
		/// 发送单条消息
		/// 异步接口
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		private async Task<Result> sendSingleMessageAsync(object message)
		{
			if (!Connected)
			{
				return new Result(false, string.Format("无法连接到服务器{0}:{1}", _host, _port));
			}

			var convertResult = MessageConverter.ToNetWork(message, _serializationMap);
			if (!convertResult.IsSuccessed)
			{
				return new Result(false, convertResult.ErrorMessage);
			}

			var writeResult = await _tcpClient.WriteAsync(convertResult.Value);

			Logger.Info(string.Format(" 发送:{0}{1}", _serializationMap.GetMessageNameByMessageType(message.GetType()), writeResult.IsSuccessed ? "成功" : "失败: " + writeResult.ErrorMessage));
			return new Result(writeResult.IsSuccessed, writeResult.ErrorMessage);
		}

		/// <summary>
		/// 发送单条消息并等待服务器返回结果
		/// 异步接口
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		private async Task<Result<object>> sendSingleMessageAwaitResult(object message)
		{
			// The handler completes tcs on a result tagged with this message's hash code. It also
			// completes on a failed read while disconnected, so a dropped connection ends the
			// wait.
			var tcs = new TaskCompletionSource<Result<object>>();
			Action<Result<object>> handler = null;
			handler = responseResult =>
			{
				//回复到达或连接断开(接收失败)时结束等待
				if (responseResult.Tag == message.GetHashCode() || !responseResult.IsSuccessed && !this.Connected)
				{
					tcs.SetResult(responseResult);

					//移除消息处理器
					this.MessageArrived -= handler;
				}
			};
			//先注册消息处理器再发送, 回复可能先于发送返回到达
			this.MessageArrived += handler;
			var result = await this.sendSingleMessageAsync(message);
			if (!result.IsSuccessed)
			{
				this.MessageArrived -= handler;
				return new Result<object>(false, result.ErrorMessage);
			}
			// This finishes only through the handler above: on a matching reply, or on a failed
			// read after disconnecting.
			return await tcs.Task;
		}

		/// <summary>
		/// 开始异步读取循环
		/// </summary>
		private async void startReadLoop()
		{
			// Every read result, failed or not, goes to MessageArrived. When the connection drops,
			// the loop exits and raises ConnectionChanged with the current Connected value.
			while (this.Connected)
			{
				var result = await this.ReadMessageAsync();
				if (!result.IsSuccessed)
				{
					Logger.Error(string.Format(" 接收消息失败:{0}", result.ErrorMessage));
				}
				else
				{
					var messageName = _serializationMap.GetMessageNameByMessageType(result.Value.GetType());
					// Received messages whose names contain any of these three substrings are not
					// logged.
					if (!messageName.Contains("LocationReport") && !messageName.Contains("OnlineStatus") && !messageName.Contains("AlarmReport"))
					{
						Logger.Info(string.Format(" 接收 :{0}成功", messageName));
					}
				}
				this.MessageArrived(result);
			}
			this.ConnectionChanged(this.Connected, this);
		}

		/// <summary>
		/// 异步读取一个消息
		/// 异步接口
		/// </summary>
		/// <returns></returns>
		public async Task<Result<object>> ReadMessageAsync()
		{
			// The 4-byte length prefix counts itself. A header decoding to 20 gives a 16-byte
			// body, and header plus body are passed to MessageConverter.ToLocal together.
			var lenBytes = new byte[4];
			var lenRead = await this._tcpClient.ReadAsync(lenBytes);
			if (!lenRead.IsSuccessed)
			{
				return new Result<object>(false, lenRead.ErrorMessage);
			}

			var bodyLen = Codec.DecodeInt32(lenBytes, 0) - 4;
			var bodyBytes = new byte[bodyLen];
			var bodyRead = await this._tcpClient.ReadAsync(bodyBytes);
			if (!bodyRead.IsSuccessed)
			{
				return new Result<object>(false, bodyRead.ErrorMessage);
			}
			var data = new List<byte>();
			data.AddRange(lenBytes);
			data.AddRange(bodyBytes);
			var receiveMessage = MessageConverter.ToLocal(data.ToArray(), this._serializationMap);
			if (!receiveMessage.IsSuccessed)
			{
				// Tag is kept even when conversion fails, so handlers can still match the result
				// to a sent message.
				return new Result<object>(false, receiveMessage.ErrorMessage) { Tag = receiveMessage.Tag };
			}
			return new Result<object>(true, receiveMessage.Value, receiveMessage.Tag);
		}

		/// <summary>
		/// 开始连接并在连接成功后接收客户端发来的数据
		/// </summary>
		/// <returns></returns>
		public async Task<bool> Run()
		{
			await this.connectOnce();
			return this.Connected;
		}

		/// <summary>
		/// 重新连接
		/// </summary>
		/// <param name="timeout"></param>
		/// <returns></returns>
		public async Task Reconnect(int timeout)
		{
			var sw = new Stopwatch();
			sw.Start();
			// timeout is in seconds. With timeout 10, attempts repeat about every 3 seconds plus
			// connect time until connected or 10000 ms pass. The loop is skipped if already
			// connected.
			while (!this.Connected && sw.ElapsedMilliseconds < timeout * 1000)
			{
				await this.connectOnce();
				if (this.Connected || sw.ElapsedMilliseconds >= timeout * 1000)
				{
					break;
				}
				await Util.Delay(3000);
			}
		}

		/// <summary>
		/// 连接一次
		/// </summary>
		/// <returns></returns>
		private async Task connectOnce()
		{
			if (!this.Connected)
			{
				Logger.Info(string.Format("正在连接{0}:{1}……", _host, _port));
				var connectResult = await this._tcpClient.ConnectAsync(_host, _port);
				Logger.Info(string.Format("连接 {0}:{1}{2}", _host, _port, connectResult.IsSuccessed ? "成功" :("失败:" + connectResult.ErrorMessage)));
                // The check reads Connected, not connectResult. The read loop starts before
                // ConnectionChanged(true), so replies to the messages that worker resends can be
                // received.
                if (Connected)
                {
					this.startReadLoop();
					this.ConnectionChanged(this.Connected, this);
                }
			}
		}

		/// <summary>
		/// 断开连接并释放资源
		/// </summary>
		public void Dispose()
		{
			// Pending commands are discarded and the TCP client is disposed, but both events keep
			// their handlers.
			_autoResendCommandList.Clear();
			this._tempCommandDic.Clear();
			_tcpClient.Dispose();
		}

		public bool Connected
		{
			get
			{
				// Every connection check in this class reads this value from the TcpClientAsync
				// instance.
				return _tcpClient.Connected;
			}
		}
	}
}
