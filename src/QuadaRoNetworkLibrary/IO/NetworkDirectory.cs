using System;
using System.Diagnostics;
using System.IO;

namespace QuadaRoNetworkLibrary.IO
{
    public class NetworkDirectory
    {
        /// <summary>
        /// Extracts each cabinet (.cab, in any case) among the files into the folder, keeping the
        /// cabinet's sub-folders, with cabextract; the other files are left alone.
        /// </summary>
        public static void ProcessCabFiles(FileInfo[] files, string directory)
        {
            foreach (FileInfo file in files)
            {
                if (!file.Extension.Equals(".cab", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ProcessStartInfo info = new ProcessStartInfo("cabextract", "-q -d \"" + directory + "\" \"" + file.FullName + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new IOException("Could not extract " + file.FullName + ": " + error);
                    }
                }
            }
        }
    }
}
