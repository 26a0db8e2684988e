/*
 * Exception thrown by the ComPort setters and queue-size getters, carrying a ComPortResult; the
 * default constructor stores NO_EX.
 */
namespace Communication.Ports
{
	public class ComPortException : PortException
	{
		public ComPortException()
			: base()
		{
			PortData = new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
		public ComPortException(ComPortResult _data)
			: base(_data)
		{
		}
	}
}
