/*
 * Stand-in for a Modbus slave device, not a real one: it holds holding and input registers, coils
 * and device identification objects, and, when it is a meter, RAM and EEPROM read and written with
 * the meter memory functions 65, 67, 68 and 70, with the SCR commands copying between the EEPROM and
 * the RAM regions that mirror it. It answers in Modbus RTU or Modbus TCP framing and
 * gives exception replies for what it does not hold. As a scale platform it takes the raw commands
 * 0x47 to 0x4F; it can also push fast-stream frames of its input registers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace DeviceStandIns
{
    public enum ModbusFraming
    {
        Rtu,
        Tcp
    }

    public class ModbusSlave : DeviceStandIn
    {
        public const ushort SCR_ADDRESS = 0x60;

        public ModbusSlave(byte address = 1, ModbusFraming framing = ModbusFraming.Rtu)
        {
            Address = address;
            Framing = framing;
        }

        public byte Address { get; set; }
        public ModbusFraming Framing { get; set; }

        public ushort[] HoldingRegisters { get; } = new ushort[0x2000];
        public ushort[] InputRegisters { get; } = new ushort[0x2000];
        public bool[] Coils { get; } = new bool[0x100];
        public Dictionary<byte, string> Identification { get; } = new Dictionary<byte, string>();

        /// <summary>
        /// Meter memories; null for a device that is not a meter.
        /// </summary>
        public byte[] Ram { get; set; }
        public byte[] Eeprom { get; set; }

        /// <summary>
        /// The last copy command written to the meter's SCR (1 EEPROM to RAM, 2 RAM to EEPROM).
        /// </summary>
        public byte LastScrCommand { get; private set; }

        /// <summary>
        /// RAM regions (address, size) that mirror the EEPROM one after another from its address 0;
        /// the SCR copy commands copy between them.
        /// </summary>
        public List<(int Address, int Size)> MirrorRegions { get; } = new List<(int Address, int Size)>();

        /// <summary>
        /// Raw scale commands received (code followed by its bytes), when AcceptsRawCommands is set.
        /// </summary>
        public bool AcceptsRawCommands { get; set; }
        public List<byte[]> RawCommands { get; } = new List<byte[]>();

        /// <summary>
        /// Requests addressed to this device, answered or not.
        /// </summary>
        public int RequestCount { get; private set; }
        public bool Silent { get; set; }
        public bool CorruptCrc { get; set; }

        private ManualResetEventSlim m_stream_stop;

        protected internal override int Consume(byte[] buffer, int count)
        {
            if (Framing == ModbusFraming.Tcp)
            {
                if (count < 7) return 0;
                int total = 6 + (buffer[4] << 8 | buffer[5]);
                if (count < total) return 0;
                byte[] pdu = new byte[total - 7];
                Array.Copy(buffer, 7, pdu, 0, pdu.Length);
                byte[] reply = Answer(buffer[6], pdu);
                if (reply != null)
                {
                    byte[] frame = new byte[7 + reply.Length];
                    Array.Copy(buffer, 0, frame, 0, 4);
                    frame[4] = (byte)((reply.Length + 1) >> 8);
                    frame[5] = (byte)(reply.Length + 1);
                    frame[6] = buffer[6];
                    reply.CopyTo(frame, 7);
                    Send(frame);
                }
                return total;
            }

            int length = RtuFrameLength(buffer, count, RequestLength(buffer, count));
            if (length == 0) return 0;
            if (!CrcMatches(buffer, length)) return length;
            byte[] request = new byte[length - 3];
            Array.Copy(buffer, 1, request, 0, request.Length);
            byte[] answer = Answer(buffer[0], request);
            if (answer != null) SendRtu(answer);
            return length;
        }

        /// <summary>
        /// Length of an RTU request as its function gives it, or 0 when it does not.
        /// </summary>
        public static int RequestLength(byte[] buffer, int count)
        {
            if (count < 2) return 0;
            switch (buffer[1])
            {
                case 0x01: case 0x03: case 0x04: case 0x05: case 0x06: return 8;
                case 0x2B: case 68: case 70: return 7;
                case 0x10: return count < 7 ? 0 : 9 + buffer[6];
                case 65: case 67: return count < 5 ? 0 : 7 + buffer[4];
            }
            return 0;
        }

        /// <summary>
        /// Answers a request PDU (function code and data) sent to the given unit, or returns null.
        /// </summary>
        public byte[] Answer(byte unit, byte[] pdu)
        {
            if (unit != Address && unit != 0xFE) return null;
            RequestCount++;
            if (Silent) return null;
            try
            {
                return Process(pdu);
            }
            catch (IndexOutOfRangeException)
            {
                return Exception(pdu[0], 2);
            }
            catch (ArgumentException)
            {
                return Exception(pdu[0], 2);
            }
        }

        protected void SendRtu(byte[] pdu)
        {
            byte[] body = new byte[pdu.Length + 1];
            body[0] = Address;
            pdu.CopyTo(body, 1);
            byte[] frame = WithCrc(body);
            if (CorruptCrc) frame[frame.Length - 1] ^= 0xFF;
            Send(frame);
        }

        private byte[] Process(byte[] pdu)
        {
            byte function = pdu[0];
            int address = pdu.Length > 2 ? pdu[1] << 8 | pdu[2] : 0;
            int value = pdu.Length > 4 ? pdu[3] << 8 | pdu[4] : 0;
            switch (function)
            {
                case 0x01:
                    {
                        if (value < 1 || value > 2000) return Exception(function, 3);
                        if (address + value > Coils.Length) return Exception(function, 2);
                        byte[] reply = new byte[2 + (value + 7) / 8];
                        reply[0] = function;
                        reply[1] = (byte)(reply.Length - 2);
                        for (int i = 0; i < value; i++)
                            if (Coils[address + i]) reply[2 + i / 8] |= (byte)(1 << (i % 8));
                        return reply;
                    }
                case 0x03:
                case 0x04:
                    {
                        if (value < 1 || value > 125) return Exception(function, 3);
                        ushort[] registers = function == 0x03 ? HoldingRegisters : InputRegisters;
                        if (address + value > registers.Length) return Exception(function, 2);
                        byte[] reply = new byte[2 + 2 * value];
                        reply[0] = function;
                        reply[1] = (byte)(2 * value);
                        for (int i = 0; i < value; i++)
                        {
                            ushort register = function == 0x03 ? ReadHolding(address + i) : registers[address + i];
                            reply[2 + 2 * i] = (byte)(register >> 8);
                            reply[3 + 2 * i] = (byte)register;
                        }
                        return reply;
                    }
                case 0x05:
                    if (value != 0xFF00 && value != 0x0000) return Exception(function, 3);
                    Coils[address] = value == 0xFF00;
                    return pdu;
                case 0x06:
                    HoldingRegisters[address] = (ushort)value;
                    OnHoldingRegisterWritten(address, (ushort)value);
                    return pdu;
                case 0x10:
                    {
                        if (pdu[5] != 2 * value || pdu.Length != 6 + 2 * value) return Exception(function, 3);
                        if (address + value > HoldingRegisters.Length) return Exception(function, 2);
                        for (int i = 0; i < value; i++)
                            HoldingRegisters[address + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                        return new byte[] { function, pdu[1], pdu[2], pdu[3], pdu[4] };
                    }
                case 0x2B:
                    {
                        string text;
                        if (pdu[1] != 0x0E || pdu[2] != 0x04) return Exception(function, 3);
                        if (!Identification.TryGetValue(pdu[3], out text)) return Exception(function, 2);
                        byte[] bytes = Encoding.ASCII.GetBytes(text);
                        var reply = new List<byte> { function, 0x0E, 0x04, 0x81, 0x00, 0x00, 0x01, pdu[3], (byte)bytes.Length };
                        reply.AddRange(bytes);
                        return reply.ToArray();
                    }
                case 65:
                case 67:
                case 68:
                case 70:
                    return Memory(pdu);
            }
            if (AcceptsRawCommands && function >= 0x47 && function <= 0x4F)
            {
                RawCommands.Add(pdu);
                return new byte[] { function };
            }
            return Exception(function, 1);
        }

        private byte[] Memory(byte[] pdu)
        {
            byte function = pdu[0];
            byte[] memory = function == 65 || function == 68 ? Ram : Eeprom;
            if (memory == null) return Exception(function, 1);
            int address = pdu[1] << 8 | pdu[2];
            int size = pdu[3];
            if (address + size > memory.Length) return Exception(function, 2);
            if (function == 65 || function == 67)
            {
                if (pdu.Length != 4 + size) return Exception(function, 3);
                Array.Copy(pdu, 4, memory, address, size);
                if (memory == Ram && address <= SCR_ADDRESS && SCR_ADDRESS < address + size)
                {
                    // The meter runs the copy command at once and reports success in SCR and SSR.
                    LastScrCommand = Ram[SCR_ADDRESS];
                    int eeprom = 0;
                    foreach (var region in MirrorRegions)
                    {
                        if (LastScrCommand == 1) Array.Copy(Eeprom, eeprom, Ram, region.Address, region.Size);
                        if (LastScrCommand == 2) Array.Copy(Ram, region.Address, Eeprom, eeprom, region.Size);
                        eeprom += region.Size;
                    }
                    Ram[SCR_ADDRESS] = 0;
                    Ram[SCR_ADDRESS + 1] = 0;
                }
                return new byte[] { function, pdu[1], pdu[2], pdu[3] };
            }
            byte[] reply = new byte[2 + size];
            reply[0] = function;
            reply[1] = (byte)size;
            Array.Copy(memory, address, reply, 2, size);
            return reply;
        }

        protected virtual ushort ReadHolding(int address)
        {
            return HoldingRegisters[address];
        }

        protected virtual void OnHoldingRegisterWritten(int address, ushort value)
        {
        }

        protected static byte[] Exception(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }

        /// <summary>
        /// Pushes a fast-stream frame (address, code, the input registers from first, CRC) every
        /// period until StopFastStream, from a thread of its own.
        /// </summary>
        public void StartFastStream(byte code, int period_ms, ushort first, int count)
        {
            StopFastStream();
            var stop = new ManualResetEventSlim();
            m_stream_stop = stop;
            new Thread(() =>
            {
                do
                {
                    byte[] pdu = new byte[1 + 2 * count];
                    pdu[0] = code;
                    for (int i = 0; i < count; i++)
                    {
                        pdu[1 + 2 * i] = (byte)(InputRegisters[first + i] >> 8);
                        pdu[2 + 2 * i] = (byte)InputRegisters[first + i];
                    }
                    SendRtu(pdu);
                } while (!stop.Wait(period_ms));
            }) { IsBackground = true }.Start();
        }

        public void StopFastStream()
        {
            if (m_stream_stop != null) m_stream_stop.Set();
            m_stream_stop = null;
        }
    }
}
