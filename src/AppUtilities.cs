/*
 * Keeps string settings in a per-port file under the common application data folder, and trims the
 * process's memory on request. GetPersistedValue and SetPersistedValue both go through
 * GetPersistedTable. It builds the file path from GetPersistenceDirectory, checks the SOAP
 * document with IsPersistedTableDocument, and only then deserializes it into a Hashtable.
 * SetPersistedValue changes one key and writes the whole table back over the file. RefreshMemory
 * runs a garbage collection and a working-set trim at most once per ten seconds, guarded by a
 * process-local mutex and the shared savedDate timestamp.
 */
using System;
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Com.HP.App.HPToolkit.HPStreams;
using System.Collections;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using HPServiceCommunicator;

using System.Configuration.Install;
using System.ServiceProcess;

using System.Xml;
using System.Xml.Serialization;

using System.Security.Principal;
using System.Security.AccessControl;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;

namespace CyvoNex
{
    public class AppUtilities
    {
        /// <summary>
        /// Debug level used for persistence messages.
        /// </summary>
        private const int HPDebugConstant = 1;

        /// <summary>
        /// Debug level used for memory management messages.
        /// </summary>
        private const int DebugConstant = 3;

        #region Utility methods
        /// <summary>
        /// Gets the persisted value for the given key (independant of printer).
        /// </summary>
        /// <param name="key">The key to use to retreive the data with.</param>
        /// <returns>The data for the given key.</returns>
        public static string GetPersistedValue(string portName, string key)
        {
            // Nothing is cached, so every lookup reopens, revalidates and deserializes the whole
            // file.
            Hashtable dictionary = GetPersistedTable(portName);
            if ((dictionary != null) && (dictionary.ContainsKey(key)))
            {
                return (string)dictionary[key];
            }

            // Null covers a key that was never set, a key stored with a null value, and a table
            // that could not be read because of an I/O error.
            return null;
        }

