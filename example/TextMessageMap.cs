/*
 * Maps TextMessage to the wire name "text" and back again; any other type or name gives null.
 */
using System;
using ClientServer;

namespace Example
{
	/// <summary>
	/// 调用方自己的消息映射: 只有一种消息 text => TextMessage
	/// </summary>
	public class TextMessageMap : ISerializationMap
	{
		public string GetMessageNameByMessageType(Type messageType)
		{
			return messageType == typeof(TextMessage) ? "text" : null;
		}

		public Type GetMessageTypeByMessageName(string messageName)
		{
			return messageName == "text" ? typeof(TextMessage) : null;
		}
	}
}
