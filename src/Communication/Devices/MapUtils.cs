/*
 * Turns an XML memory-map file into a MemoryMap object, and writes one back out with
 * XmlSerializer. LoadMemoryMap first gathers every Map, RAM, EEPROM, FLASH and Var element as raw
 * strings, filling in text defaults for missing optional attributes. It then converts only the
 * first element of each section, checks the required values and wraps any conversion failure in an
 * ArgumentException that names the section and keeps the original as its inner exception. Sections
 * with no element come back as null in the result. ParseMask turns the bit list of a Bitset
 * element into an integer mask.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace Communication.Devices
{
    public static class MapUtils
    {
        public static MemoryMap LoadMemoryMap(String filename)
        {
            XDocument doc = XDocument.Load(filename);
            if (doc == null)
            {
                return null;
            }

            // Platform and MapVersion stay null when absent and are checked further down.
            // Description falls back to an empty string.
            List<Tuple<String, String, String>> header = (from map in doc.Descendants("Map")
                                                          select new Tuple<String, String, String>((String)map.Attribute("Platform"),
                                                                                                    (String)map.Attribute("MapVersion"),
                                                                                                    (String)map.Attribute("Description") ?? String.Empty)).ToList();

            // Optional window sizes default to the text "16", so they go through the same numeric
            // parse as values given in the file.
            List<Tuple<String, String, String>> ram = (doc.Descendants("RAM") != null) ?
                (from ram_node in doc.Descendants("RAM")
                 select new Tuple<String, String, String>((String)ram_node.Attribute("Size"),
                                                          (String)ram_node.Attribute("ReadMaxSize") ?? 16.ToString(),
                                                          (String)ram_node.Attribute("WriteMaxSize") ?? 16.ToString())).ToList() :
                null;

            // Each EEPROM entry keeps Size, both windows, Type, access method and memory location
            // as text, with Real, NotApplied and RAM as defaults. It also keeps the Address/Size
            // pairs of its direct Region children, in file order.
            List<Tuple<String, String, String, String, String, String, List<Tuple<String, String>>>> eeprom = (doc.Descendants("EEPROM") != null) ?
                (from eeprom_node in doc.Descendants("EEPROM")
                 select new Tuple<String, String, String, String, String, String, List<Tuple<String, String>>>((String)eeprom_node.Attribute("Size"),
                                                                                                                 (String)eeprom_node.Attribute("ReadMaxSize") ?? 16.ToString(),
                                                                                                                 (String)eeprom_node.Attribute("WriteMaxSize") ?? 16.ToString(),
                                                                                                                 (String)eeprom_node.Attribute("Type") ?? EepromParameters.Type.Real.ToString(),
                                                                                                                 (String)eeprom_node.Attribute("VirtualizationAccessMethod") ?? EepromParameters.VirtualizationAccessMethod.NotApplied.ToString(),
                                                                                                                 (String)eeprom_node.Attribute("Memory") ?? EepromParameters.MemoryLocation.RAM.ToString(),
                                                                                                                 (eeprom_node.Elements("Region") != null) ?
                                                                                                                 (from region in eeprom_node.Elements("Region")
                                                                                                                  select new Tuple<String, String>((String)region.Attribute("Address"),
                                                                                                                                                   (String)region.Attribute("Size"))).ToList() :
                                                                                                                                                   null)).ToList() :
                null;

            List<Tuple<String>> flash = (doc.Descendants("FLASH") != null) ?
                (from flash_node in doc.Descendants("FLASH")
                 select new Tuple<String>((String)flash_node.Attribute("Size"))).ToList() :
                null;

            // Var elements are taken from anywhere in the document. Missing optional attributes
            // get text defaults: array size 0, Big endian, Unsigned, not read-only, Min and Max at
            // the ends of the decimal range, scale 1 and no units. Memory, Address and Size have
            // no default and stay null when absent.
            var vars =
                (doc.Descendants("Vars") != null) ?
                (from var in doc.Descendants("Var")
                 select new
                 {
                     // Each Bitset child keeps its name and mask text, a format (Unsigned by
                     // default), a scale (1 by default) and units (empty by default).
                     Name = (String)var.Attribute("Name"),
                     MemType = (String)var.Attribute("Memory"),
                     MemAddress = (String)var.Attribute("Address"),
                     Size = (String)var.Attribute("Size"),
                     Array = (String)var.Attribute("Array") ?? 0.ToString(),
                     Endian = (String)var.Attribute("Endian") ?? Variable.Endian.Big.ToString(),
                     Format = (String)var.Attribute("Format") ?? Variable.Format.Unsigned.ToString(),
                     ReadOnly = (String)var.Attribute("ReadOnly") ?? false.ToString(),
                     Min = (String)var.Attribute("Min") ?? decimal.MinValue.ToString(),
                     Max = (String)var.Attribute("Max") ?? decimal.MaxValue.ToString(),
                     Scale = (String)var.Attribute("Scale") ?? decimal.One.ToString(),
                     Units = (String)var.Attribute("Units") ?? String.Empty,
                     Bitset = (var.Elements("Bitset") != null) ?
                              (from flag in var.Elements("Bitset")
                               select new Tuple<String, String, String, String, String>((String)flag.Attribute("Name"),
                                                                                        (String)flag.Attribute("Mask"),
                                                                                        (String)flag.Attribute("Format") ?? Variable.Bitset.BitFormat.Unsigned.ToString(),
                                                                                        (String)flag.Attribute("Scale") ?? decimal.One.ToString(),
                                                                                        (String)flag.Attribute("Units") ?? String.Empty)).ToList() :
                                                                                        null
                 }).ToList() :
                null;

            // Only the first Map element's values are used. Platform name and map version are the
            // only required header values.
            if (String.IsNullOrEmpty(header[0].Item1))
            {
                throw new ArgumentNullException("Platform name is not specified");
            }

            if (String.IsNullOrEmpty(header[0].Item2))
            {
                throw new ArgumentNullException("Map version is not specified");
            }

            RamParameters r = null;
            // Only the first RAM element counts, and its Size must be present. With no window
            // attributes, both windows are parsed from the default 16.
            if ((ram != null) && (ram.Count() != 0))
            {
                if (String.IsNullOrEmpty(ram[0].Item1))
                {
                    throw new ArgumentNullException("RAM size is not specified");
                }
                Int32 size = 0;
                Int32 read_window = 0;
                Int32 write_window = 0;
                try
                {
                    // All three numbers share one try block, so the first bad value aborts the
                    // section and the later ones are not tried.
                    size = NumericUtils.Parse<int>(ram[0].Item1);
                    read_window = NumericUtils.Parse<int>(ram[0].Item2);
                    write_window = NumericUtils.Parse<int>(ram[0].Item3);
                }
                catch (Exception inner)
                {
                    throw new ArgumentException("RAM section has some invalid parameter(s)", inner);
                }

                r = new RamParameters()
                {
                    Size = size,
                    ReadMaxSize = read_window,
                    WriteMaxSize = write_window
                };
            }


            EepromParameters e = null;
            if ((eeprom != null) && (eeprom.Count() != 0))
            {
                if (String.IsNullOrEmpty(eeprom[0].Item1))
                {
                    throw new ArgumentNullException("EEPROM size is not specified");
                }
                Int32 size = 0;
                Int32 read_window = 0;
                Int32 write_window = 0;
                // These starting values are always replaced by the parses below, or else a failure
                // throws before they are read.
                EepromParameters.Type? type = EepromParameters.Type.Real;
                EepromParameters.VirtualizationAccessMethod? virt_access = EepromParameters.VirtualizationAccessMethod.NotApplied;
                EepromParameters.MemoryLocation? location = EepromParameters.MemoryLocation.RAM;

                try
                {
                    size = NumericUtils.Parse<int>(eeprom[0].Item1);
                    read_window = NumericUtils.Parse<int>(eeprom[0].Item2);
                    write_window = NumericUtils.Parse<int>(eeprom[0].Item3);
                    type = EnumUtils.Parse<EepromParameters.Type>(eeprom[0].Item4);
                    virt_access = EnumUtils.Parse<EepromParameters.VirtualizationAccessMethod>(eeprom[0].Item5);
                    location = EnumUtils.Parse<EepromParameters.MemoryLocation>(eeprom[0].Item6);
                }
                catch (Exception inner)
                {
                    throw new ArgumentException("EEPROM section has some invalid parameter(s)", inner);
                }

                e = new EepromParameters()
                {
                    Size = size,
                    ReadMaxSize = read_window,
                    WriteMaxSize = write_window,
                    EepromType = type.Value,
                    VirtualEepromAccess = virt_access.Value,
                    Location = location.Value,
                    Regions = new List<EepromParameters.Region>()
                };
                // A Virtual EEPROM accessed through RAM must list at least one Region. Every other
                // combination accepts an empty region list.
                if ((e.EepromType == EepromParameters.Type.Virtual) &&
                    (e.VirtualEepromAccess == EepromParameters.VirtualizationAccessMethod.RAM) &&
                    (eeprom[0].Item7.Count() == 0))
                {
                    throw new ArgumentNullException("Virtual EEPROM mapping regions are not specified");
                }
                // Each region needs a parsable address and size. A bad one stops the whole load
                // instead of being skipped.
                foreach (Tuple<String, String> region in eeprom[0].Item7)
                {
                    Int32 addr = 0;
                    Int32 reg_size = 0;

                    try
                    {
                        addr = NumericUtils.Parse<int>(region.Item1);
                        reg_size = NumericUtils.Parse<int>(region.Item2);
                    }
                    catch (Exception inner)
                    {
                        throw new ArgumentException("Virtual EEPROM mapping region has some invalid parameter(s)", inner);
                    }

                    EepromParameters.Region mapping_region = new EepromParameters.Region()
                    {
                        Address = addr,
                        Size = reg_size
                    };

                    e.Regions.Add(mapping_region);
                }
            }

            FlashParameters f = null;
            if ((flash != null) && (flash.Count() != 0))
            {
                if (String.IsNullOrEmpty(flash[0].Item1))
                {
                    throw new ArgumentNullException("FLASH size is not specified");
                }
                Int32 size = 0;
                try
                {
                    size = NumericUtils.Parse<int>(flash[0].Item1);
                }
                catch (Exception inner)
                {
                    throw new ArgumentException("FLASH section has some invalid parameter(s)", inner);
                }

                f = new FlashParameters()
                {
                    Size = size
                };
            }

            List<Variable> v = null;
            // v stays null when the document has no Var element, so callers get null rather than
            // an empty list.
            if ((vars != null) && (vars.Count() != 0))
            {
                v = new List<Variable>();
                foreach (var variable in vars)
                {
                    // Names made only of white space are rejected as well as empty ones.
                    if (String.IsNullOrEmpty(variable.Name) || String.IsNullOrWhiteSpace(variable.Name))
                    {
                        throw new ArgumentNullException("Variable name is not set");
                    }
                    // Address must parse into a UInt16 and Size into a Byte. ReadOnly goes through
                    // Boolean.Parse, which accepts True or False in any letter case. Min, Max and
                    // Scale go through Decimal.Parse with the current culture, which is the same
                    // culture the defaults were written in.
                    UInt16 addr = 0;
                    Byte size = 0;
                    Variable.Memory? mem = Variable.Memory.EEPROM;
                    Int32 arr = 0;
                    Boolean ronly = false;
                    Variable.Format? format = Variable.Format.Unsigned;
                    Variable.Endian? endian = Variable.Endian.Big;
                    Decimal min = decimal.One;
                    Decimal max = decimal.One;
                    Decimal scale = decimal.One;

                    try
                    {
                        addr = NumericUtils.Parse<UInt16>(variable.MemAddress);
                        size = NumericUtils.Parse<Byte>(variable.Size);
                        mem = EnumUtils.Parse<Variable.Memory>(variable.MemType);
                        arr = NumericUtils.Parse<int>(variable.Array);
                        ronly = Boolean.Parse(variable.ReadOnly);
                        endian = EnumUtils.Parse<Variable.Endian>(variable.Endian);
                        format = EnumUtils.Parse<Variable.Format>(variable.Format);
                        min = Decimal.Parse(variable.Min);
                        max = Decimal.Parse(variable.Max);
                        scale = Decimal.Parse(variable.Scale);
                    }
                    catch (Exception inner)
                    {
                        throw new ArgumentException(String.Format("Variable {0} section has some invalid parameter(s)", variable.Name), inner);
                    }

                    Variable variable_item = new Variable()
                    {
                        Name = variable.Name,
                        Address = addr,
                        Size = size,
                        MemoryType = mem.Value,
                        EndianType = endian.Value,
                        FormatType = format.Value,
                        ArraySize = arr,
                        ReadOnly = ronly,
                        Min = min,
                        Max = max,
                        Scale = scale,
                        Units = variable.Units,
                        Bitsets = new List<Variable.Bitset>()
                    };
                    // Each Bitset needs a name that is not blank. Its mask text is expanded by
                    // ParseMask, and any failure there is reported with both the variable name and
                    // the flag name.
                    foreach (Tuple<String, String, String, String, String> bitset in variable.Bitset)
                    {
                        if (String.IsNullOrEmpty(bitset.Item1) || String.IsNullOrWhiteSpace(bitset.Item1))
                        {
                            throw new ArgumentNullException(String.Format("Variable {0}: flag name is not set", variable.Name));
                        }
                        Int32 mask = 0;
                        Variable.Bitset.BitFormat? bit_format = Variable.Bitset.BitFormat.Unsigned;
                        Decimal s = decimal.One;

                        try
                        {
                            bit_format = EnumUtils.Parse<Variable.Bitset.BitFormat>(bitset.Item3);
                            s = Decimal.Parse(bitset.Item4);

                            // ParseMask runs after format and scale, so a bad format is the error
                            // reported when both the format and the mask are wrong.
                            mask = ParseMask(bitset.Item2);
                        }
                        catch (Exception inner)
                        {
                            throw new ArgumentException(String.Format("Variable {0}: flag {1} has some invalid parameter(s)", variable.Name, bitset.Item1), inner);
                        }

                        Variable.Bitset bitset_item = new Variable.Bitset()
                        {
                            Name = bitset.Item1,
                            Mask = mask,
                            FormatType = bit_format.Value,
                            Scale = s,
                            Units = bitset.Item5
                        };
                        variable_item.Bitsets.Add(bitset_item);
                    }

                    // Variables and their bitsets keep the order they have in the file.
                    v.Add(variable_item);
                }
            }

            // Description is never null here because of its empty-string default, but RAM, EEPROM,
            // FLASH and Vars may be.
            return new MemoryMap()
            {
                PlatformName = header[0].Item1,
                MapVersion = header[0].Item2,
                Description = header[0].Item3,
                RAM = r,
                EEPROM = e,
                FLASH = f,
                Vars = v
            };
        }

        /// <summary>
        /// A Bitset mask from its list of bits and bit ranges: "0,2-4" is 0x1D, an empty list 0.
        /// </summary>
        internal static Int32 ParseMask(String bits)
        {
            // Entries are separated by commas, and empty entries, such as the middle of "1,,3",
            // are skipped.
            Int32 mask = 0;
            foreach (String msk in bits.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Int32 bit = 0;
                // A plain number sets one bit: "3" adds 1 << 3 = 8.
                if (Int32.TryParse(msk, out bit))
                {
                    mask |= (1 << bit);
                }
                else
                {
                    // Anything that is not a plain number must be exactly start-end. Input such as
                    // "1-2-3" or a word throws, and LoadMemoryMap wraps that error with the flag's
                    // name.
                    String[] start_end = msk.Split('-');
                    if (start_end.Length != 2)
                    {
                        throw new Exception("Wrong bit mask format");
                    }

                    Int32 start = Int32.Parse(start_end[0]);
                    Int32 end = Int32.Parse(start_end[1]);
                    // Both ends are included: "4-6" sets bits 4, 5 and 6, adding 16 + 32 + 64 =
                    // 112. A range whose start is above its end adds nothing.
                    for (Int32 b = start; b <= end; ++b)
                    {
                        mask |= (1 << b);
                    }
                }
            }
            return mask;
        }

        /// <summary>
        /// Serializes the whole map with XmlSerializer, creating the file or truncating an existing
        /// one. Any failure is rethrown as a plain Exception that carries only the original
        /// message. Once the stream is opened, it is closed in every case.
        /// </summary>
        public static Boolean SaveMemoryMap(String filename, MemoryMap map)
        {
            Boolean ret = false;
            FileStream f = null;
            try
            {
                XmlSerializer m = new XmlSerializer(typeof(MemoryMap));
                f = new FileStream(filename, FileMode.Create);
                m.Serialize(f, map);
                // true is set only after Serialize returns; any failure leaves through the rethrow
                // instead.
                ret = true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                if (f != null)
                {
                    f.Close();
                }
            }
            return ret;
        }
    }
}