        /// <summary>
        /// Gets the persisted table.
        /// </summary>
        /// <returns>A dictionary containing the persisted data.</returns>
        private static Hashtable GetPersistedTable(string portName)
        {
            IFormatter formatter = new SoapFormatter();
            System.IO.Stream stream = null;

            // Starting from an empty table means a missing file, a rejected document or a
            // deserialization failure all give an empty table rather than null.
            Hashtable table = new Hashtable();
            try
            {
                // Get the commone application data directory
                StringBuilder path = GetPersistenceDirectory();
                if (portName == null)
                {
                    // With no port name, every caller shares the single file CyvoNex_Storage.bin.
                    path.Append(Path.DirectorySeparatorChar + "CyvoNex_Storage.bin");
                }
                else
                {
                    // Dots become underscores, so port name "a.b" maps to CyvoNex_a_b_Storage.bin
                    // and "USB001" to CyvoNex_USB001_Storage.bin.
                    path.Append(Path.DirectorySeparatorChar + "CyvoNex_" + portName.Replace('.', '_') + "_Storage.bin");
                }

                if (File.Exists(path.ToString()))
                {
                    // Access rights on the file are reset before every read, whether or not its
                    // content later passes the check.
                    HPDebug.OSUtils.SetEveryoneFullAccessFileSecurity(path.ToString());
                    // Open the dictionary
                    stream = new System.IO.FileStream(path.ToString(), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    if ((stream != null) && (stream.CanRead))
                    {
                        if (IsPersistedTableDocument(stream))
                        {
                            // The check reads the stream through to the end. XmlReader.Create
                            // leaves the stream open by default, so rewinding lets the formatter
                            // read the same document from the start.
                            stream.Position = 0;
                            table = (Hashtable)formatter.Deserialize(stream);
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine("Persistance Deserialization Error: {0}", HPDebugConstant, "unexpected content in " + path.ToString());
                        }
                    }
                }
            }
            catch (SerializationException se)
            {
                HPDebug.DebugOutput.WriteLine("Persistance Deserialization Error: {0}", HPDebugConstant, se.Message);
            }
            catch (IOException ioe)
            {
                // The file is there but could not be read (locked, for one): no table to write over.
                HPDebug.DebugOutput.WriteLine("Persistance Error: {0}", HPDebugConstant, ioe.Message);
                table = null;
            }
            catch (Exception e)
            {
                // Malformed XML found during the check raises XmlException, which lands here and
                // leaves the empty table as the result.
                HPDebug.DebugOutput.WriteLine("Persistance Error: {0}", HPDebugConstant, e.Message);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return table;
        }

        /// <summary>
        /// Checks that a persisted settings document only describes the table and its entries.
        /// </summary>
        /// <param name="stream">The opened settings file.</param>
        /// <returns>True if the document refers to no CLR type other than the table.</returns>
        private static bool IsPersistedTableDocument(System.IO.Stream stream)
        {
            // This is the prefix shared by the namespaces the SOAP formatter uses to name CLR
            // types and assemblies.
            const string clrNamespace = "http://schemas.microsoft.com/clr/";
            using (XmlReader reader = XmlReader.Create(stream))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    // An element in any CLR namespace ends the check unless it is exactly the
                    // System.Collections Hashtable. Elements in other namespaces pass.
                    if (reader.NamespaceURI.StartsWith(clrNamespace, StringComparison.OrdinalIgnoreCase) &&
                        !(reader.NamespaceURI == clrNamespace + "ns/System.Collections" && reader.LocalName == "Hashtable"))
                    {
                        return false;
                    }

                    // Attribute values shaped like prefix:name, such as a type reference
                    // a1:SomeType, are resolved through their prefix. One that maps into a CLR
                    // namespace rejects the document. A value with no colon, or a colon at index
                    // 0, is not looked up.
                    while (reader.MoveToNextAttribute())
                    {
                        string value = reader.Value.Trim();
                        int colon = value.IndexOf(':');
                        if (colon > 0)
                        {
                            string ns = reader.LookupNamespace(value.Substring(0, colon));
                            if ((ns != null) && ns.StartsWith(clrNamespace, StringComparison.OrdinalIgnoreCase))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            // This is reached only when every element and every prefixed attribute value has
            // passed.
            return true;
        }

        /// <summary>
        /// Sets the given key and value.
        /// </summary>
        /// <param name="key">The key to set.</param>
        /// <param name="value">The value for the key.</param>
        public static void SetPersistedValue(string portName, string key, string value)
        {
            IFormatter formatter = new SoapFormatter();
            System.IO.Stream stream = null;

            // This is a read-modify-write: the whole table is read, one key changed and the whole
            // file rewritten, with no lock held between the read and the write.
            Hashtable table = GetPersistedTable(portName);
            // An empty table, from a missing, rejected or undeserializable file, still goes on to
            // the write, so the new file then holds only this key.
            if (table == null)
            {
                return;
            }

            // Assigning through the indexer adds the key or replaces its value; a null value is
            // stored as an entry too.
            table[key] = value;

            try
            {
                // Get the commone application data directory
                StringBuilder path = GetPersistenceDirectory();
                if (portName == null)
                {
                    path.Append(Path.DirectorySeparatorChar + "CyvoNex_Storage.bin");
                }
                else
                {
                    path.Append(Path.DirectorySeparatorChar + "CyvoNex_" + portName.Replace('.', '_') + "_Storage.bin");
                }
                HPDebug.OSUtils.SetEveryoneFullAccessFileSecurity(path.ToString());
                // Open the dictionary
                stream = new System.IO.FileStream(path.ToString(), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                if (stream != null)
                {
                    // FileMode.Create has already truncated the file, so a failure during
                    // Serialize leaves it empty or partly written.
                    formatter.Serialize(stream, table);
                }
            }
            catch (SerializationException se)
            {
                HPDebug.DebugOutput.WriteLine("Persistance Serialization Error: " + se.Message, HPDebugConstant);
            }
            catch (Exception e)
            {
                HPDebug.DebugOutput.WriteLine("Persistance Error: " + e.Message, HPDebugConstant);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Gets the directory used for the persisted settings.
        /// </summary>
        /// <returns>The settings directory path.</returns>
        private static StringBuilder GetPersistenceDirectory()
        {
            // The result is CommonApplicationData, a fixed folder, the AppName preference, then
            // Settings. It is returned as a StringBuilder so callers can append the file name.
            StringBuilder path = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string appName = (string)HPTools.Preferences.GetValue("AppName");
            if (appName == null)
            {
                // With no AppName preference the segment is empty, and the path gets two
                // separators in a row before Settings.
                appName = string.Empty;
            }
            path.Append(Path.DirectorySeparatorChar + "MellaDor");

            if (Directory.Exists(path.ToString()) == false)
            {
                // When the fixed base folder is absent, only the full Settings path is passed to
                // the access-rights call, not the folders above it.
                path.Append(Path.DirectorySeparatorChar + appName + Path.DirectorySeparatorChar + "Settings");
                HPDebug.OSUtils.SetEveryoneFullAccessDirectorySecurity(path.ToString());
            }
            else
            {
                // Otherwise each missing level, first the app folder and then Settings, gets its
                // own access-rights call.
                path.Append(Path.DirectorySeparatorChar + appName);
                if (!System.IO.Directory.Exists(path.ToString()))
                {
                    HPDebug.OSUtils.SetEveryoneFullAccessDirectorySecurity(path.ToString());
                }
                path.Append(Path.DirectorySeparatorChar + "Settings");
                if (!System.IO.Directory.Exists(path.ToString()))
                {
                    HPDebug.OSUtils.SetEveryoneFullAccessDirectorySecurity(path.ToString());
                }
            }

            return path;
        }
        #endregion

        #region Memory management and utilities

        [DllImport("kernel32.dll")]
        private static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        /// <summary>
        /// This is set when the type is initialized, so a call within ten seconds of first use is
        /// skipped. Being public, other code can also move it.
        /// </summary>
        public static DateTime savedDate = DateTime.Now;

        /// <summary>
        /// An unnamed mutex, so it serializes RefreshMemory calls within this process only.
        /// </summary>
        private static Mutex mutex = new Mutex();

        /// <summary>
        /// Performs a garbage collection and uses the SetProcessWorkingSetSize if running on Windows NT
        /// to reduce the working set of the service.
        /// </summary>
        public static void RefreshMemory()
        {
            bool timeForRefresh = false;
            
            HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory Called.", DebugConstant);
            try
            {
                mutex.WaitOne();

                DateTime timeRequested = DateTime.Now;
                // Example: if the last refresh was at t=0, a request at t=8 s is skipped and
                // savedDate stays put. A request at t=11 s then runs and becomes the new mark.
                if (timeRequested.Subtract(savedDate).TotalSeconds > 10)
                {
                    timeForRefresh = true;
                    savedDate = timeRequested;
                }

                // Only execute memory refresh if greater than 10 seconds between requests.
                if (timeForRefresh)
                {
                    HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory Executed at Time: {0}.", DebugConstant,
                        DateTime.Now.TimeOfDay.ToString());
                    try
                    {
                        int minWorkingSet;
                        int maxWorkingSet;

                        // The preferences must hold IntPtr values. Any other type throws
                        // InvalidCastException before the collection, which is caught below, and
                        // savedDate has already advanced, so there is no retry for ten seconds.
                        minWorkingSet = ((IntPtr)HPTools.Preferences.GetValue("MinWorkingSet")).ToInt32();

                        maxWorkingSet = ((IntPtr)HPTools.Preferences.GetValue("MaxWorkingSet")).ToInt32();

                        // Collecting and running finalizers first releases what can be released
                        // before the working set is trimmed.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            // Set working set...
                            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, minWorkingSet, maxWorkingSet);
                            // GetTotalMemory(true) forces one more collection after the trim. Its
                            // return value is unused, as is the result of
                            // SetProcessWorkingSetSize.
                            GC.GetTotalMemory(true);
                        }
                    }
                    catch (Exception e)
                    {
                        HPDebug.DebugOutput.WriteLine("AppUtilities.RefreshMemory(): {0}", DebugConstant, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory: " + e.Message, DebugConstant);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        #endregion
    }
}
