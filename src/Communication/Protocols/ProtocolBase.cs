/*
 * Abstract base for a request sent to a device through a port. It holds the port, target address,
 * command bytes, request and response buffers, retry count and mode. Subclasses perform the actual
 * exchange in Execute. The constructor gives every protocol one try, master mode, the default
 * address and empty buffers.
 */
using Communication.Ports;

namespace Communication.Protocols
{
    public abstract class ProtocolBase : IProtocol
    {
        public const uint DEFAULT_DEVICE_ID = 0xFFFFFFFE;

        public const byte DEFAULT_ADDRESS = 0xFE;

        protected IPort m_port;

        private byte m_address;

        public abstract ProtocolResultBase Execute();

        public ProtocolBase()
        {
            Mode = ProtocolMode.Master;
            Retries = 1;
            ResponseOffset = 0;
            IsRequest = true;
            // Goes through the Address setter, so the default value passes its range check.
            Address = DEFAULT_ADDRESS;
            Command = 0;
            CommandOffset = 0;
            RequestData = null;
            ResponseData = null;
        }

        public IPort Communication
        {
            get
            {
                return m_port;
            }
            set
            {
                m_port = value;
            }
        }

        public ProtocolMode Mode { get; set; }

        public bool IsRequest { get; protected set;}

        public byte Address
        {
            get
            {
                return m_address;
            }
            set
            {
                // Only 255 is refused; it throws ProtocolException carrying ILLEGAL_PARAMETERS
                // rather than clamping the value.
                if(value<255)
                {
                    m_address = value;
                }
                else
                    throw new ProtocolException(new Modbus.ModbusProtocolResult(Modbus.ConnectionCodes.ILLEGAL_PARAMETERS));
            }
        }

        public byte Command { get; set; }

        public byte CommandOffset { get; set; }

        public byte[] RequestData { get; set; }

        public byte[] ResponseData { get; protected set; }

        public uint Retries { get; set; }   

        public uint ResponseOffset { get; set; }        
    }
}
