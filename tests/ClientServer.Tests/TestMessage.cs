/*
 * Single-string payload that the tests send and compare by its Text.
 */
namespace ClientServer.Tests
{
	public class TestMessage
	{
		public string Text { get; set; }
	}
}
