/*
 * Exception thrown by the TcpPort setters, carrying a TcpPortResult; the default constructor
 * stores the NO_EX code.
 */
namespace Communication.Ports
{
	public class TcpPortException : PortException
	{
		public TcpPortException()
			: base()
		{
			PortData = new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}
		public TcpPortException(TcpPortResult _data)
			: base(_data)
		{
		}
	}
}
