/*
 * Stand-in for the Comtel bridge board, not a real one, on the far end of a serial line: it reads
 * IPMI serial frames (start 0xA0, stop 0xA5, the 0xAA escapes, both checksums, the counter) and
 * answers each command with a completion code and data: firmware version, IMC and ISC signatures,
 * FRU bytes, and the master data it keeps per address behind its master address. It takes
 * programming records (checked by their checksum; data records fail while no Cypress is connected)
 * and the reset switch.
 */
using System;
using System.Collections.Generic;

namespace DeviceStandIns
{
    public class BridgeBoardStandIn : DeviceStandIn
    {
        private const byte START = 0xA0;
        private const byte STOP = 0xA5;
        private const byte ESCAPE = 0xAA;

        public byte[] FirmwareVersion { get; set; } = { 1, 2, 3, 4 };
        public uint ImcSignature { get; set; } = 0x1E9502;
        public uint IscSignature { get; set; } = 0x1E9705;
        public bool CypressConnected { get; set; } = true;
        public byte[] Fru { get; } = new byte[256];
        public byte[] MasterData { get; } = new byte[0x10000];
        public byte MasterAddress { get; set; } = 0x30;

        public bool Programming { get; private set; }
        public List<byte[]> Records { get; } = new List<byte[]>();
        public byte? ResetSwitch { get; private set; }

        /// <summary>
        /// Completion code to answer the next command with instead of its own; 0 for none.
        /// </summary>
        public byte FailNextWith { get; set; }
        public bool WrongCounter { get; set; }
        public bool Silent { get; set; }
        /// <summary>
        /// Stray bytes sent once before the next reply, as a line may hold them.
        /// </summary>
        public byte[] Preamble { get; set; }
        /// <summary>
        /// A pause in the middle of the next reply, in milliseconds; 0 for none.
        /// </summary>
        public int PauseMs { get; set; }

        protected internal override int Consume(byte[] buffer, int count)
        {
            int start = Array.IndexOf(buffer, START, 0, count);
            if (start < 0) return count;
            int stop = Array.IndexOf(buffer, STOP, start, count - start);
            if (stop < 0) return start;
            byte[] frame = Unescape(buffer, start, stop);
            if (!Silent && frame.Length >= 9 && Sum(frame, 1, 3) == 0 && Sum(frame, 4, frame.Length - 5) == 0)
            {
                byte[] reply = Answer(frame);
                if (reply != null) Reply(reply);
            }
            return stop + 1;
        }

        private void Reply(byte[] reply)
        {
            var bytes = new List<byte>(Preamble ?? new byte[0]);
            bytes.AddRange(reply);
            Preamble = null;
            int half = PauseMs > 0 ? bytes.Count / 2 : bytes.Count;
            Send(bytes.GetRange(0, half).ToArray());
            if (half == bytes.Count) return;
            System.Threading.Thread.Sleep(PauseMs);
            PauseMs = 0;
            Send(bytes.GetRange(half, bytes.Count - half).ToArray());
        }

        private byte[] Answer(byte[] frame)
        {
            byte netfn = (byte)(frame[2] >> 2);
            byte sequence = WrongCounter ? (byte)(frame[5] + 1) : frame[5];
            byte command = frame[6];
            byte[] data = new byte[frame.Length - 9];
            Array.Copy(frame, 7, data, 0, data.Length);

            var payload = new List<byte>();
            byte code = Execute(netfn, command, data, payload);
            if (FailNextWith != 0)
            {
                code = FailNextWith;
                FailNextWith = 0;
            }
            if (code != 0) payload.Clear();
            return Frame((byte)((netfn + 1) << 2), sequence, command, code, payload);
        }

