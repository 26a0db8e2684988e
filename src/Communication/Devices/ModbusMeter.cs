/*
 * Reads and writes the named variables of a meter reached over Modbus, using a MemoryMap that
 * places each variable in EEPROM, RAM, FLASH, input registers or holding registers. Update and
 * Commit choose variables by name (all of them when none are given) and go through the memory
 * kinds in a fixed order. Reads merge nearby variables into blocks, fetch each block and decode it
 * big-endian into typed values, while writes encode and send each variable on its own. Raw memory
 * transfers are cut into chunks no larger than the region's maximum, and each chunk is run through
 * the shared delegate under its lock, with BuildRequest turning the delegate's fields into a
 * request. An EEPROM marked virtual with RAM access is served from RAM regions, and the device is
 * told to copy EEPROM into RAM before a read and RAM into EEPROM after a write.
 */
using System;
using System.Linq;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using Communication;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;

namespace Communication.Devices
{
    public class ModbusMeter : ModbusDevice
    {
        /// <summary>
        /// Value that UpdateMemoryMirror waits for in the first byte read back from
        /// SCR_REG_ADDRESS, which shows that the copy command has finished.
        /// </summary>
        public const byte CMD_SUCCESS_STATUS = 0x00;
        /// <summary>
        /// Command byte written to SCR_REG_ADDRESS before a virtual EEPROM read;
        /// COPY_RAM_TO_EEPROM_CMD_ID is written after a virtual EEPROM write.
        /// </summary>
        public const byte COPY_EEPROM_TO_RAM_CMD_ID = 0x01;
        public const byte COPY_RAM_TO_EEPROM_CMD_ID = 0x02;

        /// <summary>
        /// UpdateMemoryMirror writes one byte here and then reads two bytes from here, so the
        /// second byte it checks comes from SSR_REG_ADDRESS, the next address.
        /// </summary>
        public const ushort SCR_REG_ADDRESS = 0x60;
        public const ushort SSR_REG_ADDRESS = 0x61;

        /// <summary>
        /// Holds the RAM and EEPROM region limits and the variable list that every read, write,
        /// Update and Commit works from; Update and Commit assume it and its Vars are set.
        /// </summary>
        protected MemoryMap m_memory_map;
        /// <summary>
        /// Starts true. When false, virtual EEPROM reads and writes touch only the mapped RAM and
        /// send no copy command.
        /// </summary>
        protected bool m_update_virtual_eeprom;

        public ModbusMeter() : base()
        {
            m_memory_map = new MemoryMap();
            m_update_virtual_eeprom = true;
            // BuildRequest casts m_command back to MeterModbusCommands, so it has to keep this
            // type.
            m_command = new MeterModbusCommands();
        }

        /// <summary>
        /// Replacing the map changes which variables the indexer, Update and Commit can find. A
        /// null map makes the indexer throw, makes FormattedValue return "N/A" and makes Update and
        /// Commit throw on access.
        /// </summary>
        public MemoryMap MemMap { get { return m_memory_map; } set { m_memory_map = value; } }
        public bool UpdateVirtualEeprom { get { return m_update_virtual_eeprom; } set { m_update_virtual_eeprom = value; } }

        /// <summary>
        /// Gets or sets the stored Value of a variable by exact name, with no device traffic. With
        /// duplicate names, Find returns the first one. An unknown name, or a missing map or list,
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public object this[string variable]
        {
            get
            {
                Variable item = m_memory_map?.Vars?.Find(i => (i.Name == variable));
                if (item == null)
                {
                    throw new ArgumentOutOfRangeException("Specified variable is not in the list of available variables");
                }
                return item.Value;
            }
            set
            {
                Variable item = m_memory_map?.Vars?.Find(i => (i.Name == variable));
                if (item != null)
                {
                    item.Value = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Specified variable is not in the list of available variables");
                }
            }
        }

        /// <summary>
        /// Unlike the indexer, a missing map or variable list yields "N/A" here instead of
        /// throwing; an unknown name still throws.
        /// </summary>
        public string FormattedValue(string variable)
        {
            if ((m_memory_map == null) || (m_memory_map.Vars == null))
            {
                return "N/A";
            }
            Variable item = m_memory_map.Vars.Find(i => (i.Name == variable));
            if (item == null)
            {
                throw new ArgumentOutOfRangeException("Specified variable is not in the list of available variables");
            }
            return item.ToString();
        }

