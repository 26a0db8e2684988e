/*
 * Holds a device's identity, its place in a parent/child tree and its link to a communication
 * module and channel index, and drives firmware programming through an optional programming
 * protocol. ProgrammingProtocol must be set before RunProgramming or StopProgramming do anything;
 * with no protocol both return null. When the caller gives no port, RunProgramming borrows the
 * module's port for the channel, switches it to ProgrammingBaudRate and restores the old speed
 * once a final status is reported. The protected fields and the nested ExecutionDelegate carry one
 * command's parameters and result for derived device classes.
 */
using System;
using System.Collections.Generic;

using Communication.Ports;
using Communication.Protocols;
using CommunicationModule;
using CommunicationModule.Ports;
using CommunicationModule.Protocols.Programming;
using Communication.Protocols.Modbus.Commands;

namespace Communication.Devices
{
    /// <summary>
    /// Derived classes send their commands through m_communication, using m_communication_index as
    /// the channel and m_delegate as the command's parameters and result.
    /// </summary>
    public abstract class Device
    {
        public Device()
        {
            // Defaults come from ProtocolBase. The communication link stays unset (index -1,
            // module null) until Communication is assigned, and no programming protocol exists
            // until ProgrammingProtocol is set.
            m_id = ProtocolBase.DEFAULT_DEVICE_ID;
            m_address = new Address();
            m_name = String.Empty;
            m_description = String.Empty;
            m_parent = null;
            m_children = new DeviceList();

            m_comm_settings = null;
            m_communication_index = -1;
            m_communication = null;

            m_delegate = new ExecutionDelegate();

            m_command = null;
            m_programming = null;
        }

        public uint ID { get { return m_id; } set { m_id = value; } }
        public Address Addr { get { return m_address; } set { m_address = value; } }
        public String Name { get { return m_name; } set { m_name = value; } }
        public String Description { get { return m_description; } set { m_description = value; } }
        public Device Parent { get { return m_parent; } set { m_parent = value; } }
        public DeviceList Children { get { return m_children; } set { m_children = value; } }


        /// <summary>
        /// Index and module are read and written as one pair. The index is the channel passed to
        /// every Execute call on the module.
        /// </summary>
        public KeyValuePair<int, CommunicationModule.CommunicationModule> Communication
        {
            get
            {
                return new KeyValuePair<int, CommunicationModule.CommunicationModule>(m_communication_index, m_communication);
            }

            set
            {
                m_communication_index = value.Key;
                m_communication = value.Value;
            }
        }

        public CommSettings CommunicationSettings { get { return m_comm_settings; } set { m_comm_settings = value; } }

        public ProgrammingProtocols ProgrammingProtocol
        {
            get
            {
                if (m_programming == null)
                {
                    return ProgrammingProtocols.NotSet;
                }
                else
                {
                    return m_programming.ProtocolId;
                }
            }

            set
            {
                // Only ADuC70xx creates a protocol, and any other value, NotSet included, leaves
                // the current one in place. The new instance is dropped again if it reports a
                // ProtocolId other than the one asked for.
                if (value == ProgrammingProtocols.ADuC70xx)
                {
                    m_programming = new ADuC70xxProgrammingProtocol();
                    if (m_programming.ProtocolId != value)
                    {
                        m_programming = null;
                    }
                }
            }
        }

        public UInt32 ProgrammingBaudRate { get; set; }

        public ProgrammingProcessStatus ProgrammingStatus
        {
            get
            {
                // None while no protocol is set; otherwise the protocol reports the status.
                if (m_programming == null)
                {
                    return ProgrammingProcessStatus.None;
                }
                else
                {
                    return m_programming.Status;
                }
            }
        }

