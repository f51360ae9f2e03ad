/*
 * Holds whether an operation succeeded and an optional failure reason; the one-argument
 * constructor leaves ErrorMessage null.
 */
namespace KLicenCommon
{
	/// <summary>
	/// 操作结果: 是否成功及失败原因
	/// </summary>
	public class Result
	{
		public Result(bool isSuccessed)
			: this(isSuccessed, null)
		{
		}

		public Result(bool isSuccessed, string errorMessage)
		{
			IsSuccessed = isSuccessed;
			ErrorMessage = errorMessage;
		}

		public bool IsSuccessed { get; set; }

		public string ErrorMessage { get; set; }
	}
}
