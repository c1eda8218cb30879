/*
 * Keeps device data on drive D in the hidden folder .ScreenNotice, so bindings survive a system
 * drive that is restored on restart. Select runs before the config is loaded and points
 * AppConfig.DataDir at the folder, bringing over the config and state of the default data folder
 * when it has none yet; Complete runs after and marks the identity as saved and copies the program
 * beside the folder, where the updater installs, so auto start and updates use that copy. Any
 * failing step throws; without a ready fixed drive D storage is simply not active and the default
 * data folder is used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ScreenNotice
{
    static class PersistentStorage
    {
        /// <summary>
        /// Root of drive D; a writable static so the drive can be pointed elsewhere.
        /// </summary>
        internal static string Drive = @"D:\";
        internal static bool Active { get; private set; }
        /// <summary>
        /// The program's copy beside the data folder once Complete has placed it; null otherwise.
        /// </summary>
        internal static string InstalledExe { get; private set; }

        /// <summary>
        /// Uses the drive only when it is a ready fixed disk. A config.json or state.json the
        /// folder lacks is copied from the default data folder, so a PC that already ran the client
        /// keeps its identity and bindings.
        /// </summary>
        internal static void Select()
        {
            if (!Directory.Exists(Drive)) return;
            var disk = new DriveInfo(Drive);
            if (disk.DriveType != DriveType.Fixed || !disk.IsReady) return;
            var folder = Directory.CreateDirectory(Path.Combine(Drive, ".ScreenNotice"));
            folder.Attributes |= FileAttributes.Hidden;
            foreach (string name in new[] { "config.json", "state.json" })
            {
                string previous = Path.Combine(AppConfig.DataDir, name), kept = Path.Combine(folder.FullName, name);
                if (!File.Exists(kept) && File.Exists(previous)) File.Copy(previous, kept);
            }
            AppConfig.DataDir = folder.FullName;
            Active = true;
        }

        /// <summary>
        /// Writes identity.ready once state.json holds the identity, then copies exePath beside
        /// the folder as 屏幕通知.exe, the file AutoUpdater.RunHelper installs over, when it is not
        /// already running from there.
        /// </summary>
        internal static void Complete(string exePath)
        {
            if (!Active) return;
            string marker = Path.Combine(AppConfig.DataDir, "identity.ready");
            if (File.Exists(Path.Combine(AppConfig.DataDir, "state.json")) && !File.Exists(marker))
                File.WriteAllText(marker, "");
            string installed = Path.Combine(Path.GetDirectoryName(AppConfig.DataDir), "屏幕通知.exe");
            if (!string.Equals(Path.GetFullPath(exePath), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                File.Copy(exePath, installed, true);
            InstalledExe = installed;
        }

        /// <summary>
        /// Timetables are kept per server and device (App.SetupCourses); when the server moved
        /// from previousOrigin to publicOrigin, the old folder is moved to the new name unless
        /// one exists already.
        /// </summary>
        internal static void MigrateClassroom(string dataDir, string deviceId, string previousOrigin, string publicOrigin)
        {
            string from = Path.Combine(dataDir, "Timetables", TimetableId(previousOrigin, deviceId));
            string to = Path.Combine(dataDir, "Timetables", TimetableId(publicOrigin, deviceId));
            if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to);
        }

        static string TimetableId(string server, string deviceId)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(server.TrimEnd('/') + "|" + deviceId))).Replace("-", "").Substring(0, 20);
        }
    }
}
