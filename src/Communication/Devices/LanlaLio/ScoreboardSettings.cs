/*
 * Holds display settings for scoreboard text with value equality: two instances are equal when all
 * six properties match. GetHashCode combines the same six properties, so equal settings hash alike
 * and work as dictionary keys.
 */
namespace Communication.Devices.LanlaLio
{
	public class ScoreboardSettings
	{
		public ScoreboardSettings()
		{
			PresentationMode = TextPresentationMode.Static;
			// 255 is the largest duration a byte can hold.
			DurationSeconds = 255;
			OutputRate = OutputRate.Minimum;
			Brigthness = Brigthness.Two;
			Thickness = CharThickness.Normal;
			Color = CharColor.Red;
		}
		
		public TextPresentationMode PresentationMode { get; set; }
		public byte DurationSeconds { get; set; }
		public OutputRate OutputRate { get; set; }
		public Brigthness Brigthness { get; set; }
		public CharThickness Thickness { get; set; }
		public CharColor Color { get; set; }

		public override bool Equals(object obj)
		{
			// A null argument or one of another type compares unequal.
			ScoreboardSettings settings = obj as ScoreboardSettings;
			if (settings == null)
				return false;
			if (PresentationMode != settings.PresentationMode)
				return false;
			if (DurationSeconds != settings.DurationSeconds)
				return false;
			if (OutputRate != settings.OutputRate)
				return false;
			if (Brigthness != settings.Brigthness)
				return false;
			if (Thickness != settings.Thickness)
				return false;
			if (Color != settings.Color)
				return false;
			return true;
		}
		public override int GetHashCode()
		{
			return System.HashCode.Combine(PresentationMode, DurationSeconds, OutputRate, Brigthness, Thickness, Color);
		}
	}
}
