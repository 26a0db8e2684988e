/*
 * Describes a controller's memory in a shape that XmlSerializer reads from and writes to XML: a
 * Map root holds platform, version and description attributes plus RAM, EEPROM, FLASH and Vars
 * child elements. Each value sits in a private field behind a plain property, so a loaded map
 * exposes what the XML held. The one exception is the EEPROM memory location, which is derived
 * from the EEPROM type each time it is read.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Communication.Devices
{
    //** Class used to map the device memory based on a XML format containing the definition of blocks
    //according with a selected platform
    [XmlRoot("Map")]
    public class MemoryMap
    {
        [XmlAttribute("Platform")]
        public string PlatformName {
            get { return platform; }
            set { platform = value; }
        }

        [XmlAttribute("MapVersion")]
        public string MapVersion {
            get { return this.map_version; }
            set { map_version = value; }
        }

        [XmlAttribute("Description")]
        public string Description {
            get { return description; }
            set { description = value; }
        }

        [XmlElement("RAM")]
        public RamParameters RAM {
            get { return ram; }
            set { ram = value; }
        }

        [XmlElement("EEPROM")]
        public EepromParameters EEPROM {
            get { return eeprom; }
            set { eeprom = value; }
        }

        [XmlElement("FLASH")]
        public FlashParameters FLASH {
            get { return flash; }
            set { flash = value; }
        }

        /// <summary>
        /// Vars is written as one Vars wrapper element whose children are each a Var element.
        /// </summary>
        [XmlArray("Vars"), XmlArrayItem("Var")]
        public List<Variable> Vars {
            get { return variables; }
            set { variables = value; }
        }

        string platform;
        string map_version;
        string description;
        RamParameters ram;
        EepromParameters eeprom;
        FlashParameters flash;
        List<Variable> variables;
    }

    [XmlType (TypeName = "RAM")]
    public class RamParameters 
    {

        [XmlAttribute("Size")]
        public int Size {
            get { return this.size; }
            set { this.size = value; }
        }

        [XmlAttribute("ReadMaxSize")]
        public int ReadMaxSize {
            get { return this.read_max_size; }
            set { this.read_max_size = value; }
        }

        [XmlAttribute("WriteMaxSize")]
        public int WriteMaxSize {
            get { return this.write_max_size; }
            set { this.write_max_size = value; }
        }

        int size;
        int read_max_size;
        int write_max_size;

    }

    [XmlType(TypeName = "EEPROM")]
    public class EepromParameters 
    {
        [XmlAttribute("Size")]
        public int Size {
            get { return this.size; }
            set { this.size = value; }
        }

        [XmlAttribute("ReadMaxSize")]
        public int ReadMaxSize {
            get { return this.read_max_size; }
            set { this.read_max_size = value; }
        }

        [XmlAttribute("WriteMaxSize")]
        public int WriteMaxSize {
            get { return this.write_max_size; }
            set { this.write_max_size = value; }
        }

        /// <summary>
        /// Type defaults to Real, its first member, so an EEPROM element with no Type attribute
        /// counts as real, which also fixes Location to EEPROM.
        /// </summary>
        [XmlAttribute("Type")]
        public Type EepromType {
            get { return this.type; }
            set { this.type = value; }
        }

        [XmlAttribute("VirtualizationAccessMethod")]
        public VirtualizationAccessMethod VirtualEepromAccess {
            get { return this.virtual_eeprom_access; }
            set { this.virtual_eeprom_access = value; }
        }

        [XmlAttribute("Memory")]
        public MemoryLocation Location {
            // A real EEPROM always reports EEPROM, whatever Memory attribute was read, and only a
            // virtual one returns the stored value. XmlSerializer calls this getter when writing,
            // so a real map always saves Memory="EEPROM". For example, Type="Real" Memory="RAM"
            // loads with Location EEPROM.
            get {
                if (this.type != Type.Real) {
                    return this.location;
                }
                else {
                    return MemoryLocation.EEPROM;
                }
            }
            // The value is stored even for a real EEPROM, so switching Type to Virtual later
            // exposes whatever was last assigned (RAM if nothing was).
            set {
                this.location = value;
            }
        }

        /// <summary>
        /// XmlElement on a list puts each Region directly under EEPROM with no wrapper element,
        /// unlike Vars.
        /// </summary>
        [XmlElement("Region")]
        public List<Region> Regions {
            get { return this.regions; }
            set { regions = value; }
        }

        /// <summary>
        /// Region is a value type, so an entry read from Regions is a copy; to change one, assign a
        /// modified Region back into the list.
        /// </summary>
        [XmlType("Region")]
        public struct Region
        {
            [XmlAttribute("Address")]
            public int Address {
                get { return this.address; }
                set { this.address = value; }
            }

            [XmlAttribute("Size")]
            public int Size {
                get { return this.size; }
                set { this.size = value; }
            }

            int address;
            int size;
        }

        /// <summary>
        /// Enum attributes are matched by member name, so XML values must be spelled exactly as the
        /// members are, or XmlSerializer throws.
        /// </summary>
        [System.Serializable]
        public enum MemoryLocation
        {
            RAM,
            EEPROM,
            FLASH
        }

        [System.Serializable]
        public enum Type
        {
            Real,
            Virtual
        }

        [System.Serializable]
        public enum VirtualizationAccessMethod
        {
            NotApplied,
            RAM,
            EEPROM
        }

        int size;
        int read_max_size;
        int write_max_size;
        Type type;
        VirtualizationAccessMethod virtual_eeprom_access;
        MemoryLocation location;
        List<Region> regions;
    }
}