        private byte Execute(byte netfn, byte command, byte[] data, List<byte> payload)
        {
            if (netfn == 0x06 && command == 0x52)
            {
                if (data[1] != MasterAddress) return 0x83; // no acknowledge from that address
                int address = data[3] << 8 | data[4];
                if (data.Length > 5)
                    Array.Copy(data, 5, MasterData, address, data.Length - 5);
                else
                    for (int i = 0; i < data[2]; i++) payload.Add(MasterData[address + i]);
                return 0;
            }
            if (netfn != 0x08) return 0xC1;
            switch (command)
            {
                case 0x23:
                    payload.AddRange(FirmwareVersion);
                    payload.AddRange(new byte[10]);
                    return 0;
                case 0x22:
                    payload.Add(0);
                    payload.AddRange(Bytes24(ImcSignature));
                    payload.AddRange(new byte[3]);
                    payload.Add(0);
                    payload.AddRange(Bytes24(IscSignature));
                    payload.AddRange(new byte[20]);
                    return 0;
                case 0x1B:
                    Programming = true;
                    return 0;
                case 0x1C:
                    {
                        if (!Programming) return 0x71;
                        if (data.Length < 4) return 0xC7; // request data length invalid
                        if (Sum(data, 0, data.Length) != 0) return 0x77;
                        if (data[3] == 0x00 && !CypressConnected) return 0xCF;
                        Records.Add(data);
                        payload.AddRange(new byte[] { data[3], data[0], data[1], data[2] });
                        return 0;
                    }
                case 0x1E:
                    Programming = false;
                    return 0;
                case 0x25:
                    ResetSwitch = data[0];
                    return 0;
                case 0x20:
                    payload.Add(data[2]);
                    for (int i = 0; i < data[2]; i++) payload.Add(Fru[(data[1] + i) & 0xFF]);
                    return 0;
            }
            return 0xC1;
        }

        private static byte[] Frame(byte netfn, byte sequence, byte command, byte code, List<byte> payload)
        {
            // The reply always carries 0x0A and 0x20 as its two slave addresses and ignores those
            // in the request, whereas under IPMI basic mode a responder swaps the requester's and
            // responder's addresses from the request.
            var frame = new List<byte> { START, 0x0A, netfn, 0, 0x20, sequence, command, code };
            frame[3] = (byte)-(0x0A + netfn);
            frame.AddRange(payload);
            byte checksum = 0;
            for (int i = 4; i < frame.Count; i++) checksum -= frame[i];
            frame.Add(checksum);

            var escaped = new List<byte> { START };
            for (int i = 1; i < frame.Count; i++)
            {
                switch (frame[i])
                {
                    case START: escaped.Add(ESCAPE); escaped.Add(0xB0); break;
                    case STOP: escaped.Add(ESCAPE); escaped.Add(0xB5); break;
                    case ESCAPE: escaped.Add(ESCAPE); escaped.Add(0xBA); break;
                    case 0xA6: escaped.Add(ESCAPE); escaped.Add(0xB6); break;
                    case 0x1B: escaped.Add(ESCAPE); escaped.Add(0x3B); break;
                    default: escaped.Add(frame[i]); break;
                }
            }
            escaped.Add(STOP);
            return escaped.ToArray();
        }

        private static byte[] Unescape(byte[] buffer, int start, int stop)
        {
            var frame = new List<byte>();
            for (int i = start; i <= stop; i++)
            {
                if (buffer[i] == ESCAPE && i + 1 < stop)
                {
                    i++;
                    switch (buffer[i])
                    {
                        case 0xB0: frame.Add(START); break;
                        case 0xB5: frame.Add(STOP); break;
                        case 0xBA: frame.Add(ESCAPE); break;
                        case 0xB6: frame.Add(0xA6); break;
                        // Any byte after an escape other than 0xB0, 0xB5, 0xBA and 0xB6 is read as
                        // 0x1B in this stub, whereas IPMI basic mode defines only 0xAA 0x3B as the
                        // escape for 0x1B.
                        default: frame.Add(0x1B); break;
                    }
                }
                else
                {
                    frame.Add(buffer[i]);
                }
            }
            return frame.ToArray();
        }

        private static byte Sum(byte[] data, int from, int count)
        {
            byte sum = 0;
            for (int i = from; i < from + count; i++) sum += data[i];
            return sum;
        }
    }
}
