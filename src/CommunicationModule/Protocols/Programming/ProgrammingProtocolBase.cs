/*
 * Defines the shared parts of firmware programming: the input description (regions of bytes and
 * run options), an abstract base, result codes with their messages, and the progress record passed
 * to the callback. The base starts a derived protocol either on a new thread or on the caller's
 * thread. Execute stores the port, device index and callback from the parameters before calling
 * into the derived class, so those fields hold valid values only from then on. Cancellation is a
 * flag set by StopExecute and read by the derived protocol between steps. The derived class also
 * makes the status and progress updates.
 */
using Communication.Ports;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CommunicationModule.Protocols.Programming
{
    /// <summary>
    /// One contiguous block of bytes to program. The programming code reads data and lo_address,
    /// the address of data[0].
    /// </summary>
    public class Region
    {
        public UInt32 hi_address;
        public UInt32 lo_address;
        public List<byte> data;
        public Region()
        { }

    }
    /// <summary>
    /// Options for one programming run. By default the run uses its own thread, starts the chip
    /// afterwards, erases page by page, has no regions and uses index 0.
    /// </summary>
    public class ProgrammingProtocolParameters
    {
        public int index;
        public bool use_protocol_thread;
        public IPort port;
        public bool auto_run_after_programming;
        public bool mass_erase;
        public List<Region> data;
        public UpdateProgrammingInfo update_prog_info_delegate;
        public Boolean is_meter_with_virtual_eeprom;

        public ProgrammingProtocolParameters()
        {
            use_protocol_thread = true;
            auto_run_after_programming = true;
            mass_erase = false;
            data = new List<Region>();
            index = 0;
        }


    }
    public abstract class ProgrammingProtocolBase : IProgrammingProtocol
    {
        protected int m_device_index;
        protected IPort m_port;
        /// <summary>
        /// Lock object for reading and resetting m_cancel_operation.
        /// </summary>
        protected object m_synchro;
        /// <summary>
        /// Set by StopExecute; the programming loops poll it and end with CANCELLED.
        /// </summary>
        protected bool m_cancel_operation;
        protected ProgrammingProtocols m_protocol_id;
        protected ProgrammingProcessStatus m_programming_status;
        protected int m_programming_progress;
        protected UpdateProgrammingInfo update_programming_info;

        /// <summary>
        /// ProgrammingThread is the thread entry used when Execute runs the protocol
        /// asynchronously.
        /// </summary>
        protected abstract void ProgrammingThread(object param);
        protected abstract ProgrammingProtocolResult Programming(ProgrammingProtocolParameters param);

        public ProgrammingProtocolBase()
        {
            m_device_index = -1;
            m_port = null;
            m_synchro = new object();
            m_protocol_id = ProgrammingProtocols.NotSet;
            m_programming_status = ProgrammingProcessStatus.None;
            m_programming_progress = 0;
            update_programming_info = null;
            m_cancel_operation = false;
        }
        public ProgrammingProtocols ProtocolId
        {
            get
            {
                return m_protocol_id;
            }
            set
            {
                if (value == m_protocol_id)
                    return;
                m_protocol_id = value;
            }
        }
        public ProgrammingProcessStatus Status
        {
            get
            {
                return m_programming_status;
            }
            private set
            {
                if (m_programming_status == value)
                    return;
                m_programming_status = value;
            }
        }  
        public int Progress
        {
            get  
            {
                return m_programming_progress;
            }
            set
            {
                if (m_programming_progress == value)
                    return;
                m_programming_progress = value;
            }
        }
        public UpdateProgrammingInfo UpdateInfoDlg
        {
            set
            {
                update_programming_info = value;
            }
        }
        /// <summary>
        /// Clears any earlier cancel and takes the port, index and callback from param. It then
        /// either starts ProgrammingThread on a new thread and returns null at once, leaving the
        /// result to the callback, or runs Programming on this thread and returns its result. A
        /// null param returns null after the cancel flag has been cleared.
        /// </summary>
        public ProgrammingProtocolResult Execute(ProgrammingProtocolParameters param)
        {
            lock (m_synchro)
            {
                m_cancel_operation = false;
            }
            if (param == null)
                return null;

            m_device_index = param.index;
            m_port = param.port;
            update_programming_info = param.update_prog_info_delegate;

            if (param.use_protocol_thread)
            {
                Thread protocol_thread = new Thread(new ParameterizedThreadStart(ProgrammingThread));
                protocol_thread.Start(param);
                return null;
            }
            return Programming(param);
        }
        /// <summary>
        /// Only raises the cancel flag and returns null. The running protocol notices it at its
        /// next check, so stopping is not immediate.
        /// </summary>
        public ProgrammingProtocolResult StopExecute()
        {
            m_cancel_operation = true;
            return null;
        }
    }
    /// <summary>
    /// Programming outcome codes 0x01 to 0x0C. In ToString, codes without their own case,
    /// UNKNOWN_ERROR among them, use the base class text.
    /// </summary>
    public class ProgrammingProtocolResult : Communication.Protocols.ProtocolResultBase
    {
        public const int COMM_OPEN_ERROR = 0x01;
        public const int COMM_CLOSE_ERROR = 0x02;
        public const int START_ERROR = 0x03;
        public const int WAITING_ERROR = 0x04;
        public const int ERASE_ERROR_TIMEOUT = 0x05;
        public const int WRITE_ERROR = 0x06;
        public const int READ_ERROR = 0x07;
        public const int VERIFY_ERROR = 0x08;
        public const int RUN_ERROR = 0x09;
        public const int CANCELLED = 0x0A;
        public const int ERASE_ERROR_PROTECTED = 0x0B;
        public const int UNKNOWN_ERROR = 0x0C;
        

        /// <summary>
        /// A result created without a code is UNKNOWN_ERROR.
        /// </summary>
        public ProgrammingProtocolResult()
        {
            m_result = UNKNOWN_ERROR;
        }
        public ProgrammingProtocolResult(int code)
        {
            m_result = code;
            m_add_info = String.Empty;
        }

        public override string ToString()
        {
            string str = String.Empty;
            switch (m_result)
            {
                case COMM_OPEN_ERROR:
                    str += "Unable to open port";
                    break;
                case COMM_CLOSE_ERROR:
                    str += "Unable to close port";
                    break;
                case START_ERROR:
                    str += "Unable to start programming process";
                    break;
                case WAITING_ERROR:
                    str += "Unable to enter in programming mode";
                    break;
                case WRITE_ERROR:
                    str += "Cannot write block";
                    break;
                case READ_ERROR:
                    str += "Cannot read block";
                    break;
                case VERIFY_ERROR:
                    str += "Cannot verify block";
                    break;
                case RUN_ERROR:
                    str += "Cannot run chip";
                    break;
                case ERASE_ERROR_TIMEOUT:
                    str += "Cannot erase chip. Timeout. Reset before starting over";
                    break;
                case ERASE_ERROR_PROTECTED:
                    str += "FLASH is protected. Use mass erase. Reset before starting over";
                    break;
                case CANCELLED:
                    str += "Cancelled by user";
                    break;
                default:
                    str += base.ToString();
                    break;
            }
            // Any extra information is appended after a colon.
            if(m_add_info.Length > 0)
                str += ": " + m_add_info;

            return str;

        }

    }
    /// <summary>
    /// Snapshot passed to the progress callback: status, progress value and an optional result.
    /// </summary>
    public class ProgrammingProcessInfo
    {
        private int m_progress;
        private ProgrammingProcessStatus m_status;
        private ProgrammingProtocolResult m_result;

        public ProgrammingProcessInfo()
        {
            m_result = null;
            m_progress = 0;
            m_status = ProgrammingProcessStatus.None;
        }
        public ProgrammingProcessInfo(ProgrammingProcessStatus status, int progress)
        {
            m_result = null;
            m_progress = progress;
            m_status = status;
        }
        /// <summary>
        /// Wraps a bare error code in a new result object. The programming protocol passes 0 here
        /// on each progress update.
        /// </summary>
        public ProgrammingProcessInfo(ProgrammingProcessStatus status, int progress, int error_code)
        {
            m_result = new ProgrammingProtocolResult(error_code);
            m_progress = progress;
            m_status = status;
        }
        public ProgrammingProcessInfo(ProgrammingProcessStatus status, int progress, ProgrammingProtocolResult result)
        {
            Result = result;
            m_progress = progress;
            m_status = status;
        }
        public int Progress
        {
            get
            {
                return m_progress;
            }
            set
            {
                if (m_progress == value)
                    return;
                m_progress = value;
            }
        }
        public ProgrammingProcessStatus Status
        {
            get
            {
                return m_status;
            }
            set
            {
                if (m_status == value)
                    return;
                m_status = value;
            }
        }
        public ProgrammingProtocolResult Result
        {
            get
            {
                return m_result;
            }
            set
            {
                if (m_result == value)
                    return;
                m_result = value;
            }
        }
        /// <summary>
        /// Returns UNKNOWN_ERROR when no result is attached, otherwise the result's code.
        /// </summary>
        public int GetErrorCode()
        {
            if(m_result == null)
                return ProgrammingProtocolResult.UNKNOWN_ERROR;
            return m_result.Code;
        }
        /// <summary>
        /// Returns a fixed message when no result is attached.
        /// </summary>
        public string GetErrorDescription()
        {
            if (m_result == null)
                return "Error code is not set";
            return m_result.ToString();
        }

    }
}
