/*
 * Drives a scoreboard display over the device's communication module. DisplayMessage locks the
 * device, then writes either one full-screen message or two separate lines. For each write,
 * BuildRequest copies the target screen area, the settings and the message bytes into the
 * scoreboard protocol. The message colour is converted from a hex RGB string into one of eight
 * on/off combinations of the red, green and blue channels.
 */
using System;
using System.Text;
using System.Linq;

using Communication;
using Communication.Ports;

using Communication.Protocols;
using CommunicationModule.Protocols;
using CommunicationModule.Protocols.Programming;
using Communication.Devices.LanlaLio;

namespace Communication.Devices
{
    public class Scoreboard : DeviceEngine
    {
        /// <summary>
        /// These aliases name the protocol's command and screen-area codes that the scoreboard
        /// writes use.
        /// </summary>
        public const byte Cmd_SelectDevice = ScoreboardModbusCommands.LOCK;
        public const byte Cmd_ExtendedSend = ScoreboardModbusCommands.WRITE;
        public const byte Cmd_SimpleSend = (byte)ScoreboardPrimaryCommand.Text;
        // The secondary commands that fill the whole screen rather than one of its two lines.
        public const byte Cmd_ClearScreen = ScoreboardMemoryMap.WRITEDISPLIMM;
        public const byte Cmd_HorizScroll = ScoreboardMemoryMap.WRITEDISPL;

        public ScoreboardSettings Settings { get; set; }

        /// <summary>
        /// Returns false at the first step whose module call or command result is not
        /// ProtocolResultCode.None, and steps already done are not undone. m_delegate is reused
        /// across steps, so each step sets every field that the next write reads.
        /// </summary>
        public Boolean DisplayMessage(String msg, String color, Boolean immediate_show = false)
        {
            m_delegate.CmdCode = ScoreboardModbusCommands.LOCK;
            // Request is cleared so that the lock carries no message bytes left over from an
            // earlier call.
            m_delegate.Request = null;

            // The command's result code is read only after the module call itself has succeeded.
            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ProtocolResultCode.None || m_delegate.RetCode.Code != ProtocolResultCode.None)
            {
                return false;
            }

            // Settings must be assigned before calling, because the colour is written into it and
            // BuildRequest passes it on.
            this.Settings.Color = ConvertStringColorToScoreboardFormat(color);

            if (msg.Contains("\n"))
            {
                // Only the text before the first newline and the text after it, up to any second
                // newline, are sent. Further lines are dropped. Example: "HOME 3\nAWAY 1" writes
                // "HOME 3" to line one and "AWAY 1" to line two.
                string[] data = msg.Split('\n');

                m_delegate.CmdCode = ScoreboardModbusCommands.WRITE;
                m_delegate.MemValue = (immediate_show) ? ScoreboardMemoryMap.WRITEDISPLIMM1 : ScoreboardMemoryMap.WRITEDISPL1;
                // Text becomes bytes through the platform's default encoding.
                m_delegate.Request = Encoding.Default.GetBytes(data[0]);

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ProtocolResultCode.None || m_delegate.RetCode.Code != ProtocolResultCode.None)
                {
                    return false;
                }

                m_delegate.CmdCode = ScoreboardModbusCommands.WRITE;
                m_delegate.MemValue = (immediate_show) ? ScoreboardMemoryMap.WRITEDISPLIMM2 : ScoreboardMemoryMap.WRITEDISPL2;
                m_delegate.Request = Encoding.Default.GetBytes(data[1]);

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ProtocolResultCode.None || m_delegate.RetCode.Code != ProtocolResultCode.None)
                {
                    return false;
                }
            }
            else
            {
                m_delegate.CmdCode = ScoreboardModbusCommands.WRITE;
                // immediate_show picks the immediate variant of the full-screen address, as it
                // does for each line above.
                m_delegate.MemValue = (immediate_show) ? ScoreboardMemoryMap.WRITEDISPLIMM : ScoreboardMemoryMap.WRITEDISPL;
                m_delegate.Request = Encoding.Default.GetBytes(msg);

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ProtocolResultCode.None || m_delegate.RetCode.Code != ProtocolResultCode.None)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the fields that DisplayMessage set on m_delegate. Only the low byte of MemValue is
        /// used as the secondary command.
        /// </summary>
        protected override void BuildRequest(ProtocolBase protocol)
        {
            (protocol as ScoreboardProtocol).SecondCommand = (byte)m_delegate.MemValue;
            (protocol as ScoreboardProtocol).Settings = Settings;
            (protocol as ScoreboardProtocol).MessageRequest = m_delegate.Request;
        }

        /// <summary>
        /// Each channel byte counts as on if it is non-zero: red sets bit 1, green 2 and blue 4.
        /// Example: "#FF8000" gives 1 | 2 = 3. Strings shorter than 6 characters (any "#" counted)
        /// or not valid hex give Black, and only the low 24 bits of the parsed value are read.
        /// </summary>
        private CharColor ConvertStringColorToScoreboardFormat(String color)
        {
            if (String.IsNullOrEmpty(color) || String.IsNullOrWhiteSpace(color) || color.Length < 6)
            {
                return CharColor.Black;
            }
            else
            {
                if (color.StartsWith("#"))
                {
                    color = color.Substring(1);
                }

                UInt32 color_val = 0;
                if (!UInt32.TryParse(color, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out color_val))
                {
                    return CharColor.Black;
                }
                else
                {
                    byte red = (byte)(color_val >> 16) == 0 ? (byte)0 : (byte)1;
                    byte green = (byte)(color_val >> 8) == 0 ? (byte)0 : (byte)2;
                    byte blue = (byte)color_val == 0 ? (byte)0 : (byte)4;
                    byte color_code = (byte)(red | green | blue);

                    return (CharColor)color_code;
                }
            }
        }
    }
}
