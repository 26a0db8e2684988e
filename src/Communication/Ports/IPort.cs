/*
 * Describes a byte port: open, close, send, receive with an optional offset while reporting the
 * count read through realRead, clear, and read timeout and speed settings.
 */
namespace Communication.Ports
{
    public interface IPort
    {
        IPortResult Open();
        IPortResult Close();
        bool IsOpened();
        IPortResult Send(object parameters);
        IPortResult Receive(object parameters, ref int realRead);
        IPortResult Receive(object parameters, int offset, ref int realRead);
        int ReminderSize();
        IPortResult Clear();
        int ReadTimeout { get; set; }
        int Speed { get; set; }
        bool IsSpeedSupported { get; }
    }
}
