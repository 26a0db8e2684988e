/*
 * Stand-in for a LormeRex backplane, not a real one: up to four trays of up to sixteen meters, and
 * the COP that programs it. Backplane and tray commands come as RTU frames to address 255 with the
 * function 0x47, the command and the backplane ID; they are answered from the backplane's address
 * with 0x47, the command, the ID and the data, and the state follows them (power per tray,
 * transparent mode, modes, EEPROMs, PSoC blocks). The COP's ISP commands come addressed 254 and are
 * answered from 255. In transparent mode any other frame goes to the selected meter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceStandIns
{
    public class BackplaneStandIn : DeviceStandIn
    {
        public const byte FUNCTION = 0x47;
        public const uint UNKNOWN_ID = 0xFFFFFE;

        public class TrayStandIn
        {
            public uint Id { get; set; }
            public byte HwStatus { get; set; }
            public bool Power { get; set; }
            /// <summary>
            /// Status reads that still show the power as it was before the last power command.
            /// </summary>
            public int PowerLag { get; set; }
            internal bool ShownPower;
            internal int LagLeft;
            public byte[] Eeprom { get; } = new byte[0x200];
            public ModbusSlave[] Meters { get; } = new ModbusSlave[16];
        }

        public BackplaneStandIn(byte address, uint id)
        {
            Address = address;
            Id = id;
        }

        public byte Address { get; set; }
        public uint Id { get; set; }
        public byte HwStatus { get; set; }
        public byte CurrentAction { get; set; }
        public byte TrayPosition { get; set; }
        public string CopRevision { get; set; } = "COP-0102";
        public string CopIspRevision { get; set; } = "ISP-011";
        public string PsocRevisionInCop { get; set; } = "P1";
        public string PsocRevision { get; set; } = "P2";
        public byte[] Eeprom { get; } = new byte[0x400];
        public byte[] ChipMemory { get; } = new byte[0x100];
        public TrayStandIn[] Trays { get; } = new TrayStandIn[4];

        public byte TransparentTray { get; private set; }
        public byte TransparentMeter { get; private set; }

        /// <summary>
        /// PSoC programming as the backplane saw it: blocks written and the security data.
        /// </summary>
        public bool SiliconIdChecked { get; private set; }
        public Dictionary<int, byte[]> PsocBlocks { get; } = new Dictionary<int, byte[]>();
        public byte[] SecurityData { get; private set; }

        /// <summary>
        /// COP flash as the ISP commands read and write it; a region is 4 KB, a segment 512 bytes.
        /// </summary>
        public byte[] CopFlash { get; } = new byte[0x8000];
        public int CopResets { get; private set; }

        public bool Silent { get; set; }

        /// <summary>
        /// Puts a tray at a position (1 to 4) with meters at the given positions (1 to 16).
        /// </summary>
        public TrayStandIn AddTray(int position, uint id, params int[] meters)
        {
            var tray = new TrayStandIn { Id = id };
            foreach (int meter in meters)
                tray.Meters[meter - 1] = new ModbusSlave(0x01) { Ram = new byte[0x100], Eeprom = new byte[0x200] };
            Trays[position - 1] = tray;
            return tray;
        }

        protected internal override int Consume(byte[] buffer, int count)
        {
            int length = RtuFrameLength(buffer, count, RequestLength(buffer, count));
            if (length == 0) return 0;
            if (!CrcMatches(buffer, length)) return length;
            byte[] frame = new byte[length - 2];
            Array.Copy(buffer, frame, frame.Length);
            if (Silent) return length;

            if (frame[0] == 0xFF && frame[1] == FUNCTION)
            {
                byte[] reply = Command(frame);
                if (reply != null) Send(WithCrc(reply));
            }
            else if (HwStatus == 2 && TransparentTray != 0)
            {
                ModbusSlave meter = Trays[TransparentTray - 1].Meters[TransparentMeter - 1];
                byte[] pdu = new byte[frame.Length - 1];
                Array.Copy(frame, 1, pdu, 0, pdu.Length);
                byte[] answer = meter.Answer(frame[0], pdu);
                if (answer != null)
                {
                    byte[] body = new byte[answer.Length + 1];
                    body[0] = meter.Address;
                    answer.CopyTo(body, 1);
                    Send(WithCrc(body));
                }
            }
            else if (frame[0] == 0xFE)
            {
                Send(WithCrc(Isp(frame)));
            }
            return length;
        }

        // Lengths of the frames that carry data, from their size byte; 0 for the others.
        private int RequestLength(byte[] buffer, int count)
        {
            if (buffer[0] == 0xFF && count >= 13 && buffer[2] == 0x82) return 15 + buffer[12];
            if (buffer[0] == 0xFF && count >= 9 && (buffer[2] == 0x1D || buffer[2] == 0x1E || buffer[2] == 0x24)) return 11 + buffer[8];
            if (HwStatus == 2 && TransparentTray != 0) return ModbusSlave.RequestLength(buffer, count);
            if (buffer[0] == 0xFE && count >= 5 && buffer[1] == 0x42) return 7 + buffer[4];
            return 0;
        }

        private byte[] Command(byte[] frame)
        {
            byte cmd = frame[2];
            uint id = (uint)(frame[3] << 16 | frame[4] << 8 | frame[5]);
            if (id != Id && id != UNKNOWN_ID) return null;
            var data = new List<byte>();
            switch (cmd)
            {
                case 0x10: // status
                    data.Add(HwStatus);
                    data.Add(CurrentAction);
                    data.Add(TrayPosition);
                    foreach (TrayStandIn tray in Trays)
                    {
                        if (tray == null)
                        {
                            data.Add(12);
                            continue;
                        }
                        if (tray.LagLeft > 0) tray.LagLeft--;
                        else tray.ShownPower = tray.Power;
                        data.Add((byte)((tray.HwStatus & 0x7F) | (tray.ShownPower ? 0x80 : 0)));
                    }
                    break;
                case 0x11: // trays' IDs
                    foreach (TrayStandIn tray in Trays)
                        data.AddRange(Bytes24(tray == null ? 0 : tray.Id));
                    break;
                case 0x12: // revision
                    data.AddRange(Encoding.ASCII.GetBytes(CopRevision));
                    data.AddRange(Encoding.ASCII.GetBytes(PsocRevision));
                    break;
                case 0x13: // reset
                    HwStatus = 0;
                    CurrentAction = 0;
                    TransparentTray = TransparentMeter = 0;
                    break;
                case 0x14: // power of all trays
                    foreach (TrayStandIn tray in Trays)
                        if (tray != null) { tray.Power = frame[11] == 1; tray.LagLeft = tray.PowerLag; }
                    break;
                case 0x15: // power of one tray
                    {
                        TrayStandIn tray = TrayAt(frame[6]);
                        if (tray == null) return Exception(2);
                        tray.Power = frame[10] == 1;
                        tray.LagLeft = tray.PowerLag;
                        break;
                    }
                case 0x16: // transparent on
                    {
                        TrayStandIn tray = TrayAt(frame[6]);
                        if (tray == null || frame[10] < 1 || frame[10] > 16 || tray.Meters[frame[10] - 1] == null) return Exception(2);
                        TransparentTray = frame[6];
                        TransparentMeter = frame[10];
                        HwStatus = 2;
                        break;
                    }
                case 0x17: // transparent off
                    TransparentTray = TransparentMeter = 0;
                    HwStatus = 0;
                    break;
                case 0x18: HwStatus = 5; break;  // configuration mode
                case 0x19: CurrentAction = 1; break;  // start process
                case 0x1A: CurrentAction = 0; break;  // stop process
                case 0x1B: // register trays
                    foreach (TrayStandIn tray in Trays)
                        if (tray != null && tray.HwStatus == 13) tray.HwStatus = 0;
                    break;
                case 0x1C: // EEPROM read
                case 0x1F: // COP chip memory read
                    {
                        byte[] memory = cmd == 0x1C ? Eeprom : ChipMemory;
                        int address = frame[6] << 8 | frame[7];
                        if (address + frame[8] > memory.Length) return Exception(2);
                        data.Add(frame[8]);
                        for (int i = 0; i < frame[8]; i++) data.Add(memory[address + i]);
                        break;
                    }
                case 0x1D: // EEPROM write
                    if (!Write(Eeprom, frame, 6)) return Exception(2);
                    break;
                case 0x1E: // EEPROM write on every tray
                    foreach (TrayStandIn tray in Trays)
                        if (tray != null && !Write(tray.Eeprom, frame, 6)) return Exception(2);
                    break;
                case 0x20: HwStatus = 4; break;  // production mode
                case 0x21: HwStatus = 1; break;  // ISP mode
                case 0x22: // PSoC silicon ID
                    if (HwStatus != 1) return Exception(4);
                    SiliconIdChecked = true;
                    break;
                case 0x23: // PSoC erase
                    if (HwStatus != 1) return Exception(4);
                    PsocBlocks.Clear();
                    break;
                case 0x24: // PSoC flash block
                    {
                        if (HwStatus != 1) return Exception(4);
                        byte[] block = new byte[frame[8]];
                        Array.Copy(frame, 9, block, 0, block.Length);
                        PsocBlocks[frame[6] << 8 | frame[7]] = block;
                        break;
                    }
                case 0x25: // PSoC security data with checksum
                    if (HwStatus != 1) return Exception(4);
                    SecurityData = new byte[frame.Length - 7];
                    Array.Copy(frame, 7, SecurityData, 0, SecurityData.Length);
                    break;
                case 0x81: // tray EEPROM read
                case 0x82: // tray EEPROM write
                case 0x83: // tray status
                    return TrayCommand(frame);
                case 0xB9: // all revisions
                    data.Add(frame[6]);
                    data.Add(HwStatus);
                    data.Add(CurrentAction);
                    data.AddRange(Encoding.ASCII.GetBytes(CopRevision));
                    data.AddRange(Encoding.ASCII.GetBytes(CopIspRevision));
                    data.AddRange(Encoding.ASCII.GetBytes(PsocRevisionInCop));
                    data.AddRange(Encoding.ASCII.GetBytes(PsocRevision));
                    break;
                default:
                    return Exception(1);
            }
            return Reply(cmd, data);
        }

        private byte[] TrayCommand(byte[] frame)
        {
            byte cmd = frame[2];
            TrayStandIn tray = TrayAt(frame[6]);
            uint tray_id = (uint)(frame[7] << 16 | frame[8] << 8 | frame[9]);
            if (tray == null || (tray_id != tray.Id && tray_id != UNKNOWN_ID)) return Exception(2);
            var data = new List<byte> { frame[6] };
            if (cmd == 0x83)
            {
                data.Add(tray.Eeprom[0x102]);
                foreach (ModbusSlave meter in tray.Meters)
                    data.Add(meter == null ? (byte)12 : (byte)(tray.Power ? 0x80 : 0));
            }
            else if (cmd == 0x81)
            {
                int address = frame[10] << 8 | frame[11];
                if (address + frame[12] > tray.Eeprom.Length) return Exception(2);
                for (int i = 0; i < frame[12]; i++) data.Add(tray.Eeprom[address + i]);
            }
            else if (!Write(tray.Eeprom, frame, 10))
            {
                return Exception(2);
            }
            return Reply(cmd, data);
        }

        // Memory write whose address, size and bytes start at the given index of the frame.
        private static bool Write(byte[] memory, byte[] frame, int index)
        {
            int address = frame[index] << 8 | frame[index + 1];
            int size = frame[index + 2];
            if (address + size > memory.Length || frame.Length != index + 3 + size) return false;
            Array.Copy(frame, index + 3, memory, address, size);
            return true;
        }

        private byte[] Isp(byte[] frame)
        {
            byte cmd = frame[1];
            switch (cmd)
            {
                case 0x04:
                    if (frame[2] != 7 || Encoding.ASCII.GetString(frame, 3, 7) != "RESTART") return new byte[] { 0xFF, 0xC7, 3 };
                    CopResets++;
                    return new byte[] { 0xFF, FUNCTION, cmd };
                case 0x81:
                case 0x82:
                    {
                        int size = cmd == 0x81 ? 0x1000 : 0x200;
                        int start = frame[3] * size;
                        if (frame[2] != 1 || start + size > CopFlash.Length) return new byte[] { 0xFF, 0xC7, 2 };
                        for (int i = 0; i < size; i++) CopFlash[start + i] = 0xFF;
                        return new byte[] { 0xFF, FUNCTION, cmd };
                    }
                case 0x45:
                case 0x42:
                    {
                        int address = frame[2] << 8 | frame[3];
                        int size = frame[4];
                        if (address + size > CopFlash.Length) return new byte[] { 0xFF, (byte)(cmd | 0x80), 2 };
                        if (cmd == 0x42)
                        {
                            Array.Copy(frame, 5, CopFlash, address, size);
                            return new byte[] { 0xFF, cmd, frame[2], frame[3] };
                        }
                        byte[] reply = new byte[4 + size];
                        reply[0] = 0xFF;
                        reply[1] = cmd;
                        reply[2] = frame[2];
                        reply[3] = frame[3];
                        Array.Copy(CopFlash, address, reply, 4, size);
                        return reply;
                    }
            }
            return new byte[] { 0xFF, (byte)(cmd | 0x80), 1 };
        }

        private TrayStandIn TrayAt(byte position)
        {
            return position >= 1 && position <= 4 ? Trays[position - 1] : null;
        }

        private byte[] Reply(byte cmd, List<byte> data)
        {
            var reply = new List<byte> { Address, FUNCTION, cmd };
            reply.AddRange(Bytes24(Id));
            reply.AddRange(data);
            return reply.ToArray();
        }

        private byte[] Exception(byte code)
        {
            return new byte[] { Address, FUNCTION | 0x80, code };
        }
    }
}
