/*
 * Programs the flash of an ADuC70xx-family chip over a serial port and reports progress through
 * the base class's callback. Programming runs the whole sequence: open the port, poll for the
 * chip's signature, then erase by pages or with one mass erase. It then writes every region in
 * 16-byte blocks, verifies every region, optionally starts the program, and closes the port. Each
 * chip command is a short packet built by BuildCommand and sent by ExecuteCommand; the answer is
 * one ACK or NACK byte, or a 24-byte signature. Progress is a share of m_operations_total counted
 * in bytes, mapped to 0 to 100 or, for meters with virtual EEPROM, to 20 to 80. The looping steps
 * check m_cancel_operation under m_synchro, and every return from Programming goes through Exit,
 * which closes the port and sends the final status.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Communication.Ports;
using Communication.Protocols;

namespace CommunicationModule.Protocols.Programming
{
    public class ADuC70xxProgrammingProtocol : ProgrammingProtocolBase
    {
        /// <summary>
        /// A signature reply is 24 bytes, and data is written and verified 16 bytes at a time.
        /// </summary>
        private const int SIGNATURE_SIZE = 24;
        private const byte BLOCK_SIZE = 16;
        /// <summary>
        /// The single-byte answers to the erase, write, verify and run commands.
        /// </summary>
        public const byte ACK = 0x06;
        public const byte NACK = 0x07;
        private const byte CMD_ERASE_PAGE = 0x45;
        private const byte CMD_WRITE = 0x57;
        private const byte CMD_VERIFY = 0x56;
        private const byte CMD_PROTECT = 0x50;
        private const byte CMD_RUN = 0x52;

        /// <summary>
        /// Page erase works on 512-byte pages. A mass erase waits up to 2000 for its reply, in the
        /// units of the port's ReadTimeout.
        /// </summary>
        private const int FLASH_PAGE_SIZE = 512;
        private const int MASS_ERASE_TIMEOUT = 2000;

        /// <summary>
        /// Progress counters in bytes: m_operations_done grows as pages are erased and blocks are
        /// written or verified. m_operations_total is set at the start of Programming.
        /// </summary>
        private int m_operations_done;
        private int m_operations_total;
        /// <summary>
        /// Copied from the parameters; selects the 20 to 80 progress range.
        /// </summary>
        private bool is_meter_with_virtual_eeprom;

        [NonSerialized]
        protected static Logger m_logger = LogManager.GetCurrentClassLogger();

        public ADuC70xxProgrammingProtocol()
        {
            ProtocolId = ProgrammingProtocols.ADuC70xx;
            m_operations_total = 0;
            m_operations_done = 0;
        }

        /// <summary>
        /// Thread entry point. The result reaches the caller only through the callback in Exit; the
        /// return value is dropped.
        /// </summary>
        protected override void ProgrammingThread(object param)
        {
            Programming(param as ProgrammingProtocolParameters);
        }

        /// <summary>
        /// Runs one full programming pass. param.data must hold at least one region, because Last()
        /// throws on an empty list. The end of the last region sets how far erasing goes.
        /// </summary>
        protected override ProgrammingProtocolResult Programming(ProgrammingProtocolParameters param)
        {
            m_programming_status = ProgrammingProcessStatus.Started;
            m_operations_total = 0;
            m_operations_done = 0;
            is_meter_with_virtual_eeprom = param.is_meter_with_virtual_eeprom;
            // End of the image: the last region's start address plus its length.
            uint max_flash_address = (uint)(param.data.Last().data.Count + param.data.Last().lo_address);
            // Writing and verifying count whole blocks; erasing counts the bytes up to the image's
            // end, in whole pages unless the erase is a mass erase.
            foreach (Region r in param.data)
                m_operations_total += (r.data.Count + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
            // Doubled because every block is counted once when written and once when verified.
            // Example: one 100-byte region at 0 rounds to 112 and doubles to 224. Page erase adds
            // 512 (100 rounded up to a page) for a total of 736; mass erase adds 100 for 324.
            m_operations_total *= 2;
            m_operations_total += param.mass_erase ? (int)max_flash_address : ((int)max_flash_address + FLASH_PAGE_SIZE - 1) / FLASH_PAGE_SIZE * FLASH_PAGE_SIZE;
            
            if (!OpenCommunication())
            {
                m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error open communication", param.index);
                return Exit(ProgrammingProtocolResult.COMM_OPEN_ERROR);
            }
            // Progress starts at the bottom of its range.
            if (is_meter_with_virtual_eeprom)
                UpdateStatusAndProgress(20);
            else
                UpdateStatusAndProgress(0);

            // Blocks until the chip answers the signature request or the operation is cancelled.
            if (!WaitForBeginning())
            {
                m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error start programming", param.index);
                return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.WAITING_ERROR);
            }

            if (param.mass_erase)
            {
                // null means no usable answer and false means NACK. In either case the run command
                // is sent before exiting.
                bool? ret_val = MassErase(max_flash_address);
                if (!ret_val.HasValue)
                {
                    Run();
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error mass erase - no response from chip", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.ERASE_ERROR_TIMEOUT);
                }
                if (!ret_val.Value)
                {
                    Run();
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error mass erase - chip is protected", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.ERASE_ERROR_PROTECTED);
                }
            }
            else
            {
                // Page erase from address 0 up to max_flash_address, with the same null/false
                // meaning. A cancel inside Erase arrives as false, and Exit reports it as
                // CANCELLED.
                bool? ret_val = Erase(max_flash_address);
                if (!ret_val.HasValue)
                {
                    Run();
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error mass erase - no response from chip", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.ERASE_ERROR_TIMEOUT);
                }
                if (!ret_val.Value)
                {
                    Run();
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error mass erase - chip is protected", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.ERASE_ERROR_PROTECTED);
                }
            }

            // All regions are written before any is verified, matching the doubled block count in
            // the progress total.
            foreach (Region region in param.data)
            {
                if (!WriteHexFile(region))
                {
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error write hex file", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.WRITE_ERROR);
                }
            }
            foreach(Region region in param.data)
            {
                if (!Verification(region))
                {
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Error verification", param.index);
                    return Exit(m_cancel_operation ? ProgrammingProtocolResult.CANCELLED : ProgrammingProtocolResult.VERIFY_ERROR);
                }
            }
            // Starting the program is skipped when auto_run_after_programming is false.
            if (param.auto_run_after_programming)
            {
                if (!Run())
                {
                    m_logger.Error("ADuC70xxProgrammingProtocol - Programming #{0}: Unable to run", param.index);
                    return Exit(ProgrammingProtocolResult.RUN_ERROR);
                }
            }
            // A close failure is reported with COMM_OPEN_ERROR, and Exit then tries to close the
            // port again.
            if (!CloseCommunication())
            {
                return Exit(ProgrammingProtocolResult.COMM_OPEN_ERROR);
            }
            // Final progress is the top of the range, 80 or 100.
            if (is_meter_with_virtual_eeprom)
                UpdateStatusAndProgress(80);
            else
                UpdateStatusAndProgress(100);
            return Exit(ProgrammingProtocolResult.PROTOCOL_OK);
        }

        /// <summary>
        /// Opens the port with a read timeout of 100. Returns false when no port is set, or when
        /// Open reports an error or throws.
        /// </summary>
        private bool OpenCommunication()
        {
            bool ret_val = false;

            if (m_port == null)
                return ret_val;
            
            try
            {
                m_port.ReadTimeout = 100;
                if (m_port.Open().Code == PortResult.NO_ERROR)
                    ret_val = true;
            }
            catch (Exception)
            {
                ret_val = false;
            }
            return ret_val;
        }
        /// <summary>
        /// Returns true only when Close reports no error. An exception is caught and gives false.
        /// </summary>
        private bool CloseCommunication()
        {
            bool ret_val = false;
            try
            {
                if (m_port.Close().Code == PortResult.NO_ERROR)
                    ret_val = true;
            }
            catch (Exception)
            {

            }
            return ret_val;
        }

        /// <summary>
        /// Sends one packet and reads its fixed-size answer. A request starting with 0x08 expects
        /// the 24-byte signature, one starting with 0x07 expects one byte, and any other start
        /// returns null. It also returns null when the port cannot be cleared, the send or read
        /// fails, or fewer bytes than expected arrive.
        /// </summary>
        private byte[] ExecuteCommand(byte[] request)
        {

            byte[] response = null;
            if (request[0] == 0x08)
                response = new byte[SIGNATURE_SIZE];
            else if (request[0] == 0x07)
                response = new byte[1];
            else
                return null;

            int received = 0;
            if (m_port.Clear().Code != PortResult.NO_ERROR)
                return null;
            if (m_port.Send(request).Code != PortResult.NO_ERROR)
                return null;
            if (m_port.Receive(response, ref received).Code != PortResult.NO_ERROR)
                return null;
            if (received != response.Length)
                return null;

            return response;

        }
        /// <summary>
        /// Sends the one-byte 0x08 request every 250 ms until a full answer arrives or the
        /// operation is cancelled, reporting progress -1 on each pass. Returns false if the port is
        /// closed, on cancel, or when the answer is not a valid signature; a wrong signature is not
        /// retried.
        /// </summary>
        private bool WaitForBeginning()
        {
            m_programming_status = ProgrammingProcessStatus.Waiting;

            bool ret_val = false;
            if (m_port.IsOpened() == false)
                return ret_val;
            byte[] msg = new byte[1];
            msg[0] = 0x08;

            bool loop = true;

            while (loop)
            {
                byte[] respond = ExecuteCommand(msg);
                if (respond != null)
                {
                    loop = false;
                    ret_val = CheckSignature(respond);
                }
                lock (m_synchro)
                {
                    if (m_cancel_operation)
                        loop = false;
                }
                UpdateStatusAndProgress(-1);
                Thread.Sleep(250);

            }
            return ret_val;
        }
        /// <summary>
        /// Erases with a single command at address 0 with page count 0. The read timeout is raised
        /// to MASS_ERASE_TIMEOUT for it and restored afterwards. On ACK the erase share of the
        /// total, size bytes, is counted as done in one step.
        /// </summary>
        private bool? MassErase(uint size)
        {
            m_programming_status = ProgrammingProcessStatus.Erasing;


            if (is_meter_with_virtual_eeprom)
                UpdateStatusAndProgress(20 + (m_operations_done * 60) / m_operations_total);
            else
                UpdateStatusAndProgress((m_operations_done * 100) / m_operations_total);

            int time_out = m_port.ReadTimeout;
            m_port.ReadTimeout = MASS_ERASE_TIMEOUT;
            bool? ret_val = ErasePage(0x00, 0x00);
            m_port.ReadTimeout = time_out;

            if (ret_val != null && ret_val.Value)
            {
                m_operations_done = (int)size;
                if (is_meter_with_virtual_eeprom)
                    UpdateStatusAndProgress(20 + (m_operations_done * 60) / m_operations_total);
                else
                    UpdateStatusAndProgress((m_operations_done * 100) / m_operations_total);
            }
            return ret_val;
        }
        /// <summary>
        /// Erases 512-byte pages from address 0 until the page start reaches size; size 1000 gives
        /// pages at 0 and 512. Returns the last page's result: null on a missing or unknown answer,
        /// false on NACK or cancel, and true when all pages were acknowledged. With size 0 no page
        /// is sent and null is returned.
        /// </summary>
        private bool? Erase(uint size)
        {
            m_programming_status = ProgrammingProcessStatus.Erasing;

            bool? ret_val = null;
            long count = 0;
            while (count < size)
            {
                lock (m_synchro)
                {
                    if (m_cancel_operation)
                        return false;
                }
                ret_val = ErasePage((int)count, 0x01);
                if (ret_val == null || !ret_val.Value)
                    break;
                count += FLASH_PAGE_SIZE;

                // Each page counts 512 bytes, matching the page-rounded erase share of the total.
                m_operations_done += FLASH_PAGE_SIZE;
               if (is_meter_with_virtual_eeprom)
                   UpdateStatusAndProgress(20 + (m_operations_done * 60) / m_operations_total);
                else
                    UpdateStatusAndProgress((m_operations_done * 100) / m_operations_total);
            }

            return ret_val;
        }
        /// <summary>
        /// Writes a region in 16-byte blocks at lo_address plus the offset, with the last block
        /// holding only the bytes left. For 40 bytes the blocks are 16, 16 and 8 bytes at offsets
        /// 0, 16 and 32. Stops at the first block not acknowledged and returns false, which also
        /// happens on cancel. An empty region writes nothing and returns true.
        /// </summary>
        private bool WriteHexFile(Region region)
        {
            bool ret_val = true;
            byte[] data = new byte[BLOCK_SIZE];
            int counter = 0;
            int bytes_num = region.data.Count;
            m_programming_status = ProgrammingProcessStatus.Writing;
            while (counter < region.data.Count)
            {
                lock (m_synchro)
                {
                    if (m_cancel_operation)
                        return false;
                }
                // bytes_num is what is left to send. Once it drops below 16, a smaller buffer is
                // made so the last packet carries only real data.
                if (bytes_num < BLOCK_SIZE)
                {
                    data = new byte[bytes_num];
                    region.data.CopyTo(counter, data, 0, bytes_num);
                }
                else
                    region.data.CopyTo(counter, data, 0, BLOCK_SIZE);

                ret_val = WriteBlock((int)(counter + region.lo_address), data);
                if (!ret_val)
                    break;

                counter += BLOCK_SIZE;
                bytes_num -= BLOCK_SIZE;
                // A full block is counted even for a short last block, matching the block-rounded
                // total.
                m_operations_done += BLOCK_SIZE;
                if (is_meter_with_virtual_eeprom)
                    UpdateStatusAndProgress(20 + (m_operations_done * 60) / m_operations_total);
                else
                    UpdateStatusAndProgress((m_operations_done * 100) / m_operations_total);

            } 

            return ret_val;
        }
        /// <summary>
        /// Walks the region in the same blocks as WriteHexFile, but sends each block with the
        /// verify command, and each must be acknowledged.
        /// </summary>
        private bool Verification(Region region)
        {
            m_programming_status = ProgrammingProcessStatus.Verification;

            bool ret_val = true;
            byte[] data = new byte[BLOCK_SIZE];
            int counter = 0;
            int bytes_num = region.data.Count;
            int new_progress = 0;
            while (counter < region.data.Count)
            {
                lock (m_synchro)
                {
                    if (m_cancel_operation)
                        return false;
                }
                if (bytes_num < BLOCK_SIZE)
                {
                    data = new byte[bytes_num];
                    region.data.CopyTo(counter, data, 0, bytes_num);
                }
                else
                    region.data.CopyTo(counter, data, 0, BLOCK_SIZE);

                byte save;
                
                // Each byte is rotated left by three bits before sending, so the top three bits
                // wrap to the bottom: 0x81 becomes 0x0C. This changes only the copy in data, not
                // the region's bytes.
                for (int i = 0; i < data.Length; ++i)
                {
                    save =(byte)((data[i] & 0xE0) >> 5);
                    data[i] = (byte)((data[i] << 3) | save);
                }
                ret_val = VerifyBlock((int)(counter + region.lo_address), data);
                if (!ret_val)
                    break;

                counter += BLOCK_SIZE;
                bytes_num -= BLOCK_SIZE;
                m_operations_done += BLOCK_SIZE;
                if (is_meter_with_virtual_eeprom)
                {
                    new_progress = 20 + (m_operations_done * 60) / m_operations_total;
                    // Capped at 80 so verification never passes the top of the virtual EEPROM
                    // range.
                    if (new_progress > 80)
                        UpdateStatusAndProgress(80);
                    else
                        UpdateStatusAndProgress(new_progress );
                }
                else
                    UpdateStatusAndProgress((m_operations_done * 100) / m_operations_total);

            }

            return ret_val;
        }

        /// <summary>
        /// Erase command for count pages at address. Returns true on ACK, false on NACK, and null
        /// on any other answer or a failed exchange.
        /// </summary>
        private bool? ErasePage(int address, byte count)
        {
            byte[] request = BuildCommand(CMD_ERASE_PAGE, address, count);
            byte[] response = ExecuteCommand(request);
            if (response != null && response.Length == 1)
            {
                if (response[0] == ACK)
                    return true;
                else if (response[0] == NACK)
                    return false;
                else
                    return null;//Unknown response. Need to reset meter
            }
            return null;//Communication error. Need to reset meter
        }
        /// <summary>
        /// Write command for one block. Only ACK gives true; everything else, including a failed
        /// exchange, gives false.
        /// </summary>
        private bool WriteBlock(int address, byte[] data)
        {
            byte[] request = BuildCommand(CMD_WRITE, address, data);
            byte[] response = ExecuteCommand(request);
            if (response != null && response.Length == 1)
            {
                if (response[0] == ACK)
                    return true;
                else if (response[0] == NACK)
                    return false;
            }
            return false;

        }
        /// <summary>
        /// Same answer handling as WriteBlock, using the verify command.
        /// </summary>
        private bool VerifyBlock(int address, byte[] data)
        {
            byte[] request = BuildCommand(CMD_VERIFY, address, data);
            byte[] response = ExecuteCommand(request);
            if (response != null && response.Length == 1)
            {
                if (response[0] == ACK)
                    return true;
                else if (response[0] == NACK)
                    return false;
            }
            return false;

        }
        private bool ProtectBlock()
        {
            byte[] request = BuildCommand(CMD_PROTECT);
            return false;

        }
        /// <summary>
        /// Sends the run command; returns true only on ACK.
        /// </summary>
        private bool Run()
        {
            byte[] request = BuildCommand(CMD_RUN);
            byte[] response = ExecuteCommand(request);
            if (response != null && response.Length == 1)
            {
                if (response[0] == ACK)
                    return true;
                else if (response[0] == NACK)
                    return false;
            }
            return false;

        }

        /// <summary>
        /// Only the run command has a form without address or data; any other cmd gives null.
        /// </summary>
        public byte[] BuildCommand(byte cmd)
        {
            if (cmd != CMD_RUN)
                return null;
            return BuildCommand(cmd, 0x01, 0x00);
        }
        /// <summary>
        /// Packet for commands with one parameter byte (erase, protect) or none (run); any other
        /// command gives null. Layout: 0x07, 0x0E, the count of bytes from 3 up to the checksum,
        /// command, 32-bit address high byte first, parameter if any, checksum. Run always uses
        /// address 1 and count 5, and erase and protect use count 6. The run packet is 07 0E 05 52
        /// 00 00 00 01 A8.
        /// </summary>
        public byte[] BuildCommand(byte cmd, int addr, byte param)
        {
            byte[] request = null;
            if ((cmd == CMD_ERASE_PAGE) || (cmd == CMD_PROTECT))
                request = new byte[10];

            if (cmd == CMD_RUN)
            {
                request = new byte[9];
                addr = 1;
            }
            if (request == null)
                return null;

            request[0] = 0x07;
            request[1] = 0x0E;
            request[3] = cmd;
            request[4] = (byte)((addr & 0xFF000000) >> 24);
            request[5] = (byte)((addr & 0x00FF0000) >> 16);
            request[6] = (byte)((addr & 0x0000FF00) >> 8);
            request[7] = (byte)(addr & 0x000000FF);
            if (cmd != CMD_RUN)
            {
                request[2] = 0x06;
                request[8] = param;
                request[9] = CalcCheckSum(request);
            }
            else
            {
                request[2] = 0x05;
                request[8] = CalcCheckSum(request);
            }
            return request;
        }
        /// <summary>
        /// Packet for write or verify carrying 1 to 250 data bytes; anything else gives null. The
        /// count byte is 5 + N (command, four address bytes, data), and the checksum is the last
        /// byte. A 16-byte block makes a 25-byte packet.
        /// </summary>
        public byte[] BuildCommand(byte cmd, int addr, byte[] data)
        {
            if (data == null)
                return null;
            int N = data.GetLength(0);
            if ((N == 0) || (N > 250))
                return null;

            byte[] request = null;
            if ((cmd == CMD_WRITE) || (cmd == CMD_VERIFY))
                request = new byte[9 + N];

            if (request == null)
                return null;

            request[0] = 0x07;
            request[1] = 0x0E;
            request[2] = (byte)(5 + N);
            request[3] = cmd;
            request[4] = (byte)((addr & 0xFF000000) >> 24);
            request[5] = (byte)((addr & 0x00FF0000) >> 16);
            request[6] = (byte)((addr & 0x0000FF00) >> 8);
            request[7] = (byte)(addr & 0x000000FF);

            Array.Copy(data, 0, request, 8, N);
            request[request.GetLength(0) - 1] = CalcCheckSum(request);

            return request;
        }
        /// <summary>
        /// Two's complement of the sum of bytes 2 through the second to last, so those bytes plus
        /// the checksum add to zero modulo 256. A null buffer gives 0.
        /// </summary>
        private byte CalcCheckSum(byte[] buffer)
        {
            if (buffer == null)
                return 0x00;
            int sum = 0;
            for (int i = 2; i < buffer.GetLength(0) - 1; i++)
                sum += buffer[i];

            return (byte)((-sum) & 0xFF);
        }
        /// <summary>
        /// A set cancel flag overrides any code with CANCELLED and status Aborted. Otherwise
        /// PROTOCOL_OK gives Complete and anything else gives Error. Closes the port before the
        /// final callback, which carries the result object.
        /// </summary>
        private ProgrammingProtocolResult Exit(int error_code)
        {
            if (m_cancel_operation)
            {
                m_programming_status = ProgrammingProcessStatus.Aborted;
                error_code = ProgrammingProtocolResult.CANCELLED;
            }
            else
                m_programming_status = error_code == ProgrammingProtocolResult.PROTOCOL_OK ? ProgrammingProcessStatus.Complete : ProgrammingProcessStatus.Error;
            ProgrammingProtocolResult ret_val = new ProgrammingProtocolResult(error_code);
            CloseCommunication();
            if (update_programming_info != null)
                update_programming_info(m_device_index, new ProgrammingProcessInfo(m_programming_status, m_programming_progress, ret_val));
            return ret_val;
        }
        /// <summary>
        /// Accepts exactly 24 bytes whose last two are 0x0A 0x0D and whose first six match fixed
        /// values; anything else is rejected.
        /// </summary>
        private bool CheckSignature(byte[] data)
        {
            if (data == null)
                return false;
            if (data.Length != SIGNATURE_SIZE)
                return false;
            if ((data[22] != 0x0A) || (data[23] != 0x0D))
                return false;
            if ((data[0] == 0x41) && (data[1] == 0x44) && (data[2] == 0x75) && (data[3] == 0x43) && (data[4] == 0x37) && (data[5] == 0x30))
                return true;
            return false;

        }
        /// <summary>
        /// Stores the progress value and sends it, with the current status and error code 0, to the
        /// callback when one is set.
        /// </summary>
        private void UpdateStatusAndProgress(int progress)
        {
            m_programming_progress = progress;
            if (update_programming_info != null)
                update_programming_info(m_device_index, new ProgrammingProcessInfo(m_programming_status, m_programming_progress, 0));
 
        
        }

    }

}
