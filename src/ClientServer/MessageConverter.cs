/*
 * Turns a message object into a framed byte packet and back. ToNetWork wraps the JSON of the
 * object with its registered name, compresses large bodies with QuickLZ, prepends four big-endian
 * header ints and appends an Adler-32 checksum. ToLocal reverses these steps and returns the
 * session id in Tag, with ISerializationMap mapping names to types.
 */
using KLicenCommon;
using KLicenUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ClientServer
{

	class MessageObject
	{
		public string message_name { get; set; }
		public object message_content { get; set; }
	}

	/// <summary>
	/// 本类作用:把消息对象转换成网络传输格式,或者把网络传输格式对象转换成强类型对象
	/// 消息格式为json, 消息结构如下
	/// 
	/// {
	///		message_name:string,
	///		message_content:object
	///	}
	/// </summary>
	class MessageConverter
	{
		/// <summary>
		/// Header and trailer field sizes in bytes; together they make the 20-byte overhead of
		/// every packet.
		/// </summary>
		static int TotalLengthSize = 4;
		static int SessionIdSize = 4;
		static int ErrorCodeSize = 4;
		static int CompressFlagSize = 4;
		static int CheckSumSize = 4;

		/// <summary>
		/// 转换成网络传输格式
		/// 头部协议如下：
		///	int32 消息总长度(包含头部和校验和) => 4byte
		/// int32 message的hashcode => 作为发送的消息和反馈消息对应关系的唯一标志 => 4byte
		/// int32 错误码 => 4byte
		/// int32 是否启用了压缩, 压缩率的前提是消息大于4k => 4byte
		/// byte[] 消息体
		/// byte[] int32 校验和
		/// </summary>
		internal static Result<byte[]> ToNetWork(object message, ISerializationMap serializationMap)
		{
			var messageName = serializationMap.GetMessageNameByMessageType(message.GetType());
			if (string.IsNullOrEmpty(messageName))
				return new Result<byte[]>(false, "无法找到" + message.GetType().Name + "对应的message_name");

			// The name goes into the JSON text as is, and the serialized message becomes
			// message_content, which ToLocal later extracts by regex.
			var messageObject = "{\"message_name\": \"" + messageName + "\", \"message_content\": " + JsonHelper.Serialize(message) + "}";
			var compressFlag = 0;
			byte[] messageBuffer = Encoding.UTF8.GetBytes(messageObject);

			//消息大于4k,则就进行压缩
			if (messageBuffer.Length > 4048)
			{
				compressFlag = 1;
				messageBuffer = QuickLZ.compress(messageBuffer, 1);
			}

			// Total length counts header, body and checksum, e.g. a 100-byte body gives
			// 4+4+4+4+100+4 = 120.
			var totalLengthBuffer = Codec.EncodeInt32(MessageConverter.TotalLengthSize + MessageConverter.SessionIdSize + MessageConverter.ErrorCodeSize + MessageConverter.CompressFlagSize + messageBuffer.Length + MessageConverter.CheckSumSize);
			List<byte> protocolBuffer = new List<byte>();
			protocolBuffer.AddRange(totalLengthBuffer);
			// The request's hash code is sent as the session id; the reply carries it back so
			// QueryObject can match it.
			protocolBuffer.AddRange(Codec.EncodeInt32(message.GetHashCode()));
			protocolBuffer.AddRange(Codec.EncodeInt32(0));
			protocolBuffer.AddRange(Codec.EncodeInt32(compressFlag));
			protocolBuffer.AddRange(messageBuffer);

			// The checksum covers every byte written so far, header included, and ToLocal
			// recomputes it over the same span.
			var checkSum = Codec.Adler32(1, protocolBuffer.ToArray(), 0, protocolBuffer.Count);
			var checkSumBuffer = Codec.EncodeInt32(checkSum);
			protocolBuffer.AddRange(checkSumBuffer);

			return new Result<byte[]>(true, protocolBuffer.ToArray());
		}

		/// <summary>
		/// 传输格式转换和强类型对应
		/// </summary>
		internal static Result<object> ToLocal(byte[] dataBuffer, ISerializationMap serializationMap)
		{
			var minimumLength = MessageConverter.TotalLengthSize + MessageConverter.SessionIdSize + MessageConverter.ErrorCodeSize + MessageConverter.CompressFlagSize + MessageConverter.CheckSumSize;
			if (dataBuffer == null || dataBuffer.Length < minimumLength)
			{
				return new Result<object>(false, "消息长度不足");
			}

			var checkSum = Codec.Adler32(1, dataBuffer, 0, dataBuffer.Length - MessageConverter.CheckSumSize);
			var compareCheckSum = Codec.DecodeInt32(dataBuffer, dataBuffer.Length - MessageConverter.CheckSumSize);
			if (checkSum != compareCheckSum)
			{
				return new Result<object>(false, "验证校验和失败");
			}

			var offset = MessageConverter.TotalLengthSize;
			var sessionId = Codec.DecodeInt32(dataBuffer, offset);
			offset += MessageConverter.SessionIdSize;

			var errorCode = Codec.DecodeInt32(dataBuffer, offset);
			offset += MessageConverter.ErrorCodeSize;

			var compressFlag = Codec.DecodeInt32(dataBuffer, offset);
			offset += MessageConverter.CompressFlagSize;

			// Body length is the buffer length minus the 20 overhead bytes, e.g. 120 − 20 = 100.
			byte[] messageBuffer = new byte[dataBuffer.Length - MessageConverter.TotalLengthSize - MessageConverter.SessionIdSize - MessageConverter.ErrorCodeSize - MessageConverter.CompressFlagSize - MessageConverter.CheckSumSize];
			System.Buffer.BlockCopy(dataBuffer, offset, messageBuffer, 0, messageBuffer.Length);

			if (compressFlag != 0)
			{
				messageBuffer = QuickLZ.decompress(messageBuffer);
			}

			var messageStr = Encoding.UTF8.GetString(messageBuffer);

			// Tag carries the session id even on failure, so a waiting query still receives error
			// replies.
			var result = new Result<object> { Tag = sessionId };

			// With a non-zero error code the body text goes into ErrorMessage unparsed.
			if (errorCode != 0)
			{
				result.IsSuccessed = false;
				result.ErrorMessage = "错误码：" + errorCode + ", " + messageStr;
				return result;
			}

			// Name and content are cut from the JSON text by regex, so they depend on the exact
			// "key": spacing ToNetWork writes.
			var regex = new Regex(@"{.*""message_name"": ""(.*?)"".*}", RegexOptions.Multiline);
			var messageName = regex.Match(messageStr).Groups[1].Value;

			regex = new Regex(@"{.*""message_content"": ({.*}).*}", RegexOptions.Multiline);
			var messageContentStr = regex.Match(messageStr).Groups[1].Value;

			var messageType = serializationMap.GetMessageTypeByMessageName(messageName);
			if (messageType == null)
			{
				result.IsSuccessed = false;
				result.ErrorMessage = "无法找到" + messageName + "对应的Type,反序列话失败";
				return result;
			}

			result.IsSuccessed = true;
			result.Value = JsonHelper.Deserialize(messageContentStr, messageType);

			return result;
		}
	}
}
