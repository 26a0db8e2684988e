/*
 * Drives one backplane device over a Modbus command channel. Each operation puts a command code,
 * plus any address, length and payload, into the shared m_delegate and runs it through
 * m_communication.Execute. A transport failure or a non-OK device code becomes a
 * ModbusOperationException. BuildRequest turns that delegate state, together with the active tray,
 * meter and power fields, into request bytes by trying BuildCommand overloads in turn. ReadStatus
 * decodes the status reply into this object's logic status and into the Tray children that
 * CreateTrays keeps in line with each tray's present bit. Mode and power changes send a command
 * and then poll ReadStatus until the wanted state shows, and EEPROM transfers are split into
 * chunks of at most 240 bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Communication.Devices.LormeRex
{
    using Protocols.Modbus;
    using Protocols.Modbus.Commands;

    /// <summary>
    /// Holds a cached copy of the backplane's status, revision and configuration bytes, which only
    /// the read methods refresh. Its children are Tray objects looked up by tray number.
    /// m_delegate, m_communication, m_comm_settings, m_command and m_children are not declared
    /// here, so they come from DeviceEngine.
    /// </summary>
    public class Backplane : DeviceEngine
    {
        /// <summary>
        /// The two revision parts filled by ReadRevision and BP_B9; 8 + 2 gives BP_REVISION_SIZE,
        /// which is the length of the Revision string.
        /// </summary>
        public const int BP_COP_REV_SIZE = 8;
        public const int BP_PSOC_REV_SIZE = 2;
        public const int BP_REVISION_SIZE = 10;

        public static readonly byte[] CMD_RESET_COP = {0xFF, 0x47, 0x04, 0x07, 0x52, 0x45, 0x53, 0x54, 0x41, 0x52, 0x54};
        public static readonly byte[] CMD_READ_BLOCK_16 = {0xFF, 0x45, 0x1F, 0xF0, 0x10};
        public static readonly byte[] CMD_ERASE_REGION = {0xFF, 0x47, 0x81, 0x01, 0x01};
        public static readonly byte[] CMD_ERASE_SEGMENT = {0xFF, 0x47, 0x82, 0x01, 0x01};

        public byte Flash_segment
        {
            get { return this.m_flash_segment; }
            set { this.m_flash_segment = value; }
        }
        public byte Flash_region
        {
            get { return this.m_flash_region; }
            set { this.m_flash_region = value; }
        }
        public byte[] Flash_buff16
        {
            get { return this.m_flash_buff16; }
            set { this.m_flash_buff16 = value; }
        }
        public byte[] Flash_addresses
        {
            get { return this.m_flash_addresses; }
            set { this.m_flash_addresses = value; }
        }

        /// <summary>
        /// Location and length of the configuration block in backplane EEPROM. ReadConfiguration
        /// decodes it and WriteConfiguration rewrites it as one 8-byte write.
        /// </summary>
        public const ushort BP_CFG_DATA_ADDRESS = 256;
        public const int BP_CFG_DATA_SIZE = 8;
        /// <summary>
        /// Transport retry count that TransparentOn and TransparentOff load into
        /// m_comm_settings.Retries, through m_retry, while they run; DEFAULT_RETRAY is put back
        /// afterwards.
        /// </summary>
        public const int COMMAND_RETRAY_COUNT = 3;

        /// <summary>
        /// Largest chunk sent in one EEPROM read or write request; it also fits the (Byte) cast
        /// that BuildRequest applies to MemValue.
        /// </summary>
        private const byte MAX_BYTE_TO_READ = 240;

        /// <summary>
        /// Flag set rebuilt by ReadStatus from the mode byte. Some bits of the previous value carry
        /// over, so flags set through LogicStatus can survive a refresh.
        /// </summary>
        private UInt32 m_logic_status;
        /// <summary>
        /// Raw mode byte from the last status reply, matched against the BackplaneMode values in
        /// ReadStatus.
        /// </summary>
        private Byte m_hw_status;
        private Byte m_tray_type;
        private Byte m_com_type;
        private Byte m_power_control;
        private Byte m_xres;
        /// <summary>
        /// Threshold pair from the configuration block, stored big-endian in EEPROM bytes 4–5 and
        /// 6–7.
        /// </summary>
        private UInt16 m_low_thres;
        private UInt16 m_high_thres;
        private Byte m_current_action;
        private Byte m_current_tray_position;
        /// <summary>
        /// Revision bytes filled by ReadRevision or BP_B9; Revision turns them into characters.
        /// </summary>
        private Byte[] m_revCOP;
        private Byte[] m_revPsoC;

        /// <summary>
        /// Created on first use by BP_B9 with 7 and 2 bytes.
        /// </summary>
        private Byte[] m_COP_ISP_rev;
        private Byte[] m_PsoC_rev_in_COP_prog;
        private byte m_flash_region;
        private byte m_flash_segment;
        private byte[] m_flash_addresses = new byte[2];
        private byte[] m_flash_buff16 = new byte[16];
        private byte[] m_PSoC_checksum = new byte[2];
        /// <summary>
        /// Retry count used only while a transparent-mode switch runs; it starts at
        /// COMMAND_RETRAY_COUNT.
        /// </summary>
        private UInt32 m_retry;

        private const int DEFAULT_RETRAY = 1;
        // Status reads while waiting for a mode or power change to show.
        private const int STATUS_READ_RETRIES = 10;
        /// <summary>
        /// Pause after a power-on command; a value of 0 skips the pause.
        /// </summary>
        private UInt32 m_power_on_delay_ms;

        /// <summary>
        /// Target of tray- and meter-addressed commands. BuildRequest passes these fields to the
        /// command builder, and TransparentOn and SetPower set them before sending.
        /// </summary>
        private Byte m_active_tray;
        private UInt32 m_active_tray_id;
        private Byte m_active_meter;

        /// <summary>
        /// Argument for the power commands. It holds the state in the low byte for the all-trays
        /// command and in the high byte for the per-tray command (see SetPower).
        /// </summary>
        private UInt16 m_power_param;

        /// <summary>
        /// Starts with the default device ID and zeroed status. ReadStatus later replaces m_id with
        /// the ID the device reports, and BuildRequest sends m_id with each command.
        /// </summary>
        public Backplane(UInt32 address)
        {
            this.m_command = new BpTrayModbusCommands();
            this.m_id = Protocols.ProtocolBase.DEFAULT_DEVICE_ID;
            this.m_address.Value = address;
            this.m_logic_status = 0;
            this.m_hw_status = 0;
            // WriteConfiguration compares its arguments against these cached values. Before
            // ReadConfiguration runs, a write with xres 0xFF and all other fields 0 is therefore
            // skipped.
            this.m_tray_type = this.m_com_type = this.m_power_control = 0;
            this.m_xres = 0xFF;
            this.m_low_thres = this.m_high_thres = 0;
            this.m_revCOP = new Byte[BP_COP_REV_SIZE];
            this.m_revPsoC = new Byte[BP_PSOC_REV_SIZE];
            this.m_retry = COMMAND_RETRAY_COUNT;
            this.m_power_on_delay_ms = 3000;

            this.m_active_tray = 0;
            this.m_active_meter = 0;
            this.m_active_tray_id = Protocols.ProtocolBase.DEFAULT_DEVICE_ID;
            this.m_power_param = 0;
        }

        /// <summary>
        /// The public setter lets callers set flags such as DLS_SELECT. ReadStatus re-adds
        /// DLS_SELECT and DLS_OPERATION_IS_ASSIGNED if they were set before the refresh.
        /// </summary>
        public UInt32 LogicStatus
        {
            get { return this.m_logic_status; }
            set { this.m_logic_status = value; }
        }

        public Byte HwStatus
        {
            get { return this.m_hw_status; }
        }

        public Byte TrayType
        {
            get { return this.m_tray_type; }
        }

        public Byte CurrentTrayPosition
        {
            get { return this.m_current_tray_position; }
        }

        public Byte CurrentAction
        {
            get { return this.m_current_action; }
        }

        public Byte ComType
        {
            get { return this.m_com_type; }
        }

        public Byte PowerControl
        {
            get { return this.m_power_control; }
        }

        public Byte XRes
        {
            get { return this.m_xres; }
        }

        public UInt16 LowThreshold
        {
            get { return this.m_low_thres; }
        }

        public UInt16 HighThreshold
        {
            get { return this.m_high_thres; }
        }

        /// <summary>
        /// Builds a string with one character per byte: eight COP bytes, then two PSoC bytes, so it
        /// is always ten characters long. Zero bytes, as after construction, become '\0'
        /// characters.
        /// </summary>
        public string Revision
        {
            get
            {
                string str = string.Empty;
                foreach (Byte c in this.m_revCOP)
                    str += ((char)c).ToString();
                foreach (Byte c in this.m_revPsoC)
                    str += ((char)c).ToString();

                return str;
            }
        }

        /// <summary>
        /// Adds up the meter children of every tray child; with no trays the result is 0.
        /// </summary>
        public int MeterCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < this.m_children.Count; i++)
                {
                    Tray tray = this.m_children[i] as Tray;
                    count += tray.Children.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Resets the cached state to the constructor values for a new address pos and clears the
        /// revision arrays in place instead of creating new ones. The child trays, the command
        /// builder, the current action and the tray position are left as they are.
        /// </summary>
        public void ClearBP_Inf(UInt32 pos)
        {
            this.m_address.Value = pos;
            this.m_id = Protocols.ProtocolBase.DEFAULT_DEVICE_ID;
            this.m_logic_status = 0;
            this.m_hw_status = 0;
            this.m_tray_type = this.m_com_type = this.m_power_control = 0;
            this.m_xres = 0xFF;
            this.m_low_thres = this.m_high_thres = 0;
            Array.Clear(this.m_revCOP, 0, this.m_revCOP.Length);
            Array.Clear(this.m_revPsoC, 0, this.m_revPsoC.Length);
            this.m_retry = COMMAND_RETRAY_COUNT;
            this.m_power_on_delay_ms = 3000;

            this.m_active_tray = 0;
            this.m_active_meter = 0;
            this.m_active_tray_id = Protocols.ProtocolBase.DEFAULT_DEVICE_ID;
            this.m_power_param = 0;
        }

        /// <summary>
        /// Syncs the Tray children with a status snapshot. Both arrays must be non-null and exactly
        /// TRAY_ON_BP_COUNT long, or the call does nothing. Tray number i reads entry i - 1. A set
        /// TLM_PRESENT bit creates the tray if needed and refreshes its statuses, parent and link;
        /// a clear bit removes any existing tray.
        /// </summary>
        public void CreateTrays(UInt32[] tray_logic_statuses, Byte[] tray_hw_statuses)
        {
            if (tray_logic_statuses == null || tray_hw_statuses == null)
                return;
            if (tray_logic_statuses.Length != Sizes.TRAY_ON_BP_COUNT || tray_hw_statuses.Length != Sizes.TRAY_ON_BP_COUNT)
                return;

            for (uint i = Sizes.FIRST_TRAY; i <= Sizes.LAST_TRAY; i++)
            {
                if ((tray_logic_statuses[i - 1] & TrayStatusMask.TLM_PRESENT) != 0)
                {
                    if (this.m_children.Get(i) == null)
                        this.m_children.Add(new Tray(i));

                    Tray tray = this.m_children.Get(i) as Tray;
                    tray.LogicStatus = tray_logic_statuses[i - 1];
                    tray.HWStatus = tray_hw_statuses[i - 1];
                    tray.Parent = this;
                    // Each tray gets this backplane's communication module and index, so its own
                    // commands go over the same link.
                    tray.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(this.m_communication_index, this.m_communication);
                }
                else
                {
                    Tray tray = this.m_children.Get(i) as Tray;
                    if (tray != null)
                        this.m_children.Remove(tray.Addr.Value);
                }
            }
        }

        /// <summary>
        /// Sends CMD_GET_STATUS and decodes the reply; the polling loops in this class depend on
        /// it. The optional arrays, when given, receive the per-tray results and must hold at least
        /// LAST_TRAY entries, since tray j writes entry j - 1.
        /// </summary>
        public void ReadStatus(UInt32[] tray_logic_statuses = null, Byte[] tray_hw_statuses = null)
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GET_STATUS;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);

            // These two checks follow every command in this class. A transport failure becomes
            // PROC_GENERIC, and a device error code becomes PROC_PROTOCOL carrying that code and
            // its extra info.
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

            // The device ID is a 24-bit big-endian value in bytes 1–3: bytes 0x01, 0x02, 0x03 give
            // 0x010203 = 66051.
            this.m_id = ((UInt32)this.m_delegate.Response[1] << 16) | ((UInt32)this.m_delegate.Response[2] << 8) | (this.m_delegate.Response[3]);

            this.m_hw_status = this.m_delegate.Response[4];
            this.m_current_action = this.m_delegate.Response[5];
            this.m_current_tray_position = this.m_delegate.Response[6];

            // Keeps the previous status except bits 12–19 and bit 28, which this mask clears, then
            // ORs in the flag for the reported mode. A mode byte matching no case sets DLS_ERROR.
            UInt32 logic_status = this.m_logic_status & 0xEFF00FFF;
            switch (this.m_hw_status)
            {
                case BackplaneMode.BP_STANDART_MODE:
                    logic_status |= LogicStatuses.DLS_STANDART_MODE;
                    break;
                case BackplaneMode.BP_TRANSPARENT_MODE:
                    logic_status |= LogicStatuses.DLS_TRANSPARENT_MODE;
                    break;
                case BackplaneMode.BP_PROGRAMM_MODE:
                    logic_status |= LogicStatuses.DLS_PROGRAMM_MODE;
                    break;
                case BackplaneMode.BP_LOGGING_MODE:
                    logic_status |= LogicStatuses.DLS_LOGGING_MODE;
                    break;
                case BackplaneMode.BP_PRODUCTION_MODE:
                    logic_status |= LogicStatuses.DLS_PRODUCTION_MODE;
                    break;
                case BackplaneMode.BP_INIT_MODE:
                    // Init mode also sets DLS_ACCESS_DENIED, and SetPower treats DLS_INIT_MODE as
                    // a failure.
                    logic_status |= LogicStatuses.DLS_ACCESS_DENIED | LogicStatuses.DLS_INIT_MODE;
                    break;
                case BackplaneMode.BP_CONFIGURATION_MODE:
                    logic_status |= LogicStatuses.DLS_CONFIGURATION_MODE;
                    break;
                default:
                    logic_status |= LogicStatuses.DLS_ERROR;
                    break;
            }
            // These two flags are copied back from the old status whether or not the mask cleared
            // them.
            if ((this.m_logic_status & LogicStatuses.DLS_SELECT) != 0)
                logic_status |= LogicStatuses.DLS_SELECT;
            if ((this.m_logic_status & LogicStatuses.DLS_OPERATION_IS_ASSIGNED) != 0)
                logic_status |= LogicStatuses.DLS_OPERATION_IS_ASSIGNED;

            this.m_logic_status = logic_status;

            // Byte 6 + j holds the status of tray number j, so tray 1 is byte 7.
            for (int j = Sizes.FIRST_TRAY; j <= Sizes.LAST_TRAY; j++)
            {
                UInt32 logic_status_tray = 0;
                Byte hw_status_tray = this.m_delegate.Response[6 + j];

                // The low seven bits must equal one status value exactly; a value that matches no
                // case adds no status flag.
                switch (hw_status_tray & 0x7F)
                {
                    case TrayHwStatus.TRAY_OPERATION_OK:
                        logic_status_tray |= LogicStatuses.DLS_FREE;
                        break;
                    case TrayHwStatus.TRAY_OPERATION_PROGRESS:
                        logic_status_tray |= LogicStatuses.DLS_OPERATION_IN_PROGRESS;
                        break;
                    case TrayHwStatus.TRAY_OPERATION_ASSIGNED:
                        logic_status_tray |= LogicStatuses.DLS_OPERATION_IS_ASSIGNED;
                        break;
                    case TrayHwStatus.TRAY_OPERATION_NOT_ASSIGNED:
                        logic_status_tray |= LogicStatuses.DLS_OPERATION_IS_NOT_ASSIGNED;
                        break;
                    case TrayHwStatus.TRAY_NOT_INSTALL:
                        logic_status_tray |= LogicStatuses.DLS_IS_NOT_INSTALLED;
                        break;
                    case TrayHwStatus.TRAY_NOT_REGISTER:
                        logic_status_tray |= LogicStatuses.DLS_IS_NOT_REGISTRED;
                        break;
                    case TrayHwStatus.TRAY_NOT_CONNECTED:
                        logic_status_tray |= LogicStatuses.DLS_IS_NOT_CONNECTED;
                        break;
                    case TrayHwStatus.TRAY_ERROR_BIT:
                        logic_status_tray |= LogicStatuses.DLS_ERROR_BIT;
                        break;
                    case TrayHwStatus.TRAY_EE_ERROR_BIT:
                        logic_status_tray |= LogicStatuses.DLS_EE_ERROR_BIT;
                        break;
                    case TrayHwStatus.TRAY_POWER_FAIL_BIT:
                        logic_status_tray |= LogicStatuses.DLS_POWER_FAIL_BIT;
                        break;
                }
                // The power bit is checked apart from the switch, so a tray can report both a
                // status flag and DLS_POWER_ENABLE.
                if ((hw_status_tray & TrayHwStatus.TRAY_POWER_BIT) != 0)
                    logic_status_tray |= LogicStatuses.DLS_POWER_ENABLE;

                // Only existing Tray children are updated, but the out arrays get values for every
                // slot, present or not.
                Tray tray = this.m_children.Get((uint)j) as Tray;
                if (tray != null)
                {
                    tray.HWStatus = hw_status_tray;
                    tray.LogicStatus = logic_status_tray;
                }

                if (tray_logic_statuses != null)
                    tray_logic_statuses[j - 1] = logic_status_tray;
                if (tray_hw_statuses != null)
                    tray_hw_statuses[j - 1] = hw_status_tray;
            }
        }

        /// <summary>
        /// Reads the 24-bit ID of every tray slot. Slot k, counting from 0, starts at byte 4 + 3k,
        /// so the second slot is bytes 7–9. The offset advances for absent trays too, which keeps
        /// the slots aligned, but IDs are stored only on existing children.
        /// </summary>
        public void ReadAllTraysId()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GET_ALL_TRAYS_ID;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

            int offset = 0;
            for (int i = Sizes.FIRST_TRAY; i <= Sizes.LAST_TRAY; i++)
            {
                Tray tray = this.m_children.Get((uint)i) as Tray;
                if (tray != null)
                    tray.ID = ((UInt32)this.m_delegate.Response[4 + offset] << 16) | ((UInt32)this.m_delegate.Response[4 + offset + 1] << 8) | (this.m_delegate.Response[4 + offset + 2]);
                offset += 3;
            }
        }

        /// <summary>
        /// Copies the 8 COP revision bytes from reply bytes 4–11 and the 2 PSoC bytes from bytes
        /// 12–13; Revision then shows them.
        /// </summary>
        public void ReadRevision()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GET_SW_REV;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

            Array.Copy(this.m_delegate.Response, 4, this.m_revCOP, 0, this.m_revCOP.Length);
            Array.Copy(this.m_delegate.Response, 4 + this.m_revCOP.Length, this.m_revPsoC, 0, this.m_revPsoC.Length);
        }

        /// <summary>
        /// Sends CMD_RESET with no extra data. TransparentOn and TransparentOff call it when a
        /// status poll fails, before rethrowing.
        /// </summary>
        public void Reset()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_RESET;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        /// <summary>
        /// The 0xFF mask has all four low bits set, so SetPower sends one all-trays command. The
        /// m_power_on_delay_ms pause, 3000 ms by default, comes after SetPower's own polling.
        /// </summary>
        public void PowerOn()
        {
            this.SetPower((byte)EnumPowerState.POWER_ON, 0xFF);
            if (this.m_power_on_delay_ms > 0)
                Thread.Sleep((int)this.m_power_on_delay_ms);
        }

        /// <summary>
        /// Takes the same all-trays path as PowerOn, with no pause afterwards.
        /// </summary>
        public void PowerOff()
        {
            this.SetPower((byte)EnumPowerState.POWER_OFF, 0xFF);
        }

        /// <summary>
        /// Bit n - 1 of tray_mask selects tray number n, so 0x05 powers trays 1 and 3 with one
        /// command each. Any mask whose low four bits are all set, such as 0x0F or 0x1F, takes the
        /// all-trays path instead.
        /// </summary>
        public void PowerOn(Byte tray_mask)
        {
            this.SetPower((byte)EnumPowerState.POWER_ON, tray_mask);
            if (this.m_power_on_delay_ms > 0)
                Thread.Sleep((int)this.m_power_on_delay_ms);
        }

        /// <summary>
        /// Follows the same mask rules as PowerOn(Byte), with no pause afterwards.
        /// </summary>
        public void PowerOff(Byte tray_mask)
        {
            this.SetPower((byte)EnumPowerState.POWER_OFF, tray_mask);
        }

        /// <summary>
        /// Switches the backplane to transparent mode for one meter; the tray and the meter must
        /// exist as children, or INVALID_PARAM is thrown. Their numbers and the tray ID go into the
        /// active fields that BuildRequest sends. The transport retry count is raised to m_retry
        /// for the command and the polling, then set back to DEFAULT_RETRAY on the normal exit and
        /// on each throw shown here.
        /// </summary>
        public void TransparentOn(Byte tray_pos, Byte meter_pos)
        {
            Tray tray = this.m_children.Get(tray_pos) as Tray;
            if (tray == null || tray_pos > Sizes.LAST_TRAY)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            Meter meter = tray.Children.Get(meter_pos) as Meter;
            if (meter == null || meter_pos > Sizes.LAST_METER)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            this.m_active_tray = tray_pos;
            this.m_active_tray_id = tray.ID;
            this.m_active_meter = meter_pos;

            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_TRANSPARENT_ON;
            this.m_comm_settings.Retries = this.m_retry;
            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
            {
                this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            }
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
            {
                this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
            }

            // Polls status up to 10 times, 100 ms apart, until DLS_TRANSPARENT_MODE appears. If it
            // never appears the method still returns normally, so a caller that needs the mode
            // must check LogicStatus.
            int retries = STATUS_READ_RETRIES;
            while (retries-- > 0)
            {
                try
                {
                    this.ReadStatus();
                }
                catch (ModbusOperationException exc)
                {
                    // A failed poll sends Reset before rethrowing the status error.
                    this.Reset();
                    this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                    throw exc;
                }

                if ((this.LogicStatus & LogicStatuses.DLS_TRANSPARENT_MODE) != 0)
                    break;

                Thread.Sleep(100);
            }

            this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
        }

        /// <summary>
        /// Reads status first and returns at once if the backplane is not in transparent mode, so a
        /// second call only costs a status read.
        /// </summary>
        public void TransparentOff()
        {
            this.ReadStatus(); // Check mode
            if ((this.LogicStatus & LogicStatuses.DLS_TRANSPARENT_MODE) == 0)
                return;

            // Clearing the active tray and meter before the command means BuildRequest passes
            // zeros for them.
            this.m_active_tray = 0;
            this.m_active_meter = 0;

            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_TRANSPARENT_OFF;
            this.m_comm_settings.Retries = this.m_retry;
            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
            {
                this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            }
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
            {
                this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
            }

            // Waits the other way round: up to 10 polls, 100 ms apart, until the transparent flag
            // clears.
            int retries = STATUS_READ_RETRIES;
            while (retries-- > 0)
            {
                try
                {
                    this.ReadStatus();
                }
                catch (ModbusOperationException exc)
                {
                    this.Reset();
                    this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
                    throw exc;
                }

                if ((this.LogicStatus & LogicStatuses.DLS_TRANSPARENT_MODE) == 0)
                    break;

                Thread.Sleep(100);
            }

            this.m_comm_settings.Retries = Backplane.DEFAULT_RETRAY; // Force communication Retry count to 1
        }

        /// <summary>
        /// GoToConfigMode, StartProcess, StopProcess and RegisterAllTrays each send one command
        /// code with no new address or payload. MemAddress, MemValue and Request keep whatever an
        /// earlier call left in m_delegate, and BuildRequest still passes them to the BuildCommand
        /// overloads that take them.
        /// </summary>
        public void GoToConfigMode()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_CONFIGURE;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        public void StartProcess()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_START_PROCESS;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        public void StopProcess()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_STOP_PROCESS;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        /// <summary>
        /// Sent once for the whole backplane. It changes no children here; CreateTrays is what adds
        /// Tray objects locally.
        /// </summary>
        public void RegisterAllTrays()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_REGISTER_TRAY;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        /// <summary>
        /// Decodes the 8-byte block at EEPROM address 256. Byte 0 is power control, 1 com type, 2
        /// tray type and 3 XRes, followed by the two big-endian thresholds; for example, bytes 0x01
        /// and 0x2C give 300.
        /// </summary>
        public void ReadConfiguration()
        {
            byte[] data = this.ReadEEPROM(BP_CFG_DATA_ADDRESS, BP_CFG_DATA_SIZE);

            this.m_power_control = data[0];
            this.m_com_type = data[1];
            this.m_tray_type = data[2];
            this.m_xres = data[3];
            this.m_low_thres = (UInt16)((data[4] << 8) | data[5]);
            this.m_high_thres = (UInt16)((data[6] << 8) | data[7]);
        }

        /// <summary>
        /// Skips the EEPROM write when every argument already equals its cached value. The cache is
        /// updated only after WriteEEPROM returns, so a write that throws leaves the old values in
        /// place and the next call writes again.
        /// </summary>
        public void WriteConfiguration(Byte com_type, Byte power_ctrl, Byte tray_type, Byte xres, UInt16 low_thres, UInt16 high_thres)
        {
            if (this.m_com_type == com_type &&
                this.m_power_control == power_ctrl &&
                this.m_tray_type == tray_type &&
                this.m_xres == xres &&
                this.m_low_thres == low_thres &&
                this.m_high_thres == high_thres)
                return;

            // The stored order differs from the parameter order: power_ctrl goes to byte 0 and
            // com_type to byte 1, matching ReadConfiguration.
            byte[] data = new byte[BP_CFG_DATA_SIZE];
            data[0] = power_ctrl;
            data[1] = com_type;
            data[2] = tray_type;
            data[3] = xres;
            // Thresholds are split big-endian, so 300 (0x012C) becomes 0x01 then 0x2C.
            data[4] = (byte)((low_thres & 0xFF00) >> 8);
            data[5] = (byte)(low_thres & 0x00FF);
            data[6] = (byte)((high_thres & 0xFF00) >> 8);
            data[7] = (byte)(high_thres & 0x00FF);

            this.WriteEEPROM(BP_CFG_DATA_ADDRESS, data);
            this.m_com_type = com_type;
            this.m_power_control = power_ctrl;
            this.m_tray_type = tray_type;
            this.m_xres = xres;
            this.m_low_thres = low_thres;
            this.m_high_thres = high_thres;
        }

        /// <summary>
        /// Reads byte_number bytes starting at address, in chunks of at most 240. For example, 500
        /// bytes from 0x0100 become reads of 240 at 0x0100, 240 at 0x01F0 and 20 at 0x02E0. A
        /// length of zero is rejected with INVALID_PARAM. A failing chunk throws PROC_READ or
        /// PROC_GENERIC, and the bytes already read are not returned.
        /// </summary>
        public byte[] ReadEEPROM(UInt16 address, UInt16 byte_number)
        {
            if (byte_number == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            byte[] eeprom = new byte[byte_number];
            int eeprom_idx = 0;
            while (byte_number > 0)
            {
                UInt16 count = byte_number;
                if (byte_number > Backplane.MAX_BYTE_TO_READ) count = Backplane.MAX_BYTE_TO_READ;

                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_EEPROM_READ;
                this.m_delegate.MemAddress = address;
                this.m_delegate.MemValue = count;
                // Request is cleared so that BuildRequest passes no payload left from an earlier
                // write.
                this.m_delegate.Request = null;

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_READ), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

                // Each chunk's data starts at byte 5 of its reply.
                Array.Copy(this.m_delegate.Response, 5, eeprom, eeprom_idx, count);
                eeprom_idx += count;
                // address is a UInt16, so in C#'s default unchecked context it wraps past 0xFFFF.
                address += count;
                byte_number -= count;
            }

            return eeprom;
        }

        /// <summary>
        /// Writes data in chunks of at most 240 bytes at increasing addresses, each chunk copied
        /// into a fresh Request buffer of exactly count bytes. A device error gives PROC_WRITE, and
        /// chunks already sent are not undone here.
        /// </summary>
        public void WriteEEPROM(UInt16 address, byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            int buffer_idx = 0;
            int byte_number = data.Length;
            while (byte_number > 0)
            {
                UInt16 count = (UInt16)byte_number;
                if (byte_number > Backplane.MAX_BYTE_TO_READ) count = Backplane.MAX_BYTE_TO_READ;

                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_WRITE_EEPROM;
                this.m_delegate.MemAddress = address;
                this.m_delegate.MemValue = count;
                this.m_delegate.Request = new Byte[this.m_delegate.MemValue];
                Array.Copy(data, buffer_idx, this.m_delegate.Request, 0, count);

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_WRITE), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

                buffer_idx += count;
                address += count;
                byte_number -= count;
            }
        }

        /// <summary>
        /// Uses the same chunking as WriteEEPROM, but each chunk is sent with the all-trays EEPROM
        /// write command code.
        /// </summary>
        public void WriteAllTraysEEPROM(UInt16 address, byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            int buffer_idx = 0;
            int byte_number = data.Length;
            while (byte_number > 0)
            {
                UInt16 count = (UInt16)byte_number;
                if (byte_number > Backplane.MAX_BYTE_TO_READ) count = Backplane.MAX_BYTE_TO_READ;

                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_WRITE_ALL_TRAYS_EEPROM;
                this.m_delegate.MemAddress = address;
                this.m_delegate.MemValue = count;
                this.m_delegate.Request = new Byte[this.m_delegate.MemValue];
                Array.Copy(data, buffer_idx, this.m_delegate.Request, 0, count);

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_WRITE), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

                buffer_idx += count;
                address += count;
                byte_number -= count;
            }
        }

        /// <summary>
        /// Sends CMD_GET_ALL_REV with AddCmd passed as MemValue and splits the reply. Bytes 7–14 go
        /// to m_revCOP, 15–21 to m_COP_ISP_rev, 22–23 to m_PsoC_rev_in_COP_prog and 24–25 to
        /// m_revPsoC, so Revision reflects this read as well.
        /// </summary>
        public void BP_B9(Byte AddCmd)
        {
            m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GET_ALL_REV;

            m_delegate.MemValue = AddCmd;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));

            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

            // The two extra buffers are allocated on first use and reused while their lengths stay
            // 7 and 2.
            if ((m_COP_ISP_rev == null) ||
                (m_COP_ISP_rev.Length != 7))
            {
                m_COP_ISP_rev = new byte[7];
            }

            if ((m_PsoC_rev_in_COP_prog == null) ||
                (m_PsoC_rev_in_COP_prog.Length != 2))
            {
                m_PsoC_rev_in_COP_prog = new byte[2];
            }

            Array.Copy(this.m_delegate.Response, 7, this.m_revCOP, 0, BP_COP_REV_SIZE);
            Array.Copy(this.m_delegate.Response, 15, this.m_COP_ISP_rev, 0, 7);
            Array.Copy(this.m_delegate.Response, 22, this.m_PsoC_rev_in_COP_prog, 0, 2);
            Array.Copy(this.m_delegate.Response, 24, this.m_revPsoC, 0, BP_PSOC_REV_SIZE);
        }

        /// <summary>
        /// Reads up to 64 bytes of chip memory in one CMD_COP_READ_CHIP_MEM request. Request is a
        /// zero-filled buffer of the same length, and the data is taken from reply byte 5 on.
        /// </summary>
        public byte[] Read_RAM(UInt16 address, UInt16 byte_number)
        {
            if (byte_number == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            byte[] ram = new byte[byte_number];
            UInt16 count = 0;
            if (byte_number <= 64)
                count = byte_number;
            if (byte_number <= 64)
            {
                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_COP_READ_CHIP_MEM;
                this.m_delegate.MemAddress = address;
                this.m_delegate.MemValue = count;
                this.m_delegate.Request = new Byte[this.m_delegate.MemValue];

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_READ), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
                Array.Copy(this.m_delegate.Response, 5, ram, 0, count);
            }

            return ram;
        }

        /// <summary>
        /// Sends the mode switch and checks only the result code. Unlike TransparentOn it does not
        /// poll, so LogicStatus shows the new mode only after a later ReadStatus.
        /// </summary>
        public void GoTo_Production_Mode()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GO_TO_PRODUCTION;
            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));

            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

        }

        /// <summary>
        /// Handled the same way as GoTo_Production_Mode: one command, result code checked, no
        /// polling.
        /// </summary>
        public void GoTo_ISP_Mode()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_GO_TO_ISP;
            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));

            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        /// <summary>
        /// Sends one command with no payload; only its result code is checked, and its reply data
        /// is not read.
        /// </summary>
        public void Init_Target_PSoC_Check_Silicon_ID()
        {
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.BP_ISP_CMD_CHECK_SILICON_ID;

            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));

            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
        }

        public void Erase_Target_PSoC_Flash()
        {
            //erase the Target PSoC Flash
            this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.BP_ISP_CMD_ERASE;
            // ReadTimeout is set on the shared m_comm_settings before Execute. Nothing here sets
            // it back, so later commands on the same settings also use 150.
            this.m_comm_settings.ReadTimeout = 150;
            var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
            if (ret != CommunicationModule.EnumCommunicationResult.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));

            if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));

        }

        /// <summary>
        /// Sends one flash block of up to 64 bytes. BlockNumber travels as MemAddress, and the data
        /// bytes are copied unchanged into Request.
        /// </summary>
        public void Program_Flash_Block(Byte BlockNumber, Byte[] Data)
        {
            if (Data == null || Data.Length == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));

            UInt16 address = BlockNumber;
            if (Data.Length <= 64)
            {
                
                UInt16 count = (UInt16)Data.Length;

                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_ISP_PROGRAM_FLASH_BLOCK;
                this.m_delegate.MemAddress = address;
                this.m_delegate.MemValue = count;
                this.m_delegate.Request = new Byte[this.m_delegate.MemValue];
                Array.Copy(Data, 0, this.m_delegate.Request, 0, count);

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
            }

           
        }

        /// <summary>
        /// Sends a request of Data.Length + 2 bytes, so 64 data bytes make a 66-byte request.
        /// ReadTimeout is set to 160 before the send.
        /// </summary>
        public void Write_Security_Data_Check_Checksum(byte[] Data)
        {
            if (Data == null || Data.Length == 0)
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.INVALID_PARAM));
           m_comm_settings.ReadTimeout = 160;
            if (Data.Length <= 64)
            {
                
                UInt16 count = (UInt16)(Data.Length + 2);
                
                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_ISP_WRITE_SECURITY_DATA_CHECK_CHECKSUM;
                this.m_delegate.MemValue = count;
                this.m_delegate.Request = new Byte[this.m_delegate.MemValue];
                // The two m_PSoC_checksum bytes go first, followed by Data starting at request
                // offset 2.
                Array.Copy(m_PSoC_checksum, 0, this.m_delegate.Request, 0, 2);
                Array.Copy(Data, 0, this.m_delegate.Request, 2, Data.Length);

                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_PROTOCOL), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
            }
        }


        /// <summary>
        /// Sends the power state to the trays selected by tray_mask, then waits for them to reach
        /// it. pcount is how many tray confirmations to wait for: the child count on the all-trays
        /// path, or the number of selected trays that were each sent a command.
        /// </summary>
        private void SetPower(Byte power, Byte tray_mask)
        {
            int pcount = 0;

            if ((tray_mask & 0x0F) == 0x0F)
            {
                pcount = this.m_children.Count;

                // The all-trays command takes the state in the low byte of m_power_param.
                this.m_power_param = power;
                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_SET_ALL_TRAYS_POWER;
                var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                if (ret != CommunicationModule.EnumCommunicationResult.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_COMMAND), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
            }
            else
            {
                // The per-tray command takes the state in the high byte, so a power value of 0x01
                // would give 0x0100.
                this.m_power_param = (UInt16)((power << 8) & 0xFF00);
                this.m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_SET_TRAY_POWER;
                for (int i = 0; i < this.m_children.Count; i++)
                {
                    Tray tray = this.m_children[i] as Tray;

                    // Tray address n is selected by bit n - 1. The active tray fields are set
                    // before each Execute so that BuildRequest addresses that tray.
                    if ((tray_mask & (1 << (int)(tray.Addr.Value - 1))) != 0)
                    {
                        this.m_active_tray = (byte)tray.Addr.Value;
                        this.m_active_tray_id = tray.ID;

                        pcount++;
                        var ret = this.m_communication.Execute(this.m_communication_index, this.m_delegate.ExecutionRoutine);
                        if (ret != CommunicationModule.EnumCommunicationResult.OK)
                            throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_GENERIC));
                        if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK)
                            throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_COMMAND), new ModbusProtocolResult(this.m_delegate.RetCode.Code, this.m_delegate.RetCode.AdditionalInfo));
                    }
                }
            }

            // A tray that shows any TLM_PROBLEM bit also stops being counted as pending.
            uint transitions = TrayStatusMask.TLM_PROBLEM;

            // Polls up to 10 times, 200 ms apart. A backplane error or init mode aborts at once.
            // If the retries run out with trays still pending, the method returns without an
            // exception.
            int retries = STATUS_READ_RETRIES;
            while (retries-- != 0)
            {
                this.ReadStatus();

                if (this.m_delegate.RetCode.Code != ModbusProtocolResult.EnumResultCode.OK ||
                    (this.m_logic_status & LogicStatuses.DLS_ERROR) != 0 ||
                    (this.m_logic_status & LogicStatuses.DLS_INIT_MODE) != 0)
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_COMMAND, "Backplane mode error"));

                // Trace for power on, mask 0x05, trays 1–3 present: pcount is 2. Trays 1 and 3
                // each subtract one once DLS_POWER_ENABLE shows, tray 2 is ignored, and the loop
                // ends when count reaches 0.
                int count = pcount;
                for (int i = 0; i < this.m_children.Count; i++)
                {
                    Tray tray = this.m_children[i] as Tray;

                    if ((tray_mask & (1 << (int)(tray.Addr.Value - 1))) != 0)
                    {
                        UInt32 logic_status = tray.LogicStatus;
                        if ((logic_status & transitions) != 0 ||
                            ((power == (byte)EnumPowerState.POWER_ON) && ((logic_status & LogicStatuses.DLS_POWER_ENABLE) != 0)) ||
                            ((power == (byte)EnumPowerState.POWER_OFF) && ((logic_status & LogicStatuses.DLS_POWER_ENABLE) == 0)))
                            count--;

                        // Checked on every poll, so a selected tray with an error or power-fail
                        // bit throws even if it was counted as done on the same pass.
                        if ((logic_status & (LogicStatuses.DLS_ERROR_BIT | LogicStatuses.DLS_POWER_FAIL_BIT)) != 0)
                            throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.EnumResultCode.PROC_COMMAND, "Tray#" + tray.Addr.Value + " mode error"));
                    }
                }

                if (count == 0)
                    break;

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Tries the BuildCommand overloads in a fixed order and keeps the first non-null result,
        /// moving on whenever one returns null. The order therefore decides which set of arguments
        /// a command code gets. If every overload returns null, RequestData stays null.
        /// </summary>
        protected override void BuildRequest(Protocols.ProtocolBase protocol)
        {
            // Plain commands get only the code and the backplane ID.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id);
            if (protocol.RequestData != null)
                return;

            // Tray and meter commands get the active fields set by TransparentOn, TransparentOff
            // or SetPower.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, this.m_active_tray, this.m_active_tray_id, this.m_active_meter);
            if (protocol.RequestData != null)
                return;

            // Power commands also get m_power_param.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, this.m_active_tray, this.m_active_tray_id, this.m_power_param);
            if (protocol.RequestData != null)
                return;

            // This form passes the low byte of the backplane address and m_id as the target, then
            // the memory address, the length as a byte, and the payload.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, (Byte)this.m_address.Value, this.m_id, (uint)this.m_delegate.MemAddress, (Byte)this.m_delegate.MemValue, this.m_delegate.Request);
            if (protocol.RequestData != null)
                return;

            // Memory form with no target fields: the address, the length as a byte, and the
            // payload.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, (uint)this.m_delegate.MemAddress, (Byte)this.m_delegate.MemValue, this.m_delegate.Request);
            if (protocol.RequestData != null)
                return;

            // MemValue is passed alone as a single byte argument.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, (Byte)this.m_delegate.MemValue);
            if (protocol.RequestData != null)
                return;

            // MemAddress is kept as a UInt16, with a byte length and no payload.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, this.m_delegate.MemAddress, (Byte)this.m_delegate.MemValue);
            if(protocol.RequestData !=null)
                return;
            // Last form keeps only the low byte of MemAddress and passes the payload.
            protocol.RequestData = (this.m_command as BpTrayModbusCommands).BuildCommand(this.m_delegate.CmdCode, this.m_id, (Byte)this.m_delegate.MemAddress, this.m_delegate.Request);
            if(protocol.RequestData !=null)
                return;
        }
    }
}
