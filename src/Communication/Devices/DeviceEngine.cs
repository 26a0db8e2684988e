/*
 * Runs one request/response exchange for a device on the port and protocol that the communication
 * layer hands in. The constructor binds ExecutionRoutine into the shared m_delegate. Subclasses
 * fill that object with a command code and data, then ask the communication layer to execute it.
 * ExecutionRoutine opens the port and copies the device address and port settings into the
 * protocol. It lets the subclass build the frame through BuildRequest, runs the protocol, writes
 * the result code and data back into m_delegate, and closes the port. Callers read their results
 * from m_delegate after the call returns.
 */
using System;
using Communication.Ports;
using CommunicationModule;
using CommunicationModule.Ports;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;

namespace Communication.Devices
{
    /// <summary>
    /// Base class containing protocol execution routine
    /// </summary>
    public abstract class DeviceEngine: Device
    {
        /// <summary>
        /// Generates protocol package for given protocol
        /// </summary>
        protected abstract void BuildRequest(ProtocolBase protocol);

        public DeviceEngine()
            : base()
        {
            m_comm_settings = new ComPortsettings();
            // The communication layer calls this routine with its port and protocol. Synchro is
            // the lock object that ModbusDevice operations take while they fill and read
            // m_delegate.
            m_delegate.ExecutionRoutine = ExecutionRoutine;
            m_delegate.Synchro = new Object();
        }

        protected void ExecutionRoutine(IPort port, IProtocol protocol)
        {
            var request = protocol as ProtocolBase;
            if (request == null)
            {
                m_delegate.RetCode = new ProtocolResultBase(ErrorCodes.PROTOCOL_NOT_SUPPORTED);
                return;
            }
            if (!OpenPort(port))
            {
                m_delegate.RetCode = new ProtocolResultBase(ErrorCodes.PORT_OPEN_ERROR);
                return;
            }

            // The port is closed again also when the protocol throws.
            try
            {
                request.Communication = port;
                // The protocol checks and sizes frames with the device's command set.
                if (request is ModbusProtocol modbus && m_command is ModbusCommands commands)
                    modbus.CmdType = commands.CommandType;
                // The address is truncated to one byte, so a value of 300 goes out as 44.
                request.Address = (byte)m_address.Value;
                request.Command = m_delegate.CmdCode;
                request.Retries = m_comm_settings.Retries;
                request.ResponseOffset = m_comm_settings.ResponseOffset;
                request.CommandOffset = (byte)m_comm_settings.CommandOffset;
                BuildRequest(request);
                m_delegate.RetCode = request.Execute();
                // Each mode copies back only what it produces. Listener mode also writes the
                // received command and address into m_delegate and m_address, overwriting what the
                // caller set. Slave and unknown modes throw after Execute has already run, and the
                // finally block still closes the port.
                switch (request.Mode)
                {
                    case ProtocolMode.Master:
                        m_delegate.Response = request.ResponseData;
                        break;
                    case ProtocolMode.FastStream:
                        m_delegate.Response = request.ResponseData;
                        break;
                    case ProtocolMode.Listener:
                        m_delegate.IsRequest = request.IsRequest;
                        m_delegate.Request = request.RequestData;
                        m_delegate.Response = request.ResponseData;
                        m_delegate.CmdCode = request.Command;
                        m_address.Value = request.Address;
                        break;
                    case ProtocolMode.Slave:
                        throw new NotSupportedException();
                    default:
                        throw new ArgumentException();
                }
            }
            finally
            {
                // A failed close replaces the result code even after a successful exchange.
                if (!ClosePort(port))
                    m_delegate.RetCode = new ProtocolResultBase(ErrorCodes.PORT_CLOSE_ERROR);
            }
        }

        protected bool OpenPort(IPort port)
        {
            port.ReadTimeout = (Int32)m_comm_settings.ReadTimeout;
            // Speed is changed only on a port that is not open yet, so an already open port keeps
            // its current speed; the read timeout is set either way.
            if (!port.IsOpened() && port.IsSpeedSupported)
                port.Speed = (Int32)m_comm_settings.Speed;
            var status = port.Open();
            // PORT_ALREADY_OPENED counts as success, so a port left open by an earlier caller is
            // reused.
            if ((status.Code != ErrorCodes.SUCCESS) && (status.Code != ErrorCodes.PORT_ALREADY_OPENED))
                return false;
            return true;
        }

        protected bool ClosePort(IPort port)
        {
            if (port.Close().Code != ErrorCodes.SUCCESS)
                return false;
            return true;
        }
    }
}
