/*
 * Result of a UdpPort call: a code from UdpPort.Exceptions plus optional extra text. Any code
 * above READ_TIMEOUT_EX is replaced by UNKNOWN_EX.
 */
namespace Communication.Ports
{
	public class UdpPortResult : IPortResult
	{
		int m_last_code = (int)UdpPort.Exceptions.READ_TIMEOUT_EX;
		public UdpPortResult(int code) 
		{
			if (code > m_last_code)
			{
				m_result = (int)UdpPort.Exceptions.UNKNOWN_EX;
			}
			else
			{
                m_result = code;
			}
		}
		public UdpPortResult(int code, string add_info)
		{
			if (code > m_last_code)
			{
				m_result = (int)UdpPort.Exceptions.UNKNOWN_EX;
			}
			else
			{
				m_result = code;
			}
			m_add_info = add_info;
		}

		/// <summary>
		/// Appends ": " and the extra text to the base text. With no extra text, the string ends in
		/// ": ".
		/// </summary>
		public override string ToString()
		{
			string ret_val = string.Empty;
			ret_val += base.ToString();
			ret_val += ": " + m_add_info;
			
			return ret_val;
		}
	}
}
