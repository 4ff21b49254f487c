// Small working replacement of the outside HPDebug library: leveled trace output (console or a
// log file), folder/file access for Everyone, and the account name of the world SID.
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace HPDebug
{
    public class DebugOutput
    {
        public const int DEBUG_MED_VERBOSE = 3;
        public const int DEBUG_MED_VERBOSE_IO = 4;
        public const int DEBUG_HIGH_VERBOSE_IO = 5;

        private static readonly object _writeLock = new object();
        private static int _debugLevel = 1;
        private static string _logFile;

        /// <summary>
        /// Lines up to debugLevel are written, to logFile, or to the console when it is null.
        /// </summary>
        public static void Configure(int debugLevel, string logFile)
        {
            _debugLevel = debugLevel;
            _logFile = logFile;
        }

        public static void WriteLine(string format, int level)
        {
            if (level > _debugLevel)
            {
                return;
            }

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + format;
            lock (_writeLock)
            {
                if (_logFile != null)
                {
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
        }

        public static void WriteLine(string format, int level, params object[] args)
        {
            if (level <= _debugLevel)
            {
                WriteLine(String.Format(format, args), level);
            }
        }
    }

    public class OSUtils
    {
        public static void SetEveryoneFullAccessFileSecurity(string path)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(EveryoneSid, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("OSUtils.SetEveryoneFullAccessFileSecurity({0}): {1}", 3, path, e.Message);
            }
        }

        /// <summary>
        /// Creates the folder when it is missing, then lets Everyone have full access to it.
        /// </summary>
        public static void SetEveryoneFullAccessDirectorySecurity(string path)
        {
            Directory.CreateDirectory(path);
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(EveryoneSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("OSUtils.SetEveryoneFullAccessDirectorySecurity({0}): {1}", 3, path, e.Message);
            }
        }

        private static SecurityIdentifier EveryoneSid
        {
            get
            {
                return new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            }
        }
    }

    public class SIDProcessor
    {
        /// <summary>
        /// The account name of S-1-1-0, or the SID itself where the platform can't translate it.
        /// </summary>
        public static string NameOfWorldSid
        {
            get
            {
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                try
                {
                    return sid.Translate(typeof(NTAccount)).Value;
                }
                catch (Exception)
                {
                    return sid.Value;
                }
            }
        }
    }
}
