/*
 * Adds a value and an int Tag to Result. The parameterless constructor gives a failed result with
 * a default value. Only the value-and-tag constructor sets Tag; the others leave it 0.
 */
namespace KLicenCommon
{
	/// <summary>
	/// 带返回值的操作结果, Tag为消息的会话id(消息的hashcode)
	/// </summary>
	public class Result<T> : Result
	{
		public Result()
			: base(false)
		{
		}

		public Result(bool isSuccessed, string errorMessage)
			: base(isSuccessed, errorMessage)
		{
		}

		public Result(bool isSuccessed, T value)
			: base(isSuccessed)
		{
			Value = value;
		}

		public Result(bool isSuccessed, string errorMessage, T value)
			: base(isSuccessed, errorMessage)
		{
			Value = value;
		}

		public Result(bool isSuccessed, T value, int tag)
			: this(isSuccessed, value)
		{
			Tag = tag;
		}

		public T Value { get; set; }

		public int Tag { get; set; }
	}
}
