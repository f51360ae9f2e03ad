namespace Example
{
	/// <summary>
	/// 文本消息
	/// </summary>
	public class TextMessage
	{
		/// <summary>
		/// The only field of the message TextMessageMap names text.
		/// </summary>
		public string Text { get; set; }
	}
}
