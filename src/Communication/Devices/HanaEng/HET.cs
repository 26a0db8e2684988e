/*
 * Holds serializable alarm, external-alarm and calibration settings. It also drives a Modbus
 * device that reports four channel temperatures, min/max/average temperatures for eight objects, a
 * 32 by 31 grid of 16-bit pixel values, a per-pixel object mask and per-pixel emissivities.
 * Register access goes through inherited ModbusMeter calls, and temperatures arrive as signed
 * hundredths. ReadFullFrame swaps a freshly read raw buffer in under m_synchro, and
 * GetTemperatureFrame decodes whatever buffer is current, so fetching and decoding are separate
 * steps. The emissivity methods map pixels to objects through Mask, so ReadMask or SaveMask must
 * run, or Mask be assigned, before them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Communication.Devices.HanaEng
{
	#region Data presentation classes
	[DataContract]
	public class AlarmThresholdsItem
	{
		/// <summary>
		/// Starts every list empty, so a newly built item has no null members.
		/// </summary>
		public AlarmThresholdsItem()
		{
			AlarmsOnTemperature = new List<double>();
			AlarmsOffTemperature = new List<double>();
			RaiseTemperature = new List<double>();
			RaiseTime = new List<int>();
		}

		[DataMember]
		public List<double> AlarmsOnTemperature { get; set; }
		[DataMember]
		public List<double> AlarmsOffTemperature { get; set; }
		[DataMember]
		public List<double> RaiseTemperature { get; set; }
		[DataMember]
		public List<int> RaiseTime { get; set; }
	}

	[DataContract]
	public class ExternalAlarmConfiguration
	{
		public ExternalAlarmConfiguration()
		{
			IpAddress = "192.168.1.1";
			IpPort = 9750;
			ID = 1;
			MemoryRegister = 0;
			Channel = 0;
			Enable = true;
		}

		[DataMember]
		public string IpAddress { get; set; }
		[DataMember]
		public int IpPort { get; set; }
		/// <summary>
		/// ID and Channel are bytes (0..255), and MemoryRegister is a 16-bit register number.
		/// </summary>
		[DataMember]
		public byte ID { get; set; }
		[DataMember]
		public ushort MemoryRegister { get; set; }
		[DataMember]
		public byte Channel { get; set; }
		[DataMember]
		public bool Enable { get; set; }
	}

	[DataContract]
	public class TC4CalibrationParameters
	{
		/// <summary>
		/// Each property carries both attributes: XmlSerializer writes it as an XML attribute of
		/// the element, and the data contract serializer takes it as a member.
		/// </summary>
		[XmlAttribute]
		[DataMember]
		public short VideoIRDeltaX { get; set; }
		[XmlAttribute]
		[DataMember]
		public short VideoIRDeltaY { get; set; }
		[XmlAttribute]
		[DataMember]
		public short VideoWidth { get; set; }
		[XmlAttribute]
		[DataMember]
		public short VideoHeight { get; set; }
		[XmlAttribute]
		[DataMember]
		public short VideoAngle { get; set; }
		[XmlAttribute]
		[DataMember]
		public byte IRScale { get; set; }
		[XmlAttribute]
		[DataMember]
		public bool IRMirror { get; set; }
		[XmlAttribute]
		[DataMember]
		public double K1 { get; set; }
		[XmlAttribute]
		[DataMember]
		public double K2 { get; set; }
		[XmlAttribute]
		[DataMember]
		public double K3 { get; set; }
		[XmlAttribute]
		[DataMember]
		public double P1 { get; set; }
		[XmlAttribute]
		[DataMember]
		public double P2 { get; set; }
		[XmlAttribute]
		[DataMember]
		public double CX { get; set; }
		[XmlAttribute]
		[DataMember]
		public double CY { get; set; }
		[XmlAttribute]
		[DataMember]
		public double FX { get; set; }
		[XmlAttribute]
		[DataMember]
		public double FY { get; set; }
	}
	#endregion

	/// <summary>
	/// Nothing is read in the background: each Read method issues its Modbus reads when called and
	/// overwrites the matching public properties.
	/// </summary>
	public class TC4TempCam : ModbusMeter
	{
		/// <summary>
		/// Sizes Temperatures; ReadStatuses fills these four from input registers 6 to 9.
		/// </summary>
		public const int TEMPERATURES_NUMBER = 4;
		/// <summary>
		/// Sizes the min/avg/max arrays; mask entries and emissivity indexes outside 0..7 are
		/// rejected.
		/// </summary>
		public const int OBJECTS_NUMBER = 8;
		/// <summary>
		/// Tested against the high byte of a pixel, i.e. bit 15 of the 16-bit value, which
		/// GetTemperatureFrame treats as the sign bit.
		/// </summary>
		public const int PIXEL_SWITCHED_OFF = 0x0080;

		/// <summary>
		/// Values that SetVideoOnOff writes to register 0, one for each on/LED/timed combination,
		/// with off being 2.
		/// </summary>
		private const int VIDEO_STATE_OFF = 2;
		private const int VIDEO_STATE_ON_10SEC = 3;
		private const int VIDEO_STATE_ON_10SEC_WO_LED = 4;
		private const int VIDEO_STATE_ON = 5;
		private const int VIDEO_STATE_ON_WO_LED = 6;

		/// <summary>
		/// The grid is 32 columns (X) by 31 rows (Y), stored row by row with 32 two-byte pixels per
		/// row, so one grid is 32*31*2 = 1984 bytes.
		/// </summary>
		public const int POINT_COUNT_Y = 31;
		public const int POINT_COUNT_X = 32;

		private const int MINIMUM_TEMP = -0x1000000;
		private const int MAXIMUM_TEMP = 0x1000000;

		/// <summary>
		/// Buffer size for raw frame, mask and emissivity reads; the eight block reads fill its
		/// first 1984 bytes.
		/// </summary>
		private const int FRAME_SIZE_BINARY = 5120;

		/// <summary>
		/// Guards m_vRawDataBin, m_vPixels and the Mask writes in ReadMask, so a frame is swapped
		/// and decoded as a whole.
		/// </summary>
		private object m_synchro = new object();
		private byte[] m_vRawDataBin = new byte[FRAME_SIZE_BINARY];
		/// <summary>
		/// Decoded pixels indexed [x, y]; GetTemperatureFrame refills and returns this same array
		/// on every call.
		/// </summary>
		private int[,] m_vPixels = new int[POINT_COUNT_X, POINT_COUNT_Y];

		public class ObjectDescription
		{
			public int Position { get; set; }
			public string Name { get; set; }
			public double TempShift { get; set; }
		}

		public TC4TempCam()
		{
			Temperatures = new double[TEMPERATURES_NUMBER];
			MinTemperatures = new double[OBJECTS_NUMBER];
			AvgTemperatures = new double[OBJECTS_NUMBER];
			MaxTemperatures = new double[OBJECTS_NUMBER];
			IsActive = false;
			IrIpAddress = "192.168.3.211";
			IrIpPort = 0x7D14;
			VideoIpAddress = "192.168.3.211";
			VideoIpPort = 80;
			Objects = new List<ObjectDescription>();

			// By default AlarmThresholdItem and Clb are the proper presentation in memory, so there shall be no default values
			Thresholds = new AlarmThresholdsItem();
			Clb = new TC4CalibrationParameters();
			ExAlarmConfig = new ExternalAlarmConfiguration();	// This is the exception. Some reasonable values are enough
			UserID = 0;
		}
		
		public uint TypeId { get; private set; }
		public ushort TableNumber { get; private set; }
		public ushort FwRevision { get; private set; }
		public ushort DeviceStatus { get; private set; }
		/// <summary>
		/// Packed alarm levels, two bits per object: objects 1-4 in the high byte and objects 5-8
		/// in the low byte, as built in ReadStatuses.
		/// </summary>
		public short AlarmStatus { get; private set; }
		public uint UserID { get; set; }

		public AlarmThresholdsItem Thresholds { get; set; }
		public ExternalAlarmConfiguration ExAlarmConfig { get; set; }
		public TC4CalibrationParameters Clb { get; set; }

		public double[] Temperatures { get; private set; }
		public double[] MinTemperatures { get; private set; }
		public double[] AvgTemperatures { get; private set; }
		public double[] MaxTemperatures { get; private set; }
		public int[,] Mask { get; set; }

		public bool IsActive { get; set; }
		/// <summary>
		/// IsVideoOn and IsLedOn mirror bits 0 and 1 of input register 0x0B. RefreshVideoState sets
		/// them, and so does a confirmed SetVideoOnOff.
		/// </summary>
		public bool IsVideoOn { get; private set; }
		public bool IsLedOn { get; private set; }
		public bool IsInfoRead { get; set; }
		public bool IsAlarmed { get; private set; }

		public int Index { get; set; }

		public int GroupIndex { get; set; }

		public string IrIpAddress { get; set; }
		public int IrIpPort { get; set; }
		public string VideoIpAddress { get; set; }
		public int VideoIpPort { get; set; }

		public List<ObjectDescription> Objects { get; set; }

		/// <summary>
		/// Example: bState true, bLed false and b10sec true select state 4; bState false always
		/// writes 2, whatever the other flags are.
		/// </summary>
		public bool SetVideoOnOff(bool bState, bool bLed, bool b10sec)
		{
			ushort videoState = 0;
			if (!bState)
				videoState = VIDEO_STATE_OFF;
			else
			{
				if (bLed && b10sec)
					videoState = VIDEO_STATE_ON_10SEC;
				else if (!bLed && b10sec)
					videoState = VIDEO_STATE_ON_10SEC_WO_LED;
				else if (bLed && !b10sec)
					videoState = VIDEO_STATE_ON;
				else if (!bLed && !b10sec)
					videoState = VIDEO_STATE_ON_WO_LED;
			}

			// Writes the state, gives the device 100 ms to apply it, then reads register 0x0B back
			// to confirm.
			WriteRegister(0, videoState);
			System.Threading.Thread.Sleep(100);
			ushort[] state = ReadInputRegisters(0x000b, 1);

			// Off needs the whole register to read zero, on needs bit 0, and on with LED also
			// needs bit 1. A mismatch returns false and leaves IsVideoOn and IsLedOn as they were.
			if (!bState && state[0] != 0)
				return false;
			if (bState && (state[0] & 0x1) != 0x1)
				return false;
			if ((bState && bLed) && ((state[0] & 0x3) != 0x3))
				return false;

			// Timed (10 s) video is reported as not on, so IsVideoOn is true only for continuous
			// video.
			if (bState && (!b10sec))
				IsVideoOn = true;
			else
				IsVideoOn = false;

			if (bLed)
				IsLedOn = true;
			else
				IsLedOn = false;

			return true;
		}

		public void Reset()
		{
			// Writes all ones to register 0, the same register SetVideoOnOff uses for video
			// states.
			WriteRegister(0, 0xffff);
		}

		public void ReadDeviceInfo()
		{
			// Input registers 0x28..0x2F: words 0-1 hold the ID, 2-3 the type, 6 the table number
			// and 7 the firmware revision; words 4 and 5 are not used here.
			ushort[] Params = ReadInputRegisters(0x0028, 8);
			// Low word first: Params[0]=0x5678 and Params[1]=0x1234 give 0x12345678.
			ID = (uint)(Params[0] | Params[1] << 16);
			TypeId = (uint)(Params[2] | Params[3] << 16);
			TableNumber = Params[6];
			FwRevision = Params[7];

			// Also refreshes the video and LED flags before marking the info as read.
			RefreshVideoState();

			IsInfoRead = true;
		}

		public void ReadStatuses()
		{
			// Zeroed first, so if the read throws, these hold 0 instead of the previous values.
			DeviceStatus = 0;

			AlarmStatus = 0;

			ushort[] Params = ReadInputRegisters(0x0000, 13);

			DeviceStatus = Params[0];
			// Signed hundredths: register value 0xFF38 is -200 as a short, giving -2.00.
			Temperatures[0] = ((short)Params[6]) / 100.0;
			Temperatures[1] = ((short)Params[7]) / 100.0;
			Temperatures[2] = ((short)Params[8]) / 100.0;
			Temperatures[3] = ((short)Params[9]) / 100.0;

			// First byte: 11 - alarm, 01 - prealarm, 10 - warning, 00 - Object OK (for objects 1-4)
			byte firstByte = (byte)((Params[3] & 0x0003) | ((Params[3] & 0x0030) >> 2) | ((Params[3] >> 8 & 0x0003) << 4) | ((Params[3] >> 8 & 0x0030) << 2));

			// Second byte: the same for objects 5-8
			byte secondByte = (byte)((Params[2] & 0x0003) | ((Params[2] & 0x0030) >> 2) | ((Params[2] >> 8 & 0x0003) << 4) | ((Params[2] >> 8 & 0x0030) << 2));

			// Each source register holds four nibbles, and only the low two bits of each nibble
			// are kept. Bits 0-1, 4-5, 8-9 and 12-13 pack into bits 0-7, so register 3 = 0x1203
			// gives 0x63. Register 3 supplies the high byte, so a first byte of 0x80 or more makes
			// AlarmStatus negative.
			AlarmStatus = (short)(firstByte << 8 | secondByte);
		}

		public void ReadAverages()
		{
			// Reads 24 input registers from 0x0D, three per object in the order max, min, average.
			// Object k uses words 3k..3k+2, e.g. object 2 uses words 6, 7 and 8.
			ushort[] Params = ReadInputRegisters(0x000D, 24);
			for (int k = 0; k < OBJECTS_NUMBER; k++)
			{
				MaxTemperatures[k] = ((short)Params[k * 3]) / 100.0;
				MinTemperatures[k] = ((short)Params[k * 3 + 1]) / 100.0;
				AvgTemperatures[k] = ((short)Params[k * 3 + 2]) / 100.0;
			}
		}

		public void ReadFullFrame()
		{
			// Reads into a new buffer and swaps it in under the lock, so GetTemperatureFrame never
			// decodes a half-read frame.
			byte[] frame = new byte[FRAME_SIZE_BINARY];
			int index = 0;
			ushort address = 0x0030;
			for (int k = 0; k < 8; k++)		// Each time reading 124 words, i.e. 248 bytes
			{
				// Eight blocks of 124 registers starting at 0x30 cover 992 words, exactly one
				// 32x31 grid; BlockCopy copies the words' bytes as they lie in memory.
				Buffer.BlockCopy(ReadInputRegisters(address, 124), 0, frame, index, 248);

				index += 248;
				address += 124;
			}
			lock (m_synchro)
				m_vRawDataBin = frame;
		}

		public void ReadMask()
		{
			// Creates the mask on first use; later reads overwrite the existing array in place, so
			// any holder of Mask sees the new values.
			if (Mask == null)
				Mask = new int[POINT_COUNT_X, POINT_COUNT_Y];

			byte[] Mask_Temp = new byte[FRAME_SIZE_BINARY];
			int index = 0;
			// The mask comes from holding registers starting at 0x0FB0, in the same 1984-byte
			// layout as a frame.
			ushort address = 0x0FB0;
			for (int k = 0; k < 8; k++)		// Each time reading 124 words, i.e. 248 bytes
			{
				Buffer.BlockCopy(ReadHoldingRegisters(address, 124), 0, Mask_Temp, index, 248);

				index += 248;
				address += 124;
			}

			lock (m_synchro)
			{
				for (int i = 0; i < POINT_COUNT_X; i++)
				{
					for (int j = 0; j < POINT_COUNT_Y; j++)
					{
						int index2 = 2 * (j * POINT_COUNT_X + i);
						int Temp = Mask_Temp[index2 + 1] << 8 | Mask_Temp[index2];

						// Entries outside 0..7 are stored as 0, so after this read every entry is
						// a valid object index.
						if (Temp >= 0 && Temp < OBJECTS_NUMBER)
							Mask[i, j] = Temp;
						else
							Mask[i, j] = 0;
					}
				}
			}
		}

		public bool SaveMask(int[,] mask)
		{
			// Length is the total element count and must be 992 (32*31); null or any other size
			// returns false without writing.
			if (mask == null || mask.Length != POINT_COUNT_X * POINT_COUNT_Y)
				return false;

			// Pixel [i, j] goes to byte 2*(j*32+i) (low) and the next byte (high); e.g. [3, 2]
			// goes to bytes 134 and 135. Entries outside 0..7 are left as zero bytes.
			byte[] Mask_Temp = new byte[POINT_COUNT_X * POINT_COUNT_Y * 2];
			lock (m_synchro)
			{
				for (int i = 0; i < POINT_COUNT_X; i++)
				{
					for (int j = 0; j < POINT_COUNT_Y; j++)
					{
						int index = 2 * (j * POINT_COUNT_X + i);

						if (mask[i, j] >= 0 && mask[i, j] < OBJECTS_NUMBER)
						{
							Mask_Temp[index + 1] = (byte)((mask[i, j] >> 8) & 0xff);
							Mask_Temp[index] = (byte)(mask[i, j] & 0xff);
						}
					}
				}
			}

			// Writes to EEPROM at 0x2800, then keeps the caller's array itself, not a copy, as
			// Mask.
			WriteEEPROM(0x2800, Mask_Temp);
			Mask = mask;
			return true;
		}

		public List<double> ReadEmissivityMap()
		{
			// Needs Mask to map pixels to objects, so it returns null when no mask is loaded.
			if (Mask == null)
				return null;

			byte[] Emissivity_Temp = new byte[FRAME_SIZE_BINARY];
			int index = 0;
			ushort address = 0x0BD0;
			for (int k = 0; k < 8; k++)		// Each time reading 124 words, i.e. 248 bytes
			{
				Buffer.BlockCopy(ReadHoldingRegisters(address, 124), 0, Emissivity_Temp, index, 248);

				index += 248;
				address += 124;
			}

			// Starts with eight zeros; an object that owns no pixel in the mask stays 0.
			List<double> emissivities = new List<double>();
			for (int i = 0; i < OBJECTS_NUMBER; i++)
			{
				emissivities.Add(0);
			}

			lock (m_synchro)
			{
				for (int i = 0; i < POINT_COUNT_X; i++)
				{
					for (int j = 0; j < POINT_COUNT_Y; j++)
					{
						int index2 = 2 * (j * POINT_COUNT_X + i);
						// Raw values are thousandths, so 950 gives 0.95. Pixels are visited column
						// by column, so each object ends up with the value of its last pixel in
						// that order.
						int e_temp = Emissivity_Temp[index2 + 1] << 8 | Emissivity_Temp[index2];
						int object_index = Mask[i, j];

						if (object_index >= 0 && object_index < OBJECTS_NUMBER)
							emissivities[object_index] = e_temp / 1000.0;
					}
				}
			}

			return emissivities;
		}		

		public bool SaveEmissivityMap(List<double> emissivities)
		{
			// Needs a mask and exactly eight values; otherwise it returns false and writes
			// nothing.
			if (Mask == null || emissivities == null || (emissivities.Count != OBJECTS_NUMBER))
				return false;

			byte[] Emissivity_Temp = new byte[POINT_COUNT_X * POINT_COUNT_Y * 2];
			lock (m_synchro)
			{
				for (int i = 0; i < POINT_COUNT_X; i++)
				{
					for (int j = 0; j < POINT_COUNT_Y; j++)
					{
						int index = 2 * (j * POINT_COUNT_X + i);
						int emm = 1000;
						int object_index = Mask[i, j];

						if (object_index >= 0 && object_index < OBJECTS_NUMBER)
						{
							// Scaled to thousandths and truncated, so 0.9557 becomes 955. Pixels
							// whose mask entry is outside 0..7 remain zero bytes.
							emm = (int)(emissivities[object_index] * 1000);
							Emissivity_Temp[index + 1] = (byte)((emm >> 8) & 0xff);
							Emissivity_Temp[index] = (byte)(emm & 0xff);
						}
					}
				}
			}

			WriteEEPROM(0x2000, Emissivity_Temp);

			return true;
		}

		/// <summary>
		/// Decodes the current raw frame into m_vPixels as sign-extended 16-bit values and returns
		/// that shared array; call ReadFullFrame first to get fresh data.
		/// </summary>
		public int[,] GetTemperatureFrame()
		{
			lock (m_synchro)
			{
				for (int i = 0; i < POINT_COUNT_X; i++)
				{
					for (int j = 0; j < POINT_COUNT_Y; j++)
					{
						// If bit 15 is set, the top two bytes are filled with 0xFF. Low 0x38 with
						// high 0xFF gives 0xFFFFFF38 = -200; high 0x01 gives 0x0138 = 312.
						byte sign = ((m_vRawDataBin[2 * (j * POINT_COUNT_X + i) + 1] & PIXEL_SWITCHED_OFF) == PIXEL_SWITCHED_OFF) ? (byte)0xFF : (byte)0;
						int index = 2 * (j * POINT_COUNT_X + i);
						int Temp = sign << 24 | sign << 16 | m_vRawDataBin[index + 1] << 8 | m_vRawDataBin[index];

						m_vPixels[i, j] = Temp;
					}
				}
			}

			return m_vPixels;
		}

		/// <summary>
		/// Reads register 0x0B: bit 0 sets IsVideoOn and bit 1 sets IsLedOn.
		/// </summary>
		void RefreshVideoState()
		{
			ushort[] state = ReadInputRegisters(0x000b, 1);

			if ((state[0] & 1) == 1)
				IsVideoOn = true;
			else
				IsVideoOn = false;

			if ((state[0] & 2) == 2)
				IsLedOn = true;
			else
				IsLedOn = false;
		}
	}
}