        public ProgrammingProtocolResult RunProgramming(ProgrammingProtocolParameters param)
        {
            if (m_programming == null)
            {
                return null;
            }

            // base_speed stays 0 when the caller brings its own port or the module callback does
            // not run. In that case the speed is neither changed here nor restored later.
            int base_speed = 0;
            if (param.port == null)
            {
                // The callback hands over the channel's port. Its current speed is kept for
                // restoring, the port becomes the one the protocol will use, and its speed is set
                // to ProgrammingBaudRate. Example: a port at 9600 with ProgrammingBaudRate 115200
                // runs at 115200 and goes back to 9600 after the final status.
                m_communication.Execute(m_communication_index,
                    delegate(IPort port, IProtocol protocol)
                    {
                        base_speed = port.Speed;
                        param.port = port;
                        param.port.Speed = (int)ProgrammingBaudRate;
                    });
            }
            if (base_speed != 0)
            {
                // The run ends with the info that carries its result, on the protocol's thread or
                // not; only then, with the port closed, does it get its old speed back.
                UpdateProgrammingInfo caller = param.update_prog_info_delegate;
                param.update_prog_info_delegate = delegate(int index, ProgrammingProcessInfo info)
                {
                    // Complete, Error and Aborted are the statuses treated as final. Progress
                    // updates only pass through to the caller's own delegate, which may be null.
                    if (info.Status == ProgrammingProcessStatus.Complete || info.Status == ProgrammingProcessStatus.Error || info.Status == ProgrammingProcessStatus.Aborted)
                    {
                        m_communication.Execute(m_communication_index,
                            delegate(IPort port, IProtocol protocol)
                            {
                                port.Speed = base_speed;
                            });
                    }
                    if (caller != null)
                        caller(index, info);
                };
            }
            // The result comes straight from the protocol. The speed restore happens later through
            // the wrapped delegate, not here.
            ProgrammingProtocolResult ret = m_programming.Execute(param);
            return ret;
        }

        public ProgrammingProtocolResult StopProgramming()
        {
            if (m_programming == null)
            {
                return null;
            }

            // Always returns null, whether or not a protocol was stopped.
            m_programming.StopExecute();

            return null;
        }

        protected uint m_id;
        protected Address m_address;
        protected String m_name;
        protected String m_description;

        protected Device m_parent;
        protected DeviceList m_children;

        protected CommSettings m_comm_settings;
        protected int m_communication_index;
        protected CommunicationModule.CommunicationModule m_communication;

        protected ExecutionDelegate m_delegate;

        protected ICommandSet m_command;
        protected IProgrammingProtocol m_programming;

        /// <summary>
        /// Wraps a bus address. The parameterless form starts at ProtocolBase.DEFAULT_ADDRESS.
        /// </summary>
        public class Address
        {
            public Address()
            {
                m_value = ProtocolBase.DEFAULT_ADDRESS;
            }

            public Address(uint address)
            {
                m_value = address;
            }

            public uint Value { get { return m_value; } set { m_value = value; } }

            private uint m_value;
        }

        /// <summary>
        /// One command's state, shared between a device and the module's execution routine. The
        /// command code, memory address and value and the request bytes go in; the response bytes
        /// and result code come out. IsRequest starts false and Synchro starts null by language
        /// default.
        /// </summary>
        public class ExecutionDelegate
        {
            public ExecutionDelegate()
            {
                m_command_ret_code = null;
                m_command_code = 0;
                m_command_address = 0;
                m_command_value = 0;
                m_command_response_data = null;
                m_command_request_data = null;
                m_command_delegate = null;
            }
            public ProtocolResultBase RetCode { get { return m_command_ret_code; } set { m_command_ret_code = value; } }
            public Boolean IsRequest { get { return m_is_command_request; } set { m_is_command_request = value; } }
            public byte CmdCode { get { return m_command_code; } set { m_command_code = value; } }
            public ushort MemAddress { get { return m_command_address; } set { m_command_address = value; } }
            public ushort MemValue { get { return m_command_value; } set { m_command_value = value; } }
            public byte[] Response { get { return m_command_response_data; } set { m_command_response_data = value; } }
            public byte[] Request { get { return m_command_request_data; } set { m_command_request_data = value; } }
            public CommunicationModule.CommunicationModule.ExecutionRoutine ExecutionRoutine { get { return m_command_delegate; } set { m_command_delegate = value; } }
            public Object Synchro { get { return m_command_synchro; } set { m_command_synchro = value; } }

            private ProtocolResultBase m_command_ret_code;

            private Boolean m_is_command_request;

            private byte m_command_code;
            private ushort m_command_address;
            private ushort m_command_value;
            private byte[] m_command_response_data;
            private byte[] m_command_request_data;

            private CommunicationModule.CommunicationModule.ExecutionRoutine m_command_delegate;
            private Object m_command_synchro;
        }
    }
}
