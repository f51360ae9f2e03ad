/*
 * Checks how MessageConverter builds frames and reports failures, using TestMap and TestMessage.
 * The test turns a message into a frame and reads back its leading Int32 fields: total length at
 * 0, session id (the message hash code) at 4, error code at 8 and compress flag at 12, with a
 * checksum in the last four bytes. ToLocal must then restore the message. ServerTests also use
 * WithErrorCode to fake error replies.
 */
using Xunit;

namespace ClientServer.Tests
{
	public class MessageConverterTests
	{
		/// <summary>
		/// 把帧的错误码改为errorCode并重算校验和
		/// </summary>
		internal static byte[] WithErrorCode(byte[] frame, int errorCode)
		{
			var result = (byte[])frame.Clone();
			Codec.EncodeInt32(errorCode).CopyTo(result, 8);
			// The checksum covers every byte except its own four, so it must be recomputed after
			// the error code changes. Otherwise ToLocal would report a checksum failure instead of
			// the error code.
			Codec.EncodeInt32(Codec.Adler32(1, result, 0, result.Length - 4)).CopyTo(result, result.Length - 4);
			return result;
		}

		/// <summary>
		/// A 5-character text must give compress flag 0 and a 5000-character text flag 1.
		/// </summary>
		[Theory]
		[InlineData(5, 0)]
		[InlineData(5000, 1)]
		public void Message_BecomesFrame_AndComesBackEqual(int textLength, int compressFlag)
		{
			var message = new TestMessage { Text = new string('x', textLength) };
			var frame = MessageConverter.ToNetWork(message, new TestMap()).Value;

			Assert.Equal(frame.Length, Codec.DecodeInt32(frame, 0));
			Assert.Equal(message.GetHashCode(), Codec.DecodeInt32(frame, 4));
			Assert.Equal(compressFlag, Codec.DecodeInt32(frame, 12));
			var back = MessageConverter.ToLocal(frame, new TestMap());
			Assert.True(back.IsSuccessed);
			Assert.Equal(message.GetHashCode(), back.Tag);
			Assert.Equal(message.Text, ((TestMessage)back.Value).Text);
		}

		[Fact]
		public void BrokenFrames_FailWithTheirReason()
		{
			var message = new TestMessage { Text = "hello" };
			var frame = MessageConverter.ToNetWork(message, new TestMap()).Value;

			Assert.Equal("无法找到TestMap对应的message_name", MessageConverter.ToNetWork(new TestMap(), new TestMap()).ErrorMessage);

			var wrongCheckSum = (byte[])frame.Clone();
			// Flipping one bit of byte 20 leaves the length, id, error and flag fields intact, so
			// the expected failure comes from the checksum.
			wrongCheckSum[20] ^= 1;
			Assert.Equal("验证校验和失败", MessageConverter.ToLocal(wrongCheckSum, new TestMap()).ErrorMessage);

			Assert.Equal("消息长度不足", MessageConverter.ToLocal(new byte[19], new TestMap()).ErrorMessage);

			var errorReply = MessageConverter.ToLocal(WithErrorCode(frame, 7), new TestMap());
			Assert.False(errorReply.IsSuccessed);
			Assert.StartsWith("错误码：7, ", errorReply.ErrorMessage);
			Assert.Equal(message.GetHashCode(), errorReply.Tag);

			// A map named "other" cannot resolve the name "text" that the frame carries, so
			// deserializing fails even though the frame itself is sound.
			var unknown = MessageConverter.ToLocal(frame, new TestMap("other"));
			Assert.False(unknown.IsSuccessed);
			Assert.Equal("无法找到text对应的Type,反序列话失败", unknown.ErrorMessage);
		}
	}
}
