using System.Xml;
using System.Xml.Serialization;

namespace CyvoNex
{
    #region list XML class definition
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class DriverList
    {
        [XmlElement("Model")]
        public DriverListModel[] Model;
        public DriverList()
        {
        }
    }

    public class DriverListModel
    {
        [XmlElement("Driver")]
        public string[] Driver;
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string inherits;
        [XmlAttribute]
        public string connectionType;
        [XmlAttribute]
        public string partNumber;
        public DriverListModel()
        {
        } 
    }
    #endregion
}
