/*
 * Each method appends one folder level to the path from the method above it. A version path
 * therefore also creates the root and session folders, while the item and version folders are only
 * named here and are left for the caller to create.
 */
using System;
using System.IO;
using com.quadaro.commons;
using QuadaRoNetworkLibrary;

namespace BribeRo.commonutils
{
    /// <summary>
    /// The back end's folders: DataDirectory (a setting, taken from the program's folder when
    /// relative)/name/session id/item/version. The root and session folders are created when
    /// missing.
    /// </summary>
    public class DirectoryUtil
    {
        public static string GetTargetRoot(string name)
        {
            // Path.Combine drops the program folder when the setting is absolute, and it throws
            // when the setting is missing. The name "" gives the data folder itself, which is
            // where GeneralUtils keeps its last-run file.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApplicationSettings.getApplicationSetting("DataDirectory"), name);
            Directory.CreateDirectory(root);
            return root;
        }

        public static string getSessionDirectory(string name, int sessionID)
        {
            string directory = Path.Combine(GetTargetRoot(name), sessionID.ToString());
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static string getItemDirectory(string name, int sessionID, string itemName)
        {
            // Characters a Windows file name can't hold become '_', so the item "Alpha: Pro" maps
            // to the folder "Alpha_ Pro".
            return Path.Combine(getSessionDirectory(name, sessionID), GeneralUtils.CreateDecoratedPathNameEx(itemName));
        }

        public static string getVersionDirectory(string name, int sessionID, string itemName, string decoratedVersion)
        {
            return Path.Combine(getItemDirectory(name, sessionID, itemName), GeneralUtils.CreateDecoratedPathNameEx(decoratedVersion));
        }
    }
}
