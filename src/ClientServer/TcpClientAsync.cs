/*
 * Wraps an IPv4 TCP socket in task-based connect, read and write calls built on the Begin/End
 * socket pattern. ConnectAsync creates the socket that ReadAsync and WriteAsync share, closing any
 * earlier one first. Reads and writes loop over partial transfers until the whole buffer is moved.
 * Any socket error becomes a zero-byte count, which clears Connected and ends the loop.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using KLicenCommon;
using System.IO;

namespace ClientServer
{
    internal class TcpClientAsync:IDisposable
    {
        private Socket _socket;
        public bool Connected
        {
            get;private set;
        }

        public async Task<Result> ConnectAsync(string host,int port)
        {
            // Closes any socket left from an earlier connect before a new one is created.
            Dispose();
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await Task.Factory.FromAsync(
                    _socket.BeginConnect(host,port,null,null)
                    ,_socket.EndConnect);
                Connected = true;
                return new Result(Connected);
            }
            catch (Exception ex)
            {
                // Connect failures come back as a failed Result with the exception message instead
                // of being thrown.
                Connected = false;
                return new Result(Connected, ex.Message);
            }
        }

        public async Task<Result<int>> ReadAsync(byte[] buffer)
        {
            int allLength = buffer.Length;
            int crtLength = 0;
            int length = allLength - crtLength;
            // Example: a 10-byte buffer filled by receives of 4 then 6 bytes ends with crtLength
            // 10 and succeeds; 4 then 0 stops at 4 and fails.
            while (length>0)
            {
                int count = await receiveAsync(buffer, crtLength, length);
                if(count > 0)
                {
                    crtLength += count;
                }
                else
                {
                    // A zero count means the peer closed or the receive failed, because
                    // receiveAsync maps every error to 0.
                    Connected = false;
                    break;
                }
                length = allLength - crtLength;
            }
            return new Result<int>(crtLength == allLength,
                "数据接收失败!应接受字节流长度:" + allLength + ",实接收字节流长度为" + crtLength
                ,crtLength);
        }

        //异步调用BeginReceive接收数据，表面上可以像同步模式那样直接请求指定长度的数据。事实上，
        //返回的数据长度可能会小于请求数据长度
        private Task<int> receiveAsync(byte[] buffer,int offset,int length)
        {
            try
            {
                TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
                _socket.BeginReceive(buffer, offset, length,
                    SocketFlags.None,
                    (iar) =>
                    {
                        try
                        {
                            tcs.SetResult(_socket.EndReceive(iar));
                        }catch(Exception)
                        {
                            // An error while ending the receive completes the task with 0 instead
                            // of faulting it.
                            tcs.SetResult(0);
                        }
                    },
                    null);
                return tcs.Task;
            }catch
            {
                // If BeginReceive itself throws, for example when no socket exists yet, an already
                // finished zero count is returned.
                return Task<int>.Factory.StartNew(() => { return 0; });
            }
        }

        public async Task<Result<int>> WriteAsync(byte[] buffer)
        {
            int allLength = buffer.Length;
            int crtLength = 0;
            int length = allLength - crtLength;
            while(length > 0)
            {
                int count = await sendAsync(buffer, crtLength, length);
                if (count > 0)
                {
                    crtLength += count;
                }
                else
                {
                    Connected = false;
                    break;
                }
                length = allLength - crtLength;
            }
            // Unlike ReadAsync, a short write carries an empty message, so only the count shows
            // how far it got.
            return new Result<int>(crtLength == allLength,"", crtLength);
        }


        private Task<int> sendAsync(byte[] buffer,int offset,int length)
        {
            try
            {
                return Task<int>.Factory.FromAsync(
                    _socket.BeginSend(buffer, offset, length, SocketFlags.None, null, null),
                    (iar) => { try { return _socket.EndSend(iar); } catch (Exception) { return 0; } });
            }catch
            {
                return Task<int>.Factory.StartNew(() => { return 0; });
            }
            
        }

        public void Dispose()
        {
            if(_socket != null)
            {
                // Waits up to 5 seconds for queued data to be sent before closing.
                _socket.Close(5);
            }
        }
    }
}
