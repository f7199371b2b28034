using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.quadaro.commons;
using BribeRo.commonutils;
using QuadaRoNetworkLibrary.EasyLanguage;

namespace QuadaRoNetworkLibrary
{
    public class GeneralUtils
    {
        private const string STR_LastRunFile = "LastRun.txt";
        private const string KEY_ELVersion = "ELVersion";
        private const string KEY_SNVersion = "SNVersion";
        private static object lastRunLock = new object();

        /// <summary>
        /// The platform's install folder, the one holding MyWork: the InstallDirectory setting,
        /// taken from the program's folder when relative.
        /// </summary>
        public static string GetInstallDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApplicationSettings.getApplicationSetting("InstallDirectory"));
        }

        /// <summary>
        /// The name with each character that a Windows file name can't hold replaced by '_'; spaces
        /// and parentheses stay, so "Alpha ( Version 2 )" is unchanged.
        /// </summary>
        public static string CreateDecoratedPathNameEx(string name)
        {
            char[] invalid = "<>:\"/\\|?*".ToCharArray();
            char[] result = name.Select(c => (c < 32 || invalid.Contains(c)) ? '_' : c).ToArray();
            return new string(result);
        }

        public static void CollectGarbage()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static void SetELVersionLastRun()
        {
            SetLastRun(KEY_ELVersion, Interop.GetELVersion());
        }

        /// <summary>
        /// True when the platform's EL version differs from the one stored at the last run, or
        /// when no run was stored.
        /// </summary>
        public static bool HasELVersionChanged()
        {
            return GetLastRun(KEY_ELVersion) != Interop.GetELVersion();
        }

        public static void SetSNVersionLastRun(int version)
        {
            SetLastRun(KEY_SNVersion, version.ToString());
        }

        public static bool HasSNVersionChanged(int version)
        {
            return GetLastRun(KEY_SNVersion) != version.ToString();
        }

        /// <summary>
        /// The last run's values stand one a line as key=value in a small file in the data folder.
        /// </summary>
        private static string LastRunPath
        {
            get { return Path.Combine(DirectoryUtil.GetTargetRoot(""), STR_LastRunFile); }
        }

        private static Dictionary<string, string> ReadLastRun()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (File.Exists(LastRunPath))
            {
                foreach (string line in File.ReadAllLines(LastRunPath))
                {
                    int index = line.IndexOf('=');
                    if (index > 0)
                    {
                        values[line.Substring(0, index)] = line.Substring(index + 1);
                    }
                }
            }
            return values;
        }

        private static string GetLastRun(string key)
        {
            lock (lastRunLock)
            {
                string value;
                return ReadLastRun().TryGetValue(key, out value) ? value : null;
            }
        }

        private static void SetLastRun(string key, string value)
        {
            lock (lastRunLock)
            {
                Dictionary<string, string> values = ReadLastRun();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(LastRunPath));
                File.WriteAllLines(LastRunPath, values.Select(p => p.Key + "=" + p.Value).ToArray());
            }
        }
    }
}
