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
			var sendResult = await server.SendMessage(_request, autoResendWhileDisconnect);
			if (!sendResult.IsSuccessed)
			{
				return new Result<object>(false, sendResult.ErrorMessage);
			}

			var tcs = new TaskCompletionSource<Result<object>>();
			Action<Result<object>> hander = null;
			hander = new Action<Result<object>>((responseResult) =>
			{
				if (responseResult.Tag == _request.GetHashCode())
				{
					tcs.SetResult(responseResult);
					server.MessageArrived -= hander;
				}
			});

			server.MessageArrived += hander;

			var result = await tcs.Task;
			return result;
		}
	}
}
