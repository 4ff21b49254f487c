using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Specialized;

namespace CyvoNex
{
    /// <summary>
    /// This class is responsible for loading list of Models. It iterates through the 
    /// directories passed to it and loads the XML (drivers.xml) file to populates a 
    /// list driver and models.
    /// </summary>
    public class ModelFinder : NameObjectCollectionBase
    {
        /// <summary>
        /// Driver List file name.
        /// </summary>
        protected readonly string DriverListFile = "\\DriverList.xml";

        /// <summary>
        /// Reference to type representing driverlist.xml
        /// </summary>
        protected Type _dynXmlType;

        /// <summary>
        /// Driver file name
        /// </summary>
        protected string _xmlFileName;
        
        #region Properties & Indexer

        /// <summary>
        /// Indexer for the collection. Gets any object using its key.
        /// </summary>
        public DriverListModel this[String key]
        {
            // Unknown driver names return null. NameObjectCollectionBase compares keys
            // case-insensitively by default.
            get
            {
                return (DriverListModel)this.BaseGet(key);
            }
        }
        #endregion

        #region Microsoft's calling methods
        /// <summary>
        /// New methode for Microsoft's CDM architecture
        /// </summary>
        /// <param name="basePath">Base path for LJ7VendorDriver</param>
        /// <returns></returns>
        public int LoadModels(string basePath)
        {
            // Returns the number of DriverList.xml files read, not the number of models. Only
            // immediate subdirectories are searched, and a missing base path gives 0.
            int count = 0;
            DirectoryInfo baseDirectory = new DirectoryInfo(basePath);

            if (baseDirectory.Exists)
            {
                string[] subDirectories = Directory.GetDirectories(basePath);

                FileInfo file;
                DriverList driverList;

                foreach (string subDirectory in subDirectories)
                {
                    // DriverListFile starts with a backslash, giving base\Sub\DriverList.xml.
                    file = new FileInfo(subDirectory + DriverListFile);

                    // A file that fails to deserialize throws out of this loop. Entries from files
                    // read before it stay in the collection.
                    if (file.Exists)
                    {
                        // Read XML file and Deserialize.
                        driverList = GetDriverListXmlObject(file);
                        AddDriverListToMasterList(driverList);
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Loads DriverList.xml contents in DriverList object
        /// and returns it.
        /// </summary>
        /// <param name="driverListFile"></param>
        /// <returns></returns>
        protected DriverList GetDriverListXmlObject(FileInfo driverListFile)
        {
            using (FileStream driverListStream = new FileStream(driverListFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    Type driverListType = typeof(DriverList);
                    XmlSerializer serializer = new XmlSerializer(driverListType);
                    // Failures are logged and rethrown to LoadModels.
                    return (DriverList)serializer.Deserialize(driverListStream);
                }
                catch (Exception ex)
                {
                    HPDebug.DebugOutput.WriteLine("ModelFinder.LoadDriverList: exception: {0}", 1, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// This function takes the driver list model objects embedded in the driver list
        /// XML file and populates a master list of driver names and associated drivers
        /// that belong to this group.
        /// </summary>
        /// <param name="driverList">XML object list</param>
        protected void AddDriverListToMasterList(DriverList driverList)
        {
            DriverListModel[] driverModelArry = driverList.Model;
            string[] driverNamesList;

            // A file with no Model elements, or a model with no Driver elements, adds nothing.
            if (driverModelArry == null)
            {
                return;
            }

            foreach (DriverListModel driverModel in driverModelArry)
            {
                driverNamesList = driverModel.Driver;
                if (driverNamesList == null)
                {
                    continue;
                }
                foreach (string driverName in driverNamesList)
                {
                    // BaseSet replaces an existing entry, so a driver listed under several models,
                    // in one file or across files, ends up mapped to the last one read.
                    this.BaseSet(driverName, driverModel);
                }
            }
        } 
        #endregion
    }
}
