/*
 * Describes one memory-mapped device variable as a Var XML element whose attributes fill the
 * backing fields below, with each Bitset child element added to the Bitsets list. Value is never
 * serialized; it holds a value set at runtime, and ToString renders it according to Format and
 * Size, appending Units when present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Xml.Serialization;
using NLog;

namespace Communication.Devices
{
  [XmlType(TypeName="Var")]
  public class Variable
  {
    /// <summary>
    /// When an attribute is absent, numeric fields stay zero and enum fields take their first
    /// member, such as RAM and Unsigned.
    /// </summary>
    private string name; private ushort address; private byte size; private Memory memory_type;
    private int array_size; private Endian endian; private Format format;
    private bool read_only; private decimal min_value; private decimal max_value; private decimal scale; private string units;
    private List<Bitset> bitsets; private object _value;

    [XmlAttribute("Name")]
    public string Name { get { return name; } set { name = value; } }

    [XmlAttribute("Memory")]
    public Memory MemoryType { get { return memory_type; } set { memory_type = value; } }

    [XmlAttribute("Address")]
    public ushort Address { get { return address; } set { address = value; } }

    [XmlAttribute("Size")]
    public byte Size { get { return size; } set { size = value; } }

    [XmlAttribute("Array")]
    public int ArraySize { get { return array_size; } set { array_size = value; } }

    [XmlAttribute("Endian")]
    public Endian EndianType { get { return endian; } set { endian = value; } }

    [XmlAttribute("Format")]
    public Format FormatType { get { return format; } set { format = value; } }

    [XmlAttribute("ReadOnly")]
    public bool ReadOnly { get { return read_only; } set { read_only = value; } }

    [XmlAttribute("Min")]
    public decimal Min { get { return min_value; } set { min_value = value; } }

    [XmlAttribute("Max")]
    public decimal Max { get { return max_value; } set { max_value = value; } }

    [XmlAttribute("Scale")]
    public decimal Scale { get { return scale; } set { scale = value; } }

    [XmlAttribute("Units")]
    public string Units { get { return units; } set { units = value; } }

    /// <summary>
    /// Bitset children sit directly inside Var, with no wrapping list element.
    /// </summary>
    [XmlElement("Bitset")]
    public List<Bitset> Bitsets { get { return bitsets; } set { bitsets = value; } }

    /// <summary>
    /// Excluded from XML; for Binary, ToString unboxes by Size, so a Size of 2 expects a boxed
    /// ushort.
    /// </summary>
    [XmlIgnore]
    public object Value { get { return _value; } set { _value = value; } }

    // methods
    public override string ToString()
    {
      // A value not yet set shows as N/A, before any format or units are applied.
      if (_value == null) { return "N/A"; }

      string txt = string.Empty; string format_string = "{0:D}";
      // String values are returned as they are, without units.
      if (format == Format.String) { return (string)_value; }
      if (format == Format.Binary)
      {
        // Sizes 3 and 4 share uint and 5 to 8 share long; larger sizes leave the text empty.
        if (size == 1) { txt = Convert.ToString((byte)_value, 2); }
        else if (size == 2) { txt = Convert.ToString((ushort)_value, 2); }
        else if (size <= 4) { txt = Convert.ToString((uint)_value, 2); }
        else if (size <= 8) { txt = Convert.ToString((long)_value, 2); }
      }
      else
      {
        if (format == Format.Float) { format_string = "{0:F4}"; }
        else if (format == Format.Double) { format_string = "{0:F8}"; }
        else if (format == Format.Unsigned || format == Format.Signed) { format_string = "{0:D}"; }
        else if (format == Format.Hexadecimal) { format_string = "{0:X" + (this.size * 2).ToString() + "}"; }
        txt = string.Format(format_string, _value);
      }
      // A single space separates value and units, giving for example 12.5000 V for a Float.
      if (!string.IsNullOrEmpty(units) && !string.IsNullOrWhiteSpace(units)) { txt += " " + units; }
      return txt;
    }


    // enumerated values
    [Serializable]
    public enum Endian { Big, Little };
    [Serializable]
    public enum Memory { RAM, EEPROM, FLASH, IR, HR, CR, DR};
    [Serializable]
    public enum Format { Unsigned, Signed, Hexadecimal, Binary, Float, Double, String, Boolean }
    
    // structures
    [XmlType(TypeName = "Bitset")]
    public struct Bitset
    {
      /// <summary>
      /// Being a struct, items read from Bitsets are copies, so a change must be written back into
      /// the list to persist.
      /// </summary>
      private string name;
      private long mask;
      private BitFormat format;
      private decimal scale;
      private string units;

      [XmlAttribute("Name")]
      public string Name { get { return name; } set { name = value; } }

      [XmlIgnore]
      public long Mask { get { return mask; } set { mask = value; } }

      /// <summary>
      /// The mask as MapUtils.LoadMemoryMap reads it, a list of its bit numbers: 0x1D is "0,2,3,4"
      /// and 0 is empty.
      /// </summary>
      [XmlAttribute("Mask")]
      public string MaskBits
      {
        get { long bits = mask; return string.Join(",", Enumerable.Range(0, 64).Where(b => ((bits >> b) & 1) != 0)); }
        set { mask = MapUtils.ParseMask(value); }
      }

      [XmlAttribute("Format")]
      public BitFormat FormatType { get { return format; } set { format = value; } }

      [XmlAttribute("Scale")]
      public decimal Scale { get { return scale; } set { scale = value; } }

      [XmlAttribute("Units")]
      public string Units { get { return units; } set { units = value; } }

      // enumerated values
      [Serializable]
      public enum BitFormat { Unsigned, Signed, Hexadecimal, Binary };
    }
  }
}
