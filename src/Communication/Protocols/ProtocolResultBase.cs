/*
 * Result of a protocol exchange: an integer code plus optional text, with ToString giving fixed
 * wording for the four shared codes 0 to 3.
 */
namespace Communication.Protocols
{
    public class ProtocolResultBase
    {
        public const int PROTOCOL_OK = 0;
        public const int PROTOCOL_WRONG_PROTOCOL = 1;
        public const int PROTOCOL_CANNOT_OPEN_COMMUNICATION = 2;
        public const int PROTOCOL_CANNOT_CLOSE_COMMUNICATION = 3;

        /// <summary>
        /// This stays the code only when the parameterless constructor is used; the other
        /// constructors overwrite it.
        /// </summary>
        protected int m_result = PROTOCOL_CANNOT_CLOSE_COMMUNICATION;
        protected string m_add_info = string.Empty;

        public ProtocolResultBase() { }

        public ProtocolResultBase(int code)
        {
            m_result = code;
            m_add_info = string.Empty;
        }

        /// <summary>
        /// Passing text always yields a success code, so this form carries information, not an
        /// error.
        /// </summary>
        public ProtocolResultBase(string add_info)
        {
            m_result = PROTOCOL_OK;
            m_add_info = add_info;
        }

        public int Code
        {
            get
            {
                return m_result;
            }
        }

        public string AdditionalInfo
        {
            get
            {
                return m_add_info;
            }
        }

        public override string ToString()
        {
            switch(m_result)
            {
                case PROTOCOL_OK:
                    return "OK";
                case PROTOCOL_WRONG_PROTOCOL:
                    return "Wrong protocol";
                case PROTOCOL_CANNOT_OPEN_COMMUNICATION:
                    return "Cannot open communication";
                case PROTOCOL_CANNOT_CLOSE_COMMUNICATION:
                    return "Cannot close communication";
            }
            // Any code outside 0 to 3, including codes a subclass defines, falls through to this
            // generic text unless the subclass overrides ToString.
            return "Unknown protocol error";
        }
    }
}
