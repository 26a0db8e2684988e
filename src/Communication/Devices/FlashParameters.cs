/*
 * Maps the FLASH XML element and its Size attribute to a plain configuration object.
 */
using System.Xml.Serialization;

namespace Communication.Devices
{
  [XmlType(TypeName = "FLASH")]
  public class FlashParameters
  {
    private int size;
    [XmlAttribute("Size")]
    public int Size
    {
      get { return size; }
      set { size = value; }
    }

    public FlashParameters()
    {
    }
  }
}
