/*
 * Sends one request through a Server and awaits the reply whose Tag equals the request's hash
 * code, completing a TaskCompletionSource from the MessageArrived event.
 */
using KLicenCommon;
using System;
using System.Threading.Tasks;

namespace ClientServer
{
	public class QueryObject
	{
		private object _request;

		public QueryObject(object request)
		{
			_request = request;
		}

		/// <summary>
		/// 查询数据
		/// </summary>
		public async Task<Result<object>> Query(Server server, bool autoResendWhileDisconnect = false)
		{
			var tcs = new TaskCompletionSource<Result<object>>();
			Action<Result<object>> handler = null;
			handler = responseResult =>
			{
				// Other replies are ignored; the handler unsubscribes itself once its match
				// arrives.
				if (responseResult.Tag == _request.GetHashCode())
				{
					tcs.SetResult(responseResult);
					server.MessageArrived -= handler;
				}
			};

			//先注册消息处理器再发送, 回复可能先于发送返回到达
			server.MessageArrived += handler;
			var sendResult = await server.SendMessage(_request, autoResendWhileDisconnect);
			if (!sendResult.IsSuccessed)
			{
				// On send failure the handler is removed and the error returned at once.
				server.MessageArrived -= handler;
				return new Result<object>(false, sendResult.ErrorMessage);
			}

			return await tcs.Task;
		}
	}
}