        /// <summary>
        /// Default method to read and format variable.
        /// Override in concrete device for other sophisticated cases
        /// </summary>
        /// <param name="variables">Variables bundle</param>
        public virtual void Update(params string[] variables)
        {
            // Reading Count here throws if MemMap or its Vars were set to null.
            if (m_memory_map.Vars.Count == 0)
            {
                return;
            }

            // A null or empty argument selects every variable in map order. Names that match no
            // variable are ignored later by the name filter.
            if ((variables == null) || (variables.Length == 0))
            {
                int index = 0;
                variables = new string[m_memory_map.Vars.Count];
                foreach (Variable item in m_memory_map.Vars)
                {
                    variables[index++] = item.Name;
                }
            }

            // Memories are read in this order, and each call returns at once when no selected
            // variable lives in that memory. A selected FLASH variable throws
            // NotImplementedException only after the other four have been read.
            UpdateMemoryCollection(variables, Variable.Memory.EEPROM);
            UpdateMemoryCollection(variables, Variable.Memory.RAM);
            UpdateMemoryCollection(variables, Variable.Memory.IR);
            UpdateMemoryCollection(variables, Variable.Memory.HR);
            UpdateMemoryCollection(variables, Variable.Memory.FLASH);
        }

        /// <summary>
        /// Default method to write variables to appropriate memories and registers
        /// </summary>
        /// <param name="variables">Variables bundle</param>
        public virtual void Commit(params string[] variables)
        {
            // Same selection rules as Update: an empty map does nothing, and no names means all
            // variables.
            if (m_memory_map.Vars.Count == 0)
            {
                return;
            }

            if ((variables == null) || (variables.Length == 0))
            {
                int index = 0;
                variables = new string[m_memory_map.Vars.Count];
                foreach (Variable item in m_memory_map.Vars)
                {
                    variables[index++] = item.Name;
                }
            }

            // Input registers are left out because they are read-only; CommitMemoryCollection
            // throws for them. FLASH is last, so a selected FLASH variable throws only after
            // EEPROM, RAM and holding registers have been written.
            CommitMemoryCollection(variables, Variable.Memory.EEPROM);
            CommitMemoryCollection(variables, Variable.Memory.RAM);
            CommitMemoryCollection(variables, Variable.Memory.HR);
            CommitMemoryCollection(variables, Variable.Memory.FLASH);
        }

