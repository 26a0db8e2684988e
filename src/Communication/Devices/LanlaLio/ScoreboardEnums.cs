/*
 * Defines the byte values of a scoreboard text protocol: primary and secondary command codes,
 * presentation modes, character colours, output rates, brightness levels and character thickness.
 * The two static classes re-export the command enums as byte constants under the Scoreboard names.
 * The numbers therefore live only in the enums, and both sets of names always agree.
 */
namespace Communication.Devices.LanlaLio
{
    public enum ScoreboardPrimaryCommand : byte
    {
        Text = 0x4,
        /// <summary>
        /// SelectDevice is 0xFF, the highest byte value.
        /// </summary>
        SelectDevice = 0xFF
    }

    public enum ScoreboardSecondaryCommand : byte
    {
        WaitForAll = 0x5,
        WaitForTopLine = 0xD0,
        WaitForBottomLine = 0xD1,
        InterruptAll = 0xD2,
        InterruptTopLine = 0xD3,
        InterruptBottomLine = 0xD4,
    }

    /// <summary>
    /// The primary commands as Scoreboard sends them: take the bus for the device, then write text.
    /// </summary>
    public static class ScoreboardModbusCommands
    {
        /// <summary>
        /// Casting an enum member to byte still yields a compile-time constant, so these can serve
        /// as case labels and follow any change to the enum.
        /// </summary>
        public const byte LOCK = (byte)ScoreboardPrimaryCommand.SelectDevice;
        public const byte WRITE = (byte)ScoreboardPrimaryCommand.Text;
    }

    /// <summary>
    /// The secondary commands as Scoreboard chooses them: queued or immediate, whole screen or one line.
    /// </summary>
    public static class ScoreboardMemoryMap
    {
        /// <summary>
        /// In these names, no digit means the whole screen, 1 the top line and 2 the bottom line.
        /// The IMM forms map to the Interrupt members, the others to the WaitFor members.
        /// </summary>
        public const byte WRITEDISPL = (byte)ScoreboardSecondaryCommand.WaitForAll;
        public const byte WRITEDISPL1 = (byte)ScoreboardSecondaryCommand.WaitForTopLine;
        public const byte WRITEDISPL2 = (byte)ScoreboardSecondaryCommand.WaitForBottomLine;
        public const byte WRITEDISPLIMM = (byte)ScoreboardSecondaryCommand.InterruptAll;
        public const byte WRITEDISPLIMM1 = (byte)ScoreboardSecondaryCommand.InterruptTopLine;
        public const byte WRITEDISPLIMM2 = (byte)ScoreboardSecondaryCommand.InterruptBottomLine;
    }

    public enum TextPresentationMode : byte
    {
        Static = 0x0,
        RunningString = 0x1,
        ScrollUp = 0x2,
        ScrollDown = 0x3,
        Typing = 0x4, 
        RunningChar = 0x5, 
    }

    public enum CharColor : byte
    {
        Black = 0x0,
        Red = 0x1,
        Green = 0x2,
        Yellow = 0x3,
        Blue = 0x4,
        Magenta = 0x5,
        Aqua = 0x6,
        White = 0x7
    }

    public enum OutputRate : byte
    {
        Minimum = 0x0,
        Middle = 0x1,
        High = 0x2,
    }

    public enum Brigthness : byte
    {
        Zero = 0x0,
        One = 0x1,
        Two = 0x2,
        Three = 0x3
    }

    public enum CharThickness : byte
    {
        Normal = 0x0,
        /// <summary>
        /// Double is 0x40, a single bit above the 0 to 7 range that CharColor uses.
        /// </summary>
        Double = 0x40
    }
}
