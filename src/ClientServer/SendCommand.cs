/*
 * Holds one outgoing message with a flag for whether it still needs sending and a counter.
 */
namespace ClientServer
{
    internal class SendCommand
    {
        public SendCommand(object message)
        {
            Message = message;
            NeedSend = true;
            Times = 0;
        }

        public object Message { get; private set; }

        public bool NeedSend { get; set; }

        public int Times { get; set; }
    }
}
