/*
 * Maps TestMessage to a configurable name, "text" by default, and resolves only that name back.
 * Built with another name, it cannot read frames written under "text", which lets tests provoke
 * the unknown-type failure.
 */
using System;

namespace ClientServer.Tests
{
	/// <summary>
	/// 测试自己的消息映射(由库的调用方传入): name => TestMessage
	/// </summary>
	public class TestMap : ISerializationMap
	{
		private readonly string _name;

		public TestMap(string name = "text")
		{
			_name = name;
		}

		public string GetMessageNameByMessageType(Type messageType)
		{
			return messageType == typeof(TestMessage) ? _name : null;
		}

		public Type GetMessageTypeByMessageName(string messageName)
		{
			return messageName == _name ? typeof(TestMessage) : null;
		}
	}
}
