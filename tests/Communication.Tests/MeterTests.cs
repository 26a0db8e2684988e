using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Communication.Devices;
using Communication.Devices.LanlaLio;
using Communication.Devices.LormeRex;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class MeterTests
    {
        private static ModbusSlave MeterStandIn()
        {
            return new ModbusSlave(3) { Ram = new byte[0x200], Eeprom = new byte[0x400] };
        }

        private static T On<T>(T meter, StandInHost host) where T : ModbusMeter
        {
            meter.Addr = new Device.Address(3);
            return Modules.Join(meter, host.Endpoint, ModuleType.ModbusRTU_TCP);
        }

        /// <summary>
        /// Sizes stay fixed and only the per-request read and write limits vary, which is what the
        /// splitting test turns on.
        /// </summary>
        private static MemoryMap Map(int ram_read, int ram_write, int eeprom_read, int eeprom_write)
        {
            return new MemoryMap
            {
                RAM = new RamParameters { Size = 0x200, ReadMaxSize = ram_read, WriteMaxSize = ram_write },
                EEPROM = new EepromParameters { Size = 0x400, ReadMaxSize = eeprom_read, WriteMaxSize = eeprom_write },
                Vars = new List<Variable>()
            };
        }

        /// <summary>
        /// Each map gets its own temporary file name so that LoadMemoryMap can be given a path.
        /// </summary>
        private static string WriteMap(string xml)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void RamAndEepromTransfersAreSplitByTheMapSizes()
        {
            var slave = MeterStandIn();
            using (var host = StandInHost.Tcp(slave))
            {
                // Limits here are RAM read 16 and write 8, EEPROM read 32 and write 12.
                var meter = On(new ModbusMeter { MemMap = Map(16, 8, 32, 12) }, host);
                byte[] data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

                meter.WriteRAM(0x10, data);
                // Twenty bytes at up to 8 per write go out as 8 + 8 + 4, which is three requests.
                Assert.Equal(3, slave.RequestCount);
                Assert.Equal(data, slave.Ram.Skip(0x10).Take(20).ToArray());
                Assert.Equal(data, meter.ReadRAM(0x10, 20));
                // Reading 20 bytes at up to 16 per request takes 16 + 4, two more requests, five
                // in all.
                Assert.Equal(5, slave.RequestCount);

                meter.WriteEEPROM(0x100, data);
                // EEPROM writes of at most 12 bytes split the 20 into 12 + 8, bringing the count
                // to seven.
                Assert.Equal(7, slave.RequestCount);
                Assert.Equal(data, slave.Eeprom.Skip(0x100).Take(20).ToArray());
                Assert.Equal(data, meter.ReadEEPROM(0x100, 20));
                // One EEPROM read covers all 20 bytes because its limit is 32, so the count only
                // rises to eight.
                Assert.Equal(8, slave.RequestCount);
            }
        }

        [Fact]
        public void VirtualEepromGoesThroughRamRegions()
        {
            var slave = MeterStandIn();
            slave.MirrorRegions.Add((0x80, 160));
            slave.MirrorRegions.Add((0x140, 160));
            using (var host = StandInHost.Tcp(slave))
            {
                MemoryMap map = Map(32, 32, 32, 32);
                map.EEPROM = new EepromParameters
                {
                    Size = 400, ReadMaxSize = 32, WriteMaxSize = 32,
                    EepromType = EepromParameters.Type.Virtual,
                    VirtualEepromAccess = EepromParameters.VirtualizationAccessMethod.RAM,
                    Regions = new List<EepromParameters.Region>
                    {
                        new EepromParameters.Region { Address = 0x80, Size = 160 },
                        new EepromParameters.Region { Address = 0x140, Size = 160 }
                    }
                };
                var meter = On(new ModbusMeter { MemMap = map }, host);

                // 300 bytes over both regions; the meter copies them to its EEPROM.
                byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
                // Bytes 0 to 159 land at RAM 0x80 and bytes 160 to 299 at 0x140, which is what the
                // next check reads back.
                meter.WriteEEPROM(0, data);
                Assert.Equal(data.Skip(160), slave.Ram.Skip(0x140).Take(140));
                Assert.Equal(ModbusMeter.COPY_RAM_TO_EEPROM_CMD_ID, slave.LastScrCommand);
                Assert.Equal(data, slave.Eeprom.Take(300));

                // A read copies the EEPROM to RAM first.
                slave.Eeprom[159] = 0x66;
                slave.Eeprom[160] = 0x77;
                // The read spans the region boundary: offsets 158 and 159 come from the end of the
                // first region, and 160 and 161 from the start of the second. The two changed
                // bytes only show up because the EEPROM was copied to RAM before reading.
                Assert.Equal(new byte[] { data[158], 0x66, 0x77, data[161] }, meter.ReadEEPROM(158, 4));
                Assert.Equal(ModbusMeter.COPY_EEPROM_TO_RAM_CMD_ID, slave.LastScrCommand);

                // Offsets 300 to 329 end at 330, past the 320 bytes the two regions hold but
                // inside the EEPROM Size of 400, and the meter reports a wrong data address.
                var outside = Assert.Throws<ModbusOperationException>(() => meter.ReadEEPROM(300, 30));
                Assert.Equal(ModbusOperationResult.CODE_WRONG_DATA_ADDRESS_EX, outside.Code);
            }
        }

        [Fact]
        public void MemoryRequestsOutsideTheMapOrEmptyAreRefused()
        {
            var slave = MeterStandIn();
            using (var host = StandInHost.Tcp(slave))
            {
                // Every limit is 16, so none of the refusals below comes from splitting.
                var meter = On(new ModbusMeter { MemMap = Map(16, 16, 16, 16) }, host);
                // 0x1F0 + 0x20 = 0x210, which runs past the 0x200 RAM size.
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.ReadRAM(0x1F0, 0x20));
                // Two bytes at 0x3FF end at 0x401, which is past the 0x400 EEPROM size.
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.WriteEEPROM(0x3FF, new byte[2]));
                // A zero length is refused with a Modbus operation code rather than an argument
                // exception.
                Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, Assert.Throws<ModbusOperationException>(() => meter.ReadEEPROM(0, 0)).Code);
                Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, Assert.Throws<ModbusOperationException>(() => meter.WriteRAM(0, new byte[0])).Code);
                Assert.Equal(0, slave.RequestCount);

                slave.Ram = null;
                var refused = Assert.Throws<ModbusOperationException>(() => meter.ReadRAM(0, 4));
                Assert.Equal(ModbusOperationResult.CODE_READ_RAM_EX, refused.Code);

                meter.MemMap = new MemoryMap();
                Assert.Throws<NullReferenceException>(() => meter.ReadRAM(0, 1));
            }
        }

        [Fact]
        public void VariablesCommitAndUpdateThroughEveryMemory()
        {
            // Values are laid out most significant byte first. RAM and EEPROM variables are bytes
            // at byte addresses, while IR and HR variables sit in 16-bit registers at register
            // addresses.
            string path = WriteMap(@"<Map Platform='Meter' MapVersion='2'>
  <RAM Size='512' ReadMaxSize='32' WriteMaxSize='32' />
  <EEPROM Size='1024' ReadMaxSize='32' WriteMaxSize='32' />
  <Vars>
    <Var Name='Counter' Memory='RAM' Address='0x20' Size='4' Format='Hexadecimal' />
    <Var Name='Voltage' Memory='RAM' Address='0x30' Size='2' Format='Signed' Units='mV' />
    <Var Name='Enabled' Memory='RAM' Address='0x32' Size='1' Format='Boolean' />
    <Var Name='Flags' Memory='RAM' Address='0x33' Size='1' Format='Binary' />
    <Var Name='Total' Memory='RAM' Address='0x38' Size='8' Format='Double' />
    <Var Name='Serial' Memory='EEPROM' Address='0' Size='2' />
    <Var Name='Version' Memory='EEPROM' Address='2' Size='1' />
    <Var Name='Label' Memory='EEPROM' Address='4' Size='8' Format='String' />
    <Var Name='Gain' Memory='EEPROM' Address='0x10' Size='4' Format='Float' Units='dB' />
    <Var Name='Offset' Memory='EEPROM' Address='0x14' Size='3' Format='Signed' />
    <Var Name='Temperature' Memory='IR' Address='2' Size='2' Units='C' />
    <Var Name='Energy' Memory='IR' Address='20' Size='4' />
    <Var Name='Delta' Memory='IR' Address='22' Size='2' Format='Signed' Units='ppm' />
    <Var Name='Samples' Memory='IR' Address='30' Size='6' />
    <Var Name='Setpoint' Memory='HR' Address='5' Size='2' Units='V' />
    <Var Name='Trim' Memory='HR' Address='6' Size='2' Format='Signed' />
    <Var Name='Limit' Memory='HR' Address='8' Size='4' />
    <Var Name='Ratio' Memory='HR' Address='10' Size='4' Format='Float' />
    <Var Name='Code' Memory='HR' Address='12' Size='3' Format='Hexadecimal' />
    <Var Name='Name' Memory='HR' Address='14' Size='4' Format='String' />
  </Vars>
</Map>");
            var slave = MeterStandIn();
            // Energy spans registers 20 and 21: 0x0001 * 65536 + 0x86A0 = 65536 + 34464 = 100000.
            slave.InputRegisters[2] = 215;
            slave.InputRegisters[20] = 0x0001;
            slave.InputRegisters[21] = 0x86A0;
            // -20 is stored as its 16-bit two's complement, 0xFFEC.
            slave.InputRegisters[22] = unchecked((ushort)-20);
            // Samples covers registers 30 to 32, and only the middle one is set.
            slave.InputRegisters[31] = 0x0203;
            using (var host = StandInHost.Tcp(slave))
            {
                var meter = On(new ModbusMeter { MemMap = MapUtils.LoadMemoryMap(path) }, host);
                var values = new Dictionary<string, object>
                {
                    ["Counter"] = 0x01020304u, ["Voltage"] = (short)-1234, ["Enabled"] = true, ["Flags"] = (byte)5,
                    ["Total"] = -2.5, ["Serial"] = (ushort)0xBEEF, ["Version"] = (byte)7, ["Label"] = "PROBE-1",
                    ["Gain"] = 1.25f, ["Offset"] = -100000, ["Setpoint"] = (ushort)1200, ["Trim"] = (short)-20,
                    ["Limit"] = 100000u, ["Ratio"] = 0.5f, ["Code"] = 0x123456u, ["Name"] = "AB"
                };
                foreach (var value in values) meter[value.Key] = value.Value;
                // Commit writes every variable to its memory, and the checks below show each
                // encoding.
                meter.Commit();
                // Counter 0x01020304 goes out most significant byte first.
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, slave.Ram.Skip(0x20).Take(4).ToArray());
                // Voltage -1234 is 0xFB2E, followed by Enabled as 1 and Flags as 5. Bytes 0x34 to
                // 0x37 stay zero, and Total -2.5 is the IEEE double 0xC004000000000000.
                Assert.Equal(new byte[] { 0xFB, 0x2E, 1, 5, 0, 0, 0, 0, 0xC0, 0x04, 0, 0, 0, 0, 0, 0 }, slave.Ram.Skip(0x30).Take(16).ToArray());
                // Byte 3 lies between Version and Label and stays zero, and Label's seven
                // characters fill its eight bytes with a zero after them.
                Assert.Equal(new byte[] { 0xBE, 0xEF, 7, 0, (byte)'P', (byte)'R', (byte)'O', (byte)'B', (byte)'E', (byte)'-', (byte)'1', 0 }, slave.Eeprom.Take(12).ToArray());
                // Gain 1.25f is 0x3FA00000, and Offset -100000 in three bytes is 0x1000000 -
                // 0x186A0 = 0xFE7960.
                Assert.Equal(new byte[] { 0x3F, 0xA0, 0, 0, 0xFE, 0x79, 0x60 }, slave.Eeprom.Skip(0x10).Take(7).ToArray());
                // Registers 5 to 17 hold Setpoint 1200, Trim 0xFFEC, an unused register 7, and
                // Limit 100000 as 0x0001 0x86A0. Ratio 0.5f follows as 0x3F00 0x0000, and Code's
                // three bytes as 0x1234 then 0x5600. Name is stored one character per register,
                // 0x41 and 0x42, then zeros up to four registers.
                Assert.Equal(new ushort[] { 1200, 0xFFEC, 0, 0x0001, 0x86A0, 0x3F00, 0, 0x1234, 0x5600, 0x41, 0x42, 0, 0 },
                    slave.HoldingRegisters.Skip(5).Take(13).ToArray());

                // Clearing every value first means the equality checks can only pass on data that
                // Update read back.
                foreach (Variable variable in meter.MemMap.Vars) variable.Value = null;
                meter.Update();
                // Each value comes back as the type it was set with: Offset is sign-extended from
                // three bytes to -100000, and Label comes back without its zero byte.
                foreach (var value in values) Assert.Equal(value.Value, meter[value.Key]);
                Assert.Equal((ushort)215, meter["Temperature"]);
                Assert.Equal(100000u, meter["Energy"]);
                Assert.Equal((short)-20, meter["Delta"]);
                // Samples, six bytes with no format, comes back as an array of three registers.
                Assert.Equal(new ushort[] { 0, 0x0203, 0 }, meter["Samples"]);
                // Hexadecimal text shows two digits per byte, so Counter's four bytes give eight
                // digits and Code's three bytes give six.
                Assert.Equal("01020304", meter.FormattedValue("Counter"));
                // Units follow the number after a space; Float values show four decimals and
                // Double values show eight.
                Assert.Equal("-1234 mV", meter.FormattedValue("Voltage"));
                Assert.Equal("1.2500 dB", meter.FormattedValue("Gain"));
                Assert.Equal("-2.50000000", meter.FormattedValue("Total"));
                // Binary text has no leading zeros, so 5 is 101.
                Assert.Equal("101", meter.FormattedValue("Flags"));
                Assert.Equal("True", meter.FormattedValue("Enabled"));
                Assert.Equal("-20 ppm", meter.FormattedValue("Delta"));
                Assert.Equal("123456", meter.FormattedValue("Code"));
                Assert.Equal("1200 V", meter.FormattedValue("Setpoint"));
                // An unknown name throws from both the indexer and FormattedValue.
                Assert.Throws<ArgumentOutOfRangeException>(() => meter["Missing"]);
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.FormattedValue("Missing"));
            }
        }

        [Fact]
        public void SavedMapLoadsBackTheSame()
        {
            // Fills map, EEPROM, variable and bitset fields so that each one can be compared after
            // the round trip.
            var map = new MemoryMap
            {
                PlatformName = "Probe", MapVersion = "3", Description = "round trip",
                RAM = new RamParameters { Size = 256, ReadMaxSize = 32, WriteMaxSize = 8 },
                EEPROM = new EepromParameters
                {
                    Size = 64, ReadMaxSize = 16, WriteMaxSize = 4,
                    EepromType = EepromParameters.Type.Virtual,
                    VirtualEepromAccess = EepromParameters.VirtualizationAccessMethod.RAM,
                    Location = EepromParameters.MemoryLocation.FLASH,
                    Regions = new List<EepromParameters.Region> { new EepromParameters.Region { Address = 0x80, Size = 64 } }
                },
                FLASH = new FlashParameters { Size = 4096 },
                Vars = new List<Variable>
                {
                    new Variable
                    {
                        Name = "Gain", MemoryType = Variable.Memory.EEPROM, Address = 6, Size = 4, FormatType = Variable.Format.Float,
                        EndianType = Variable.Endian.Little, ReadOnly = true, Min = -1.5m, Max = 10m, Scale = 0.5m, Units = "dB",
                        Bitsets = new List<Variable.Bitset>
                        {
                            new Variable.Bitset { Name = "Sign", Mask = 0x1D, FormatType = Variable.Bitset.BitFormat.Binary, Scale = 2m, Units = "bit" },
                            new Variable.Bitset { Name = "High", Mask = 0x80 }
                        }
                    }
                }
            };
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            // SaveMemoryMap reports success with true, and the same path is loaded straight back.
            Assert.True(MapUtils.SaveMemoryMap(path, map));
            MemoryMap loaded = MapUtils.LoadMemoryMap(path);

            Assert.Equal(("Probe", "3", "round trip"), (loaded.PlatformName, loaded.MapVersion, loaded.Description));
            Assert.Equal((256, 32, 8), (loaded.RAM.Size, loaded.RAM.ReadMaxSize, loaded.RAM.WriteMaxSize));
            Assert.Equal(EepromParameters.Type.Virtual, loaded.EEPROM.EepromType);
            Assert.Equal(EepromParameters.VirtualizationAccessMethod.RAM, loaded.EEPROM.VirtualEepromAccess);
            Assert.Equal(EepromParameters.MemoryLocation.FLASH, loaded.EEPROM.Location);
            Assert.Equal((0x80, 64), (loaded.EEPROM.Regions[0].Address, loaded.EEPROM.Regions[0].Size));
            Assert.Equal(4096, loaded.FLASH.Size);
            Variable gain = loaded.Vars.Single();
            Assert.Equal(("Gain", Variable.Memory.EEPROM, (ushort)6, (byte)4), (gain.Name, gain.MemoryType, gain.Address, gain.Size));
            Assert.Equal((Variable.Format.Float, Variable.Endian.Little, true), (gain.FormatType, gain.EndianType, gain.ReadOnly));
            Assert.Equal((-1.5m, 10m, 0.5m, "dB"), (gain.Min, gain.Max, gain.Scale, gain.Units));
            Variable.Bitset sign = gain.Bitsets[0];
            Assert.Equal(("Sign", Variable.Bitset.BitFormat.Binary, 2m, "bit"), (sign.Name, sign.FormatType, sign.Scale, sign.Units));
            Assert.Equal(new long[] { 0x1D, 0x80 }, gain.Bitsets.Select(b => b.Mask));

            // The shipped map keeps its masks through a save.
            MemoryMap shipped = MapUtils.LoadMemoryMap(Path.Combine(AppContext.BaseDirectory, "Maps", "AlarmBoard.xml"));
            // The shipped map is saved over the same temporary file, then reloaded for its SCR
            // bitsets.
            Assert.True(MapUtils.SaveMemoryMap(path, shipped));
            // The highest mask, 32768, is bit 15.
            Assert.Equal(new long[] { 1, 2, 4, 8, 16, 32768 },
                MapUtils.LoadMemoryMap(path).Vars.Single(v => v.Name == "SCR").Bitsets.Select(b => b.Mask));

            // The text is the 1.25 as set, with four decimals and the units, and no Scale of 0.5
            // applied.
            gain.Value = 1.25f;
            Assert.Equal("1.2500 dB", gain.ToString());
        }

        [Fact]
        public void MapsWithoutPlatformOrVersionAreRefused()
        {
            // A missing Platform attribute throws ArgumentNullException with a message that says
            // so, and a missing MapVersion does the same.
            var platform = Assert.Throws<ArgumentNullException>(() => MapUtils.LoadMemoryMap(WriteMap("<Map MapVersion='1'/>")));
            Assert.Contains("Platform name is not specified", platform.Message);
            var version = Assert.Throws<ArgumentNullException>(() => MapUtils.LoadMemoryMap(WriteMap("<Map Platform='P'/>")));
            Assert.Contains("Map version is not specified", version.Message);
            // A mask written as 1-2-3 is refused, and the message names the bitset B.
            var mask = Assert.Throws<ArgumentException>(() => MapUtils.LoadMemoryMap(WriteMap(
                "<Map Platform='P' MapVersion='1'><Vars><Var Name='S' Memory='RAM' Address='0' Size='1'><Bitset Name='B' Mask='1-2-3'/></Var></Vars></Map>")));
            Assert.Contains("flag B", mask.Message);

            // Masks list bit numbers and ranges, so 0,2-4 sets bits 0, 2, 3 and 4: 1 + 4 + 8 + 16
            // = 29 = 0x1D. The memory name matches regardless of case, and 0x10 is read as hex.
            MemoryMap bits = MapUtils.LoadMemoryMap(WriteMap(
                "<Map Platform='P' MapVersion='1'><Vars><Var Name='S' Memory='ram' Address='0x10' Size='1'><Bitset Name='B' Mask='0,2-4'/></Var></Vars></Map>"));
            Assert.Equal(0x1DL, bits.Vars[0].Bitsets[0].Mask);
            Assert.Equal((ushort)0x10, bits.Vars[0].Address);
        }

        [Fact]
        public void VariableTextAndParsingUtilities()
        {
            var variable = new Variable { Size = 2, FormatType = Variable.Format.Binary };
            // With no value set, the text is N/A.
            Assert.Equal("N/A", variable.ToString());
            variable.Value = (ushort)5;
            Assert.Equal("101", variable.ToString());
            variable.FormatType = Variable.Format.Hexadecimal;
            // Hexadecimal pads to two digits per byte of Size, so two bytes give 0005.
            Assert.Equal("0005", variable.ToString());
            variable.FormatType = Variable.Format.String;
            variable.Units = "m";
            variable.Value = "text";
            // String values are shown without their Units.
            Assert.Equal("text", variable.ToString());

            // Parse reads 1F as hex 31 but 10 as decimal ten, and text that fits neither gives 0
            // instead of throwing.
            Assert.Equal(31, NumericUtils.Parse<int>("1F"));
            Assert.Equal(10, NumericUtils.Parse<int>("10"));
            Assert.Equal(0, NumericUtils.Parse<int>("zz"));
            // EnumUtils.Parse trims and ignores case; an unknown name gives null, and a type that
            // is not an enum throws ArgumentException.
            Assert.Equal(Variable.Memory.HR, EnumUtils.Parse<Variable.Memory>(" hr "));
            Assert.Null(EnumUtils.Parse<Variable.Memory>("disk"));
            Assert.Throws<ArgumentException>(() => EnumUtils.Parse<int>("1"));
        }

        [Fact]
        public void AlarmBoardUpdatesAndCommitsOnTheBoard()
        {
            // These are the contents the shipped map reads: CO2 in input register 0, TWA in 1,
            // alarm status in 3, the high CO2 threshold in holding register 1 and the vendor text
            // at EEPROM offset 9.
            var slave = MeterStandIn();
            slave.InputRegisters[0] = 612;
            slave.InputRegisters[1] = unchecked((ushort)-20);
            slave.InputRegisters[3] = 0b101;
            slave.HoldingRegisters[1] = 30000;
            System.Text.Encoding.ASCII.GetBytes("SELVIVIK").CopyTo(slave.Eeprom, 9);
            using (var host = StandInHost.Tcp(slave))
            {
                // On needs only the address, so the map can be set after joining.
                var board = On(new Devices.SELVIVIK.AlarmBoard(), host);
                board.MemMap = MapUtils.LoadMemoryMap(Path.Combine(AppContext.BaseDirectory, "Maps", "AlarmBoard.xml"));
                board.Update();
                Assert.Equal((short)612, board[Devices.SELVIVIK.AlarmBoard.CO2_VALUE]);
                // Register value 0xFFEC reads as -20 and is shown with ppm units.
                Assert.Equal("-20 ppm", board.FormattedValue(Devices.SELVIVIK.AlarmBoard.TWA_VALUE));
                Assert.Equal("101", board.FormattedValue(Devices.SELVIVIK.AlarmBoard.BOARD_ALARM_STATUS));
                Assert.Equal("SELVIVIK", board[Devices.SELVIVIK.AlarmBoard.VENDOR]);
                Assert.Equal((short)30000, board[Devices.SELVIVIK.AlarmBoard.CO2_ALARM_HIGH_THRES]);

                // The whole map goes out, the one-byte map version on the way.
                slave.Eeprom[8] = 3;
                board.Update(Devices.SELVIVIK.AlarmBoard.MAP_VERSION);
                slave.Eeprom[8] = 0;
                board[Devices.SELVIVIK.AlarmBoard.CO2_ALARM_LOW_THRES] = (short)-12000;
                board.Commit();
                // Commit wrote the cached map version 3 over the cleared byte, the new low
                // threshold to holding register 2, and the high threshold read earlier back
                // unchanged.
                Assert.Equal(3, slave.Eeprom[8]);
                Assert.Equal(unchecked((ushort)-12000), slave.HoldingRegisters[2]);
                Assert.Equal(30000, slave.HoldingRegisters[1]);
            }
        }

        [Fact]
        public void AlarmBoardSimulationRaisesAlarmsFromThresholds()
        {
            // No host is joined: in simulation mode the board answers from itself.
            var board = new Devices.SELVIVIK.AlarmBoard { SimulationMode = true };
            board.MemMap = MapUtils.LoadMemoryMap(Path.Combine(AppContext.BaseDirectory, "Maps", "AlarmBoard.xml"));
            board.Update();
            Assert.Equal("SELVIVIK", board[Devices.SELVIVIK.AlarmBoard.VENDOR]);

            // Commit runs a simulation step; with no overrides CO2 reads 450 and no alarm bit is
            // set.
            board.Commit();
            Assert.Equal((short)450, board[Devices.SELVIVIK.AlarmBoard.CO2_VALUE]);
            Assert.Equal((ushort)0, board[Devices.SELVIVIK.AlarmBoard.BOARD_ALARM_STATUS]);

            board[Devices.SELVIVIK.AlarmBoard.CO2_OVERRIDE] = (short)29500;
            board[Devices.SELVIVIK.AlarmBoard.TWA_OVERRIDE] = (short)14500;
            board.Commit();
            // After a Commit with overrides, CO2 takes the override value and both measurement
            // statuses read 1.
            Assert.Equal((short)29500, board[Devices.SELVIVIK.AlarmBoard.CO2_VALUE]);
            Assert.Equal((ushort)1, board[Devices.SELVIVIK.AlarmBoard.BOARD_CO2_MEAS_STATUS]);
            Assert.Equal((ushort)1, board[Devices.SELVIVIK.AlarmBoard.BOARD_TWA_MEAS_STATUS]);
            // 29500 is over the low CO2 threshold and under the high one; 14500 is under the TWA one.
            Assert.Equal((ushort)0b001, board[Devices.SELVIVIK.AlarmBoard.BOARD_ALARM_STATUS]);
        }

        [Fact]
        public void ScalesPlatformSendsRawCommands()
        {
            var slave = MeterStandIn();
            slave.AcceptsRawCommands = true;
            using (var host = StandInHost.Tcp(slave))
            {
                var scales = On(new ScalesPlatform(), host);
                scales.WriteCustomCommand(0x48, new byte[] { 0x10, 0x20, 0x30 });
                // The raw request is the command byte followed by the data.
                Assert.Equal(new byte[] { 0x48, 0x10, 0x20, 0x30 }, slave.RawCommands.Single());

                var empty = Assert.Throws<ModbusOperationException>(() => scales.WriteCustomCommand(0x48, new byte[0]));
                Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, empty.Code);
                // Command 0x50 fails with ILLEGAL_PARAMETERS as the protocol code.
                var unknown = Assert.Throws<ModbusOperationException>(() => scales.WriteCustomCommand(0x50, new byte[] { 1 }));
                Assert.Equal(Protocols.Modbus.ConnectionCodes.ILLEGAL_PARAMETERS, unknown.ProtocolException);
                // Neither refused command was recorded.
                Assert.Single(slave.RawCommands);
            }
        }

        [Fact]
        public void Salp8MeasurementWritesTheStateBunchAndWaits()
        {
            var slave = MeterStandIn();
            using (var host = StandInHost.Tcp(slave))
            {
                // Timeout polling waits PollingTimeoutMs after the write, and the request count
                // below shows it adds no requests.
                var meter = On(new SALP8SlavePowerOffMeter { PollingType = SlavePowerOffPollingType.Timeout, PollingTimeoutMs = 100 }, host);
                // A write limit of 16 splits the 26-byte state bunch into 16 + 10, which are the
                // two requests counted below.
                meter.MemMap = Map(64, 16, 64, 16);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                meter.PerformMeasurement(false, true, SALP8SlavePowerOffMeter.CC_ACTION_TARGER_CONC_FLT, new byte[] { 1, 2 }, new byte[] { 3, 4 });
                // The call returns only after the 100 ms timeout has passed.
                Assert.True(watch.ElapsedMilliseconds >= 100);
                Assert.Equal(2, slave.RequestCount);
                // The bunch sits at RAM offset 128, with the action byte first, the first array at
                // 14 and the second at 24.
                byte[] bunch = slave.Ram.Skip(128).Take(26).ToArray();
                Assert.Equal(SALP8SlavePowerOffMeter.CC_ACTION_TARGER_CONC_FLT, bunch[0]);
                Assert.Equal(new byte[] { 1, 2 }, bunch.Skip(14).Take(2).ToArray());
                Assert.Equal(new byte[] { 3, 4 }, bunch.Skip(24).Take(2).ToArray());

                // With the first flag set, the action written is CC_ACTION_INIT_MEAS rather than
                // the 0 passed, and null arrays are accepted.
                meter.PerformMeasurement(true, false, 0, null, null);
                Assert.Equal(SALP8SlavePowerOffMeter.CC_ACTION_INIT_MEAS, slave.Ram[128]);
            }
        }
    }
}
