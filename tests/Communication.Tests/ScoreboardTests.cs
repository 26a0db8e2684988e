using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Devices;
using Communication.Devices.LanlaLio;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class ScoreboardTests : IDisposable
    {
        private readonly PtyPair m_pty;
        private readonly ScoreboardStandIn m_board;
        private readonly StandInHost m_host;
        private readonly Scoreboard m_scoreboard;

        public ScoreboardTests()
        {
            m_pty = new PtyPair();
            m_board = new ScoreboardStandIn();
            m_host = StandInHost.Serial(m_board, m_pty.Far);
            m_scoreboard = Modules.Join(new Scoreboard { Addr = new Device.Address(3), Settings = new ScoreboardSettings() }, m_pty.Near, ModuleType.Scoreboard);
        }

        public void Dispose()
        {
            // The host is disposed before the pty pair because the host reads from the far end of
            // that pair.
            m_host.Dispose();
            m_pty.Dispose();
        }

        // The text frame: STX, text command, length of the character and colour pairs, mode,
        // duration or rate, brightness, pairs, ETX; then STX, the secondary command, ETX.
        private static byte[] TextFrames(string text, byte mode, byte timing, byte brightness, byte colour, byte secondary)
        {
            // Example: "  HELLO" gives a length byte of 14, and the whole pair of frames is 7 + 14
            // + 4 = 25 bytes.
            var frame = new List<byte> { 0x02, 0x04, (byte)(2 * text.Length), 0, mode, timing, brightness };
            foreach (char c in text)
            {
                frame.Add((byte)c);
                frame.Add(colour);
            }
            frame.AddRange(new byte[] { 0x03, 0x02, secondary, 0x03 });
            return frame.ToArray();
        }

        [Fact]
        public void ShowsOneLineQueuedCentredInItsColour()
        {
            Assert.True(m_scoreboard.DisplayMessage("HELLO", "#FF0000"));
            // Five characters are expected to be sent as "  HELLO", padded by two leading spaces,
            // in mode 0 with timing 255, and "#FF0000" is expected to become Red.
            byte[] expected = new byte[] { 0x02, 0xFF, 0x03, 0x03 }
                .Concat(TextFrames("  HELLO", 0, 255, 2, (byte)CharColor.Red, (byte)ScoreboardSecondaryCommand.WaitForAll)).ToArray();
            Modules.Until(() => m_board.Received.Length >= expected.Length);
            Assert.Equal(expected, m_board.Received);
            Assert.Equal(CharColor.Red, m_scoreboard.Settings.Color);
        }

        [Fact]
        public void ShowsTwoLinesImmediately()
        {
            m_scoreboard.Settings.PresentationMode = TextPresentationMode.RunningString;
            m_scoreboard.Settings.OutputRate = OutputRate.High;
            m_scoreboard.Settings.Thickness = CharThickness.Double;
            Assert.True(m_scoreboard.DisplayMessage("TOP LINE\nBOTTOM", "#00FFFF", true));
            // The thickness flag is expected to be OR-ed into every colour byte sent.
            byte colour = (byte)CharColor.Aqua | (byte)CharThickness.Double;
            // Each line gets its own frame pair, and the secondary command picks the top or bottom
            // line. The running-string mode sends mode 1, and the High output rate sends timing 2.
            byte[] expected = new byte[] { 0x02, 0xFF, 0x03, 0x03 }
                .Concat(TextFrames("TOP LINE", 1, 2, 2, colour, (byte)ScoreboardSecondaryCommand.InterruptTopLine))
                .Concat(TextFrames("BOTTOM", 1, 2, 2, colour, (byte)ScoreboardSecondaryCommand.InterruptBottomLine)).ToArray();
            Modules.Until(() => m_board.Received.Length >= expected.Length);
            Assert.Equal(expected, m_board.Received);
        }

        [Fact]
        public void LongTextRunsAndBadColourIsBlack()
        {
            Assert.True(m_scoreboard.DisplayMessage("0123456789", "red"));
            // Ten characters are sent unpadded in mode 1 with timing 0 even under default
            // settings. A colour that is not in "#RRGGBB" form is expected to become Black, both
            // on the wire and in Settings.
            byte[] expected = new byte[] { 0x02, 0xFF, 0x03, 0x03 }
                .Concat(TextFrames("0123456789", 1, 0, 2, (byte)CharColor.Black, (byte)ScoreboardSecondaryCommand.WaitForAll)).ToArray();
            Modules.Until(() => m_board.Received.Length >= expected.Length);
            Assert.Equal(expected, m_board.Received);
            Assert.Equal(CharColor.Black, m_scoreboard.Settings.Color);
        }

        [Fact]
        public void FailsWhenThePortCannotOpen()
        {
            // The "-missing" suffix names a port that does not exist, so DisplayMessage reports
            // failure instead of throwing.
            var missing = Modules.Join(new Scoreboard { Addr = new Device.Address(3), Settings = new ScoreboardSettings() },
                m_pty.Near + "-missing", ModuleType.Scoreboard);
            Assert.False(missing.DisplayMessage("HI", "#FF0000"));
        }
    }
}
