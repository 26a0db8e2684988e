/*
 * Exception thrown by the UdpPort setters, carrying a UdpPortResult; the default constructor
 * stores the NO_EX code.
 */
namespace Communication.Ports
{
	public class UdpPortException : PortException
	{
		public UdpPortException()
			: base()
		{
			PortData = new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}
		public UdpPortException(UdpPortResult _data)
			: base(_data)
		{
		}
	}
}
