/*
 * Declares a two-way lookup between message Type objects and message name strings.
 */
using System;

namespace ClientServer
{
    /// <summary>
    /// 消息-》类型映射关系接口
    /// </summary>
    public interface ISerializationMap
    {
        string GetMessageNameByMessageType(Type messageType);
        Type GetMessageTypeByMessageName(string messageName);
    }


}