        /// <summary>
        /// Read block from RAM, split if necessary
        /// </summary>
        /// <param name="address">Start address</param>
        /// <param name="byte_number">Bytes count to read</param>
        /// <returns>Byte array from the device</returns>
        public byte[] ReadRAM(UInt16 address, UInt16 byte_number)
        {
            // The range check adds the two ushorts as ints, so it cannot wrap. For example, Size
            // 256, address 250 and 8 bytes gives 258 and throws before any traffic is sent.
            if (m_memory_map.RAM == null)
            {
                throw new NullReferenceException("RAM region is not defined for this device");
            }
            if (m_memory_map.RAM.Size < address + byte_number)
            {
                throw new ArgumentOutOfRangeException("Requested addresses are out of RAM size");
            }
            if (byte_number == 0)
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WrongInputData));
            }

            // Splits the read into chunks of at most ReadMaxSize. For example, 100 bytes with
            // ReadMaxSize 32 are read as 32, 32, 32 and 4 bytes at addresses a, a+32, a+64 and
            // a+96.
            byte[] result = new byte[byte_number];
            int offset = 0;

            while (byte_number > 0)
            {
                UInt16 size = byte_number;
                if (byte_number > m_memory_map.RAM.ReadMaxSize)
                {
                    size = (byte)m_memory_map.RAM.ReadMaxSize;
                }

                // The command fields on m_delegate are shared, so setting them, running the
                // exchange and copying Response all happen under one lock; without it, another
                // thread could overwrite the fields between these steps.
                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = MeterModbusCommands.READ_RAM;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = size;
                    m_delegate.Request = null;

                    // A nonzero result from Execute means the exchange itself failed. A nonzero
                    // RetCode means the device answered with an error, and that code is passed
                    // along in the exception.
                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.TransmitOperationError));
                    }
                    if (m_delegate.RetCode.Code != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.ReceiveOperationError), new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                    }
                    // The chunk's data starts at index 1 of Response; the byte before it is
                    // skipped.
                    Array.Copy(m_delegate.Response, 1, result, offset, size);
                }
                offset += size;
                // Address and offset both move by the chunk size, so the next chunk continues
                // where this one ended in both device memory and the result.
                address += size;
                byte_number -= size;
            }

            return result;
        }

        /// <summary>
        /// Write block to RAM, split if necessary
        /// </summary>
        /// <param name="address">Start address</param>
        /// <param name="data">Bytes to write</param>
        public void WriteRAM(UInt16 address, byte[] data)
        {
            // Same checks and chunking as ReadRAM, except the length comes from data and is capped
            // by WriteMaxSize.
            if (m_memory_map.RAM == null)
            {
                throw new NullReferenceException("RAM region is not defined for this device");
            }
            if ((data == null) || (data.Length == 0))
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WrongInputData));
            }
            if (m_memory_map.RAM.Size < address + data.Length)
            {
                throw new ArgumentOutOfRangeException("Requested addresses are out of RAM size");
            }

            int offset = 0;
            int byte_number = data.Length;

            while (byte_number > 0)
            {
                UInt16 size = (UInt16)byte_number;
                if (byte_number > m_memory_map.RAM.WriteMaxSize)
                {
                    size = (byte)m_memory_map.RAM.WriteMaxSize;
                }
                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = MeterModbusCommands.WRITE_RAM;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = size;
                    // Each chunk gets its own Request array holding only its slice of data,
                    // starting at offset.
                    m_delegate.Request = new byte[m_delegate.MemValue];
                    Array.Copy(data, offset, m_delegate.Request, 0, size);

                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.TransmitOperationError));
                    }
                    if (m_delegate.RetCode.Code != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WriteOperationError), new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                    }
                }

                offset += size;
                address += size;
                byte_number -= size;
            }
        }

        /// <summary>
        /// Read block from EEPROM, split if necessary
        /// </summary>
        /// <param name="address">Start address</param>
        /// <param name="byte_number">Bytes count to read</param>
        /// <returns>Byte array from the device</returns>
        public byte[] ReadEEPROM(UInt16 address, UInt16 byte_number)
        {
            // A non-virtual EEPROM uses the same chunked exchange as ReadRAM, with the EEPROM
            // command code, limits and error kind.
            if (m_memory_map.EEPROM == null)
            {
                throw new NullReferenceException("EEPROM region is not defined for this device");
            }
            if (m_memory_map.EEPROM.Size < address + byte_number)
            {
                throw new ArgumentOutOfRangeException("Requested addresses are out of EEPROM size");
            }
            if (byte_number == 0)
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WrongInputData));
            }

            // The range check above runs against EEPROM.Size before this redirect, so a virtual
            // EEPROM request must fit both that size and the mapped regions.
            if ((m_memory_map.EEPROM.EepromType == EepromParameters.Type.Virtual) && (m_memory_map.EEPROM.VirtualEepromAccess == EepromParameters.VirtualizationAccessMethod.RAM))
            {
                return ReadVirtualEEPROM(address, byte_number);
            }

            byte[] result = new byte[byte_number];
            int offset = 0;

            while (byte_number > 0)
            {
                UInt16 size = byte_number;
                if (byte_number > m_memory_map.EEPROM.ReadMaxSize)
                {
                    size = (byte)m_memory_map.EEPROM.ReadMaxSize;
                }

                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = MeterModbusCommands.READ_EEPROM;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = size;
                    m_delegate.Request = null;

                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.TransmitOperationError));
                    }
                    if (m_delegate.RetCode.Code != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.ReadEepromOperationError), new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                    }
                    Array.Copy(m_delegate.Response, 1, result, offset, size);
                }
                offset += size;
                address += size;
                byte_number -= size;
            }

            return result;
        }


        /// <summary>
        /// Write block to EEPROM, split if necessary
        /// </summary>
        /// <param name="address">Start address</param>
        /// <param name="data">Bytes to write</param>
        public void WriteEEPROM(UInt16 address, byte[] data)
        {
            // Mirrors ReadEEPROM: a virtual EEPROM with RAM access goes to WriteVirtualEEPROM, and
            // otherwise data is written in chunks of at most WriteMaxSize.
            if (m_memory_map.EEPROM == null)
            {
                throw new NullReferenceException("EEPROM region is not defined for this device");
            }
            if ((data == null) || (data.Length == 0))
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WrongInputData));
            }
            if (m_memory_map.EEPROM.Size < address + data.Length)
            {
                throw new ArgumentOutOfRangeException("Requested addresses are out of EEPROM size");
            }

            if ((m_memory_map.EEPROM.EepromType == EepromParameters.Type.Virtual) && (m_memory_map.EEPROM.VirtualEepromAccess == EepromParameters.VirtualizationAccessMethod.RAM))
            {
                WriteVirtualEEPROM(address, ref data);
                return;
            }

            int offset = 0;
            int byte_number = data.Length;

            while (byte_number > 0)
            {
                UInt16 size = (UInt16)byte_number;
                if (byte_number > m_memory_map.EEPROM.WriteMaxSize)
                {
                    size = (byte)m_memory_map.EEPROM.WriteMaxSize;
                }

                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = MeterModbusCommands.WRITE_EEPROM;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = size;
                    m_delegate.Request = new byte[m_delegate.MemValue];
                    Array.Copy(data, offset, m_delegate.Request, 0, size);

                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.TransmitOperationError));
                    }
                    if (m_delegate.RetCode.Code != 0)
                    {
                        throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.WriteEepromOperationError), new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                    }
                }

                offset += size;
                address += size;
                byte_number -= size;
            }
        }

        /// <summary>
        /// Access RAM mirroring virtual eeprom
        /// </summary>
        private byte[] ReadVirtualEEPROM(UInt16 address, UInt16 byte_number)
        {
            // GetRamAddress fills mem_regions with the RAM spans that cover the EEPROM range, in
            // EEPROM order. It fails when the range runs past the last mapped region.
            List<EepromParameters.Region> mem_regions = new List<EepromParameters.Region>();
            if (!GetRamAddress(address, byte_number, ref mem_regions))
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.AddressOutsideVirtualSegment));
            }

            // Asks the device to refresh the RAM copy from EEPROM before the RAM is read, so the
            // read returns current EEPROM contents.
            UpdateMemoryMirror(false);

            List<byte[]> results = new List<byte[]>();
            try
            {
                for (int i = 0; i < mem_regions.Count; ++i)
                {
                    results.Add(new byte[mem_regions[i].Size]);
                    results[i] = ReadRAM((UInt16)mem_regions[i].Address, (UInt16)mem_regions[i].Size);
                }
            }
            catch (ModbusOperationException e)
            {
                throw e;
            }

            // Because GetRamAddress succeeds only when the region sizes add up to byte_number, the
            // pieces joined here fill the result exactly.
            byte[] result = new byte[byte_number];
            int offset = 0;

            for (int i = 0; i < results.Count; ++i)
            {
                Array.Copy(results[i], 0, result, offset, results[i].Length);
                offset += results[i].Length;
            }

            return result;
        }

        /// <summary>
        /// Splits data across the mapped RAM regions in order, writes each slice with WriteRAM,
        /// then has the device copy RAM into EEPROM. The copy must come after every RAM write.
        /// </summary>
        private void WriteVirtualEEPROM(UInt16 address, ref byte[] data)
        {
            List<EepromParameters.Region> mem_regions = new List<EepromParameters.Region>();
            if (!GetRamAddress(address, (UInt16)data.Length, ref mem_regions))
            {
                throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.AddressOutsideVirtualSegment));
            }

            List<byte[]> results = new List<byte[]>();
            try
            {
                int offset = 0;

                for (int i = 0; i < mem_regions.Count; ++i)
                {
                    results.Add(new byte[mem_regions[i].Size]);
                    Array.Copy(data, offset, results[i], 0, results[i].Length);
                    WriteRAM((UInt16)mem_regions[i].Address, results[i]);
                    offset += results[i].Length;
                }
            }
            catch (ModbusOperationException e)
            {
                throw e;
            }

            UpdateMemoryMirror(true);
        }

        /// <summary>
        /// Treats the EEPROM regions as one address space laid end to end, where region i covers
        /// the next Size addresses and maps them to RAM starting at its Address. For example, with
        /// regions (0x100, 16) and (0x200, 16), address 10 with size 12 gives (0x10A, 6) and
        /// (0x200, 6).
        /// </summary>
        private bool GetRamAddress(UInt16 eeprom_address, UInt16 eeprom_size, ref List<EepromParameters.Region> mem_regions)
        {
            UInt16 eeprom_start = 0;
            UInt16 eeprom_end = 0;

            for (int i = 0; i < m_memory_map.EEPROM.Regions.Count; ++i)
            {
                // eeprom_start is the first virtual address of region i; eeprom_end is one past
                // its last.
                eeprom_end = (UInt16)(eeprom_start + m_memory_map.EEPROM.Regions[i].Size);
                if ((eeprom_address >= eeprom_start) && (eeprom_address < eeprom_end))
                {

                    EepromParameters.Region region = new EepromParameters.Region();

                    // The offset into this region is added to the region's RAM address.
                    region.Address = (UInt16)(eeprom_address + m_memory_map.EEPROM.Regions[i].Address - eeprom_start);
                    region.Size = eeprom_size;
                    // A span that runs past this region is cut at its end. Address and remaining
                    // size then advance, so the next region picks up the rest from its own start.
                    if (eeprom_size > (eeprom_end - eeprom_address))
                    {
                        region.Size = (UInt16)(eeprom_end - eeprom_address);
                    }
                    eeprom_size -= (UInt16)region.Size;
                    eeprom_address += (UInt16)region.Size;
                    mem_regions.Add(region);
                    if (eeprom_size == 0)
                    {
                        return true;
                    }
                }
                eeprom_start += (UInt16)m_memory_map.EEPROM.Regions[i].Size;
            }

            // Returning false means part of the span lies outside every region; mem_regions may
            // already hold entries for the covered part.
            return false;
        }

        /// <summary>
        /// Sends a copy command when m_update_virtual_eeprom is set: true means RAM to EEPROM,
        /// false means EEPROM to RAM. It then polls until the device reports the command done.
        /// </summary>
        private void UpdateMemoryMirror(bool commit)
        {
            if (m_update_virtual_eeprom)
            {
                byte[] buffer = new byte[2];
                buffer[0] = commit ? COPY_RAM_TO_EEPROM_CMD_ID : COPY_EEPROM_TO_RAM_CMD_ID;
                buffer[1] = buffer[0];

                try
                {
                    // Polls up to 11 times with 10 waits of 50 ms, so about half a second plus
                    // transfer time before the loop gives up.
                    int timeout = 10;
                    WriteRAM(SCR_REG_ADDRESS, new byte[] { buffer[0] });
                    while (true)
                    {
                        // Reads SCR_REG_ADDRESS and SSR_REG_ADDRESS in one two-byte read. The RAM
                        // region must therefore extend past SSR_REG_ADDRESS, or ReadRAM throws.
                        buffer = ReadRAM(SCR_REG_ADDRESS, (UInt16)buffer.Length);

                        if ((buffer[0] == CMD_SUCCESS_STATUS) || (timeout <= 0))
                        {
                            break;
                        }
                        timeout--;
                        Thread.Sleep(50);
                    }
                }
                catch (ModbusOperationException e)
                {
                    throw e;
                }
                // The sync error depends only on the second byte from the last poll, whether the
                // loop ended on success or on timeout.
                if (buffer[1] != 0)
                {
                    throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResult.Result.VirtualEepromSyncError));
                }
            }
        }

        /// <summary>
        /// Reads the selected variables of one memory kind. Sorting by address lets the paste
        /// helpers merge neighbours into blocks and lets ParseVariables stop at the first variable
        /// past a block.
        /// </summary>
        private void UpdateMemoryCollection(string[] variables, Variable.Memory memory_type)
        {
            List<Variable> query = m_memory_map.Vars.Where(item => (item.MemoryType == memory_type) && variables.Contains(item.Name)).OrderBy(item => item.Address).ToList();
            if (query.Count == 0)
            {
                return;
            }

            List<Tuple<UInt16, UInt16>> paste = null;

            // Raw memories merge variables whose span fits within the region's ReadMaxSize in
            // bytes; FLASH uses the EEPROM limit. Registers use a fixed span of 4 registers.
            if ((memory_type == Variable.Memory.EEPROM) || (memory_type == Variable.Memory.RAM) || (memory_type == Variable.Memory.FLASH))
            {
                // RAM and EEPROM and FLASH
                byte distance_threshold = 16;
                if ((memory_type == Variable.Memory.EEPROM) || (memory_type == Variable.Memory.FLASH))
                {
                    if (m_memory_map.EEPROM == null)
                    {
                        throw new NullReferenceException("EEPROM (FLASH) region is not defined for this device");
                    }
                    distance_threshold = (byte)m_memory_map.EEPROM.ReadMaxSize;
                }
                else
                {
                    if (m_memory_map.RAM == null)
                    {
                        throw new NullReferenceException("RAM region is not defined for this device");
                    }
                    distance_threshold = (byte)m_memory_map.RAM.ReadMaxSize;
                }

                paste = PasteVariablesRawMemory(query, distance_threshold);
            }
            else if ((memory_type == Variable.Memory.IR) || (memory_type == Variable.Memory.HR))
            {
                // IR and HR
                byte distance_threshold = 4;
                paste = PasteVariablesRegisters(query, distance_threshold);
            }

            // Perform requests
            byte[] res_raw = null;
            UInt16[] res_reg = null;

            // Each block costs one read call (which ReadRAM or ReadEEPROM may split further), and
            // ParseVariables then fills every variable that starts inside that block.
            foreach (var item in paste)
            {
                switch (memory_type)
                {
                    case Variable.Memory.EEPROM:
                        res_raw = ReadEEPROM(item.Item1, item.Item2);
                        ParseVariables(res_raw, query, item);
                        break;
                    case Variable.Memory.RAM:
                        res_raw = ReadRAM(item.Item1, item.Item2);
                        ParseVariables(res_raw, query, item);
                        break;
                    case Variable.Memory.FLASH:
                        throw new NotImplementedException("FLASH reading operation is not implemented");
                    case Variable.Memory.IR:
                        res_reg = ReadInputRegisters(item.Item1, item.Item2);
                        ParseVariables(res_reg, query, item);
                        break;
                    case Variable.Memory.HR:
                        res_reg = ReadHoldingRegisters(item.Item1, item.Item2);
                        ParseVariables(res_reg, query, item);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike Update, each variable is written on its own at its own address, so gaps between
        /// variables are never written.
        /// </summary>
        private void CommitMemoryCollection(string[] variables, Variable.Memory memory_type)
        {
            List<Variable> query = m_memory_map.Vars.Where(item => (item.MemoryType == memory_type) && variables.Contains(item.Name)).OrderBy(item => item.Address).ToList();
            if (query.Count == 0)
            {
                return;
            }

            foreach (Variable var in query)
            {
                // Memory holds a value high byte first in its Size bytes, as Update reads it, and a
                // string as its characters, zero-filled to Size.
                byte[] raw = new byte[var.Size];
                if (var.FormatType == Variable.Format.String)
                {
                    byte[] text = Encoding.ASCII.GetBytes(Convert.ToString(var.Value));
                    Array.Copy(text, raw, Math.Min(text.Length, raw.Length));
                }
                else
                {
                    // Numeric values go out big-endian in Size bytes. For example, Size 2 with
                    // value 0x1234 gives {0x12, 0x34}, and -2 gives {0xFF, 0xFE}, because only the
                    // low Size bytes of the two's complement bits are kept.
                    UInt64 bits = ToBits(var);
                    for (int i = 0; i < raw.Length; ++i)
                    {
                        raw[i] = (byte)(bits >> (8 * (raw.Length - 1 - i)));
                    }
                }

                switch (memory_type)
                {
                    case Variable.Memory.EEPROM:
                        WriteEEPROM(var.Address, raw);
                        break;
                    case Variable.Memory.RAM:
                        WriteRAM(var.Address, raw);
                        break;
                    case Variable.Memory.FLASH:
                        throw new NotImplementedException("FLASH writing operation is not implemented");
                    case Variable.Memory.IR:
                        throw new ArgumentException("Input registers cannot be written");
                    case Variable.Memory.HR:
                        // A holding-register variable that fits in one register uses a
                        // single-register write; anything longer uses one multiple-register write
                        // starting at its address.
                        UInt16[] registers = ToRegisters(var, raw);
                        if (registers.Length == 1)
                        {
                            WriteRegister(var.Address, registers[0]);
                        }
                        else
                        {
                            WriteMultipleRegisters(var.Address, registers);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Merges address-sorted variables into (start, length) byte blocks. A variable joins the
        /// open block when its end lies less than distance_threshold past the block start. With
        /// threshold 16, variables (0,4), (6,2) and (20,4) give (0,8) and (20,4). The unused bytes
        /// 4 and 5 are read along with the block.
        /// </summary>
        private List<Tuple<UInt16, UInt16>> PasteVariablesRawMemory(List<Variable> vars, byte distance_threshold)
        {
            // Paste variables for optimized transmitting
            List<Tuple<UInt16, UInt16>> result = new List<Tuple<UInt16, UInt16>>();

            UInt16 start = vars[0].Address;
            UInt16 end = (UInt16)(vars[0].Address + vars[0].Size);
            foreach (var item in vars)
            {
                UInt16 diff = (UInt16)(item.Address + item.Size - start);
                // diff is measured from the block start, not from the previous variable, so a
                // merged block stays shorter than the threshold.
                if (diff < distance_threshold)
                {
                    end = (UInt16)(item.Address + item.Size);
                    continue;
                }

                Tuple<UInt16, UInt16> pair = new Tuple<UInt16, UInt16>(start, (UInt16)(end - start));
                result.Add(pair);
                start = item.Address;
                end = (UInt16)(item.Address + item.Size);
            }

            Tuple<UInt16, UInt16> last = new Tuple<UInt16, UInt16>(start, (UInt16)(end - start));
            result.Add(last);

            return result;
        }

        /// <summary>
        /// Same merging as PasteVariablesRawMemory but counted in registers. With threshold 4,
        /// variables at 0 (Size 2), 1 (Size 4) and 10 (Size 2) give (0,3) and (10,1).
        /// </summary>
        private List<Tuple<UInt16, UInt16>> PasteVariablesRegisters(List<Variable> vars, byte distance_threshold)
        {
            // Paste variables for optimized transmitting
            List<Tuple<UInt16, UInt16>> result = new List<Tuple<UInt16, UInt16>>();

            UInt16 start = vars[0].Address;
            UInt16 end = (UInt16)(start + RegisterCount(vars[0]));
            foreach (var item in vars.Skip(1))
            {
                UInt16 diff = (UInt16)(item.Address + RegisterCount(item) - start);
                if (diff < distance_threshold)
                {
                    end = (UInt16)(item.Address + RegisterCount(item));
                    continue;
                }

                Tuple<UInt16, UInt16> pair = new Tuple<UInt16, UInt16>(start, (UInt16)(end - start));
                result.Add(pair);
                start = item.Address;
                end = (UInt16)(start + RegisterCount(item));
            }

            Tuple<UInt16, UInt16> last = new Tuple<UInt16, UInt16>(start, (UInt16)(end - start));
            result.Add(last);

            return result;
        }

        /// <summary>
        /// Decodes one block's bytes into every variable that starts inside it. Variables before
        /// the block are skipped, and the loop stops at the first one past its end, which relies on
        /// the address sort.
        /// </summary>
        private void ParseVariables(byte[] data, List<Variable> vars, Tuple<UInt16, UInt16> block)
        {
            for (int i = 0; i < vars.Count; ++i)
            {
                Variable var = vars[i];
                if (var.Address < block.Item1)
                {
                    continue;
                }
                if (var.Address >= (block.Item1 + block.Item2))
                {
                    break;
                }

                // Position of the variable within the block's data, counted from the block's start
                // address.
                byte offset = (byte)(var.Address - block.Item1);

                // A string runs to its first zero byte or Size characters, whichever comes first,
                // one byte per character.
                if (var.FormatType == Variable.Format.String)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int j = 0; j < var.Size; ++j)
                    {
                        if (data[offset + j] == 0)
                        {
                            break;
                        }
                        sb.Append((char)data[offset + j]);
                    }
                    var.Value = sb.ToString();
                }
                else
                {
                    if (var.Size == 1)
                    {
                        var.Value = data[offset];
                    }
                    else if (var.Size == 2)
                    {
                        var.Value = MakeWord(data[offset], data[offset + 1]);
                    }
                    else if (var.Size == 3)
                    {
                        // Values are big-endian. Size 3 puts a zero above its three bytes, so 12
                        // 34 56 gives 0x123456, and Size 4 bytes 12 34 56 78 give 0x12345678.
                        var.Value = MakeLong(MakeWord(0, data[offset]), MakeWord(data[offset + 1], data[offset + 2]));
                    }
                    else if (var.Size == 4)
                    {
                        var.Value = MakeLong(MakeWord(data[offset], data[offset + 1]), MakeWord(data[offset + 2], data[offset + 3]));
                    }
                    else if (var.Size == 8)
                    {
                        var.Value = MakeLongLong(MakeLong(MakeWord(data[offset], data[offset + 1]), MakeWord(data[offset + 2], data[offset + 3])), MakeLong(MakeWord(data[offset + 4], data[offset + 5]), MakeWord(data[offset + 6], data[offset + 7])));
                    }
                    else
                    {
                        // Sizes with no integer form (5, 6, 7 or more than 8) are kept as a copy
                        // of the raw bytes.
                        var.Value = new byte[var.Size];
                        Array.Copy(data, offset, (byte[])var.Value, 0, var.Size);
                    }
                }
                var.Value = Typed(var, var.Value);
            }
        }

        /// <summary>
        /// Register version of the byte parser: offsets and block lengths count 16-bit registers,
        /// and each variable takes RegisterCount registers.
        /// </summary>
        private void ParseVariables(UInt16[] data, List<Variable> vars, Tuple<UInt16, UInt16> block)
        {
            for (int i = 0; i < vars.Count; ++i)
            {
                Variable var = vars[i];
                if (var.Address < block.Item1)
                {
                    continue;
                }
                if (var.Address >= (block.Item1 + block.Item2))
                {
                    break;
                }

                byte offset = (byte)(var.Address - block.Item1);
                if (var.FormatType == Variable.Format.String)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int j = 0; j < var.Size; ++j)
                    {
                        // A string takes one register per character, uses the whole register value
                        // as the char and ends at a zero register.
                        if (data[offset + j] == 0)
                        {
                            break;
                        }
                        sb.Append((char)data[offset + j]);
                    }
                    var.Value = sb.ToString();
                }
                else
                {
                    if (var.Size == 1)
                    {
                        // [hi: Not used] [lo: data]
                        // Example: 0x0089 -> 0x89 = 137
                        var.Value = (byte)(data[offset] & 0xFF);
                    }
                    else if (var.Size == 2)
                    {
                        // [hi: data] [lo: data]
                        // Example: 0x8F0F -> 0x8F0F = 36623
                        var.Value = data[offset];
                    }
                    else if (var.Size == 3)
                    {
                        // [hi: data] [lo: Not used]
                        var.Value = MakeLong(data[offset], data[offset + 1]) >> 8;
                    }
                    else if (var.Size == 4)
                    {
                        // [hi: data] [lo: data]
                        // Example: 0x9F8F 0x0F89 -> 0x9F8F0F89
                        var.Value = MakeLong(data[offset], data[offset + 1]);
                    }
                    else if (var.Size == 8)
                    {
                        var.Value = MakeLongLong(MakeLong(data[offset], data[offset + 1]), MakeLong(data[offset + 2], data[offset + 3]));
                    }
                    else
                    {
                        // Other sizes are kept as a copy of their registers.
                        var.Value = new UInt16[RegisterCount(var)];
                        Array.Copy(data, offset, (UInt16[])var.Value, 0, RegisterCount(var));
                    }
                }
                var.Value = Typed(var, var.Value);
            }
        }

        /// <summary>
        /// The bits Commit writes for a variable's value: IEEE bits for Float and Double, 1 or 0
        /// for Boolean, two's complement for a negative value.
        /// </summary>
        private static UInt64 ToBits(Variable var)
        {
            switch (var.FormatType)
            {
                case Variable.Format.Float:
                    // The cast to UInt32 keeps the float's 32 IEEE bits in the low half, so the
                    // big-endian loop writes them into a 4-byte variable.
                    return (UInt32)BitConverter.SingleToInt32Bits(Convert.ToSingle(var.Value));
                case Variable.Format.Double:
                    return (UInt64)BitConverter.DoubleToInt64Bits(Convert.ToDouble(var.Value));
                case Variable.Format.Boolean:
                    return Convert.ToBoolean(var.Value) ? 1UL : 0UL;
            }
            // Comparing as decimal works for any numeric value. A negative value is taken through
            // Int64 so it becomes its two's complement bits rather than overflowing
            // Convert.ToUInt64.
            return Convert.ToDecimal(var.Value) < 0 ? (UInt64)Convert.ToInt64(var.Value) : Convert.ToUInt64(var.Value);
        }

        /// <summary>
        /// The value ParseVariables reads, unsigned in Size bytes, as the type its Format names:
        /// Signed as sbyte, Int16, Int32 or Int64 by Size, Float as Single, Double as Double,
        /// Boolean as bool, Binary wider than 4 bytes as Int64 (as Variable.ToString takes it).
        /// </summary>
        private static object Typed(Variable var, object value)
        {
            // Strings and raw arrays from ParseVariables are returned as they are; only the
            // unsigned integer results are converted.
            if (!(value is byte || value is UInt16 || value is UInt32 || value is UInt64))
            {
                return value;
            }
            UInt64 bits = Convert.ToUInt64(value);
            int shift = 64 - 8 * var.Size;
            switch (var.FormatType)
            {
                case Variable.Format.Signed:
                    // Shifting left so the top byte of the value sits in bit 63, then shifting
                    // back arithmetically, sign-extends it. For example, Size 2 with 0xFFFE gives
                    // -2.
                    Int64 signed = (Int64)(bits << shift) >> shift;
                    if (var.Size == 1)
                    {
                        return (sbyte)signed;
                    }
                    if (var.Size == 2)
                    {
                        return (Int16)signed;
                    }
                    // A 3-byte or 4-byte signed value becomes Int32; an 8-byte one stays Int64.
                    return var.Size <= 4 ? (object)(Int32)signed : signed;
                case Variable.Format.Float:
                    return BitConverter.Int32BitsToSingle((Int32)bits);
                case Variable.Format.Double:
                    return BitConverter.Int64BitsToDouble((Int64)bits);
                case Variable.Format.Boolean:
                    return bits != 0;
                case Variable.Format.Binary:
                    // Other formats, and Binary of 4 bytes or less, keep the unsigned type the
                    // parser produced.
                    return var.Size > 4 ? (Int64)bits : value;
            }
            return value;
        }

        /// <summary>
        /// Registers a variable takes: a string one per character, a value one per two bytes.
        /// </summary>
        private static int RegisterCount(Variable var)
        {
            // For example, Size 3 takes 2 registers, Size 1 takes 1, and a 10-character string
            // takes 10.
            return var.FormatType == Variable.Format.String ? var.Size : (var.Size + 1) / 2;
        }

        /// <summary>
        /// Registers as ParseVariables reads them: a string a character each, a one-byte value in
        /// the low byte, wider values high byte first (an odd last byte in the high byte).
        /// </summary>
        private static UInt16[] ToRegisters(Variable var, byte[] raw)
        {
            if (var.FormatType == Variable.Format.String || var.Size == 1)
            {
                return raw.Select(b => (UInt16)b).ToArray();
            }
            UInt16[] registers = new UInt16[RegisterCount(var)];
            for (int i = 0; i < raw.Length; ++i)
            {
                // Even byte indexes go to a register's high byte and odd ones to its low byte, so
                // {0x12, 0x34, 0x56} gives {0x1234, 0x5600}. ParseVariables turns that back into
                // 0x123456 with its shift by 8.
                registers[i / 2] |= (UInt16)(raw[i] << (i % 2 == 0 ? 8 : 0));
            }
            return registers;
        }

        /// <summary>
        /// Combines big-endian parts; MakeLong and MakeLongLong build 32-bit and 64-bit values from
        /// two halves in the same way.
        /// </summary>
        private UInt16 MakeWord(byte _high, byte _low)
        {
            return (UInt16)(_high << 8 | _low);
        }

        private UInt32 MakeLong(UInt16 _high, UInt16 _low)
        {
            return (UInt32)_high << 16 | _low;
        }

        private UInt64 MakeLongLong(UInt32 _high, UInt32 _low)
        {
            return (UInt64)_high << 32 | _low;
        }

        /// <summary>
        /// Builds the request from the delegate fields that ReadRAM, WriteRAM, ReadEEPROM and
        /// WriteEEPROM set under the lock.
        /// </summary>
        protected override void BuildRequest(ProtocolBase protocol)
        {
            // A device with no parent is addressed by its own address; one with a parent uses
            // ProtocolBase.DEFAULT_ADDRESS.
            protocol.Address = m_parent == null ? (byte)m_address.Value : ProtocolBase.DEFAULT_ADDRESS;
            protocol.RequestData = ((MeterModbusCommands)m_command).BuildCommand(m_delegate.CmdCode, m_delegate.MemAddress, (byte)m_delegate.MemValue, m_delegate.Request);
            // When the meter command builder returns no data for the current command code, the
            // inherited ModbusDevice builder prepares the request instead.
            if (protocol.RequestData == null)
            {
                base.BuildRequest(protocol);
            }
        }
    }
}
