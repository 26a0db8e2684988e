/*
 * Stand-in for the serial loader of an ADuC70xx chip, not a real one: 0x08 asks for its 24-byte
 * signature; a command frame (0x07 0x0E, length, command, 4-byte address, data, checksum) erases
 * pages ('E'; 0 pages erases all), writes a block ('W'), verifies one ('V', bytes rotated left by
 * three bits) or runs the code ('R'), each answered with ACK or NACK. The flash holds what was
 * written.
 */
using System;
using System.Text;

namespace DeviceStandIns
{
    public class AducLoaderStandIn : DeviceStandIn
    {
        public const byte ACK = 0x06;
        public const byte NACK = 0x07;
        public const int PAGE_SIZE = 512;

        public string Signature { get; set; } = "ADuC7020   62 I31\r\n";
        public byte[] Flash { get; } = new byte[0x10000];
        public int ErasedPages { get; private set; }
        public bool MassErased { get; private set; }
        public bool Running { get; private set; }
        public bool NackWrites { get; set; }
        public bool NackVerify { get; set; }
        public bool Silent { get; set; }

        public AducLoaderStandIn()
        {
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0x5A;
        }

        protected internal override int Consume(byte[] buffer, int count)
        {
            if (Silent) return count;
            if (buffer[0] == 0x08)
            {
                byte[] signature = new byte[24];
                byte[] text = Encoding.ASCII.GetBytes(Signature);
                Array.Copy(text, signature, Math.Min(text.Length, 22));
                signature[22] = 0x0A;
                signature[23] = 0x0D;
                Send(signature);
                return 1;
            }
            if (buffer[0] != 0x07) return 1;
            if (count < 3) return 0;
            int length = 4 + buffer[2];
            if (count < length) return 0;
            byte[] frame = new byte[length];
            Array.Copy(buffer, frame, length);
            Send(new byte[] { Command(frame) ? ACK : NACK });
            return length;
        }

        private bool Command(byte[] frame)
        {
            byte sum = 0;
            for (int i = 2; i < frame.Length; i++) sum += frame[i];
            if (frame[1] != 0x0E || sum != 0) return false;
            int address = frame[4] << 24 | frame[5] << 16 | frame[6] << 8 | frame[7];
            int size = frame.Length - 9;
            switch ((char)frame[3])
            {
                case 'E':
                    if (frame[8] == 0)
                    {
                        MassErased = true;
                        for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
                        return true;
                    }
                    for (int page = 0; page < frame[8]; page++)
                    {
                        int start = address - address % PAGE_SIZE + page * PAGE_SIZE;
                        if (start + PAGE_SIZE > Flash.Length) return false;
                        for (int i = 0; i < PAGE_SIZE; i++) Flash[start + i] = 0xFF;
                        ErasedPages++;
                    }
                    return true;
                case 'W':
                    if (NackWrites || address + size > Flash.Length) return false;
                    Array.Copy(frame, 8, Flash, address, size);
                    return true;
                case 'V':
                    if (NackVerify || address + size > Flash.Length) return false;
                    for (int i = 0; i < size; i++)
                    {
                        byte rotated = frame[8 + i];
                        if ((byte)(rotated >> 3 | rotated << 5) != Flash[address + i]) return false;
                    }
                    return true;
                case 'R':
                    Running = true;
                    return true;
            }
            return false;
        }
    }
}
