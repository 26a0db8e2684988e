/*
 * Stand-in for the HanaEng TC4 thermal camera, not a real one: a Modbus slave whose holding
 * register 0 switches video and LED (state in input register 0x0B: bit 0 video, bit 1 LED) and
 * whose holding registers from 0x0BD0 and 0x0FB0 show its EEPROM's emissivity map (0x2000) and
 * object mask (0x2800) as little-endian words.
 */
namespace DeviceStandIns
{
    public class ThermalCameraStandIn : ModbusSlave
    {
        public const int EMISSIVITY_REGISTERS = 0x0BD0;
        public const int MASK_REGISTERS = 0x0FB0;
        public const int EMISSIVITY_EEPROM = 0x2000;
        public const int MASK_EEPROM = 0x2800;
        private const int MAP_WORDS = 992;

        public int ResetCount { get; private set; }

        public ThermalCameraStandIn(byte address = 1)
            : base(address)
        {
            Ram = new byte[0x100];
            Eeprom = new byte[0x3000];
        }

        protected override void OnHoldingRegisterWritten(int address, ushort value)
        {
            if (address != 0) return;
            switch (value)
            {
                case 2: InputRegisters[0x0B] = 0; break;
                case 3: case 5: InputRegisters[0x0B] = 3; break;
                case 4: case 6: InputRegisters[0x0B] = 1; break;
                case 0xFFFF: ResetCount++; break;
            }
        }

        protected override ushort ReadHolding(int address)
        {
            if (address >= EMISSIVITY_REGISTERS && address < EMISSIVITY_REGISTERS + MAP_WORDS)
                return EepromWord(EMISSIVITY_EEPROM + 2 * (address - EMISSIVITY_REGISTERS));
            if (address >= MASK_REGISTERS && address < MASK_REGISTERS + MAP_WORDS)
                return EepromWord(MASK_EEPROM + 2 * (address - MASK_REGISTERS));
            return base.ReadHolding(address);
        }

        private ushort EepromWord(int offset)
        {
            return (ushort)(Eeprom[offset] | Eeprom[offset + 1] << 8);
        }
    }
}
