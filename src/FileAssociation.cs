/*
 * Picks a program to open a document type or https links and starts it through ShellExecuteEx.
 * Resolve tries the type's current default class when asked, then a fixed list of choices. Entries
 * with a dot are checked as registered classes, and the others as executable names under App
 * Paths. A result keeps either a class, passed to the shell along with the file, or only an
 * executable that is run with the quoted path as its argument. Launch returns the new process id,
 * or 0 when the shell returns no process handle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace ScreenNotice {
    internal sealed class FileAssociation {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellInfo {
            public int size, mask;
            public IntPtr owner;
            public string verb, file, parameters, directory;
            public int show;
            public IntPtr instance, idList;
            public string fileClass;
            public IntPtr key;
            public uint hotKey;
            public IntPtr icon, process;
        }

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ShellExecuteEx(ref ShellInfo info);
        [DllImport("kernel32.dll")]
        private static extern int GetProcessId(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int AssocQueryString(uint flags, uint query, string association, string verb, StringBuilder value, ref uint length);

        private readonly string fileClass, exe;
        /// <summary>
        /// Empty for app-package classes, which keep an empty executable.
        /// </summary>
        internal string Handler { get { return Path.GetFileNameWithoutExtension(exe); } }

        private static string Query(string id, uint key) {
            var value = new StringBuilder(2048);
            uint length = (uint)value.Capacity;
            // Any non-zero result, including a value longer than the 2048-character buffer, yields
            // ""; the verb "open" is passed only for key 2.
            return AssocQueryString(id == "https" ? 0x1000u : 0, key, id, key == 2 ? "open" : null, value, ref length) == 0
                ? value.ToString() : "";
        }

        /// <summary>
        /// Accepts only an existing exe at an absolute drive path like "C:\x\y.exe"; quoted
        /// commands, commands with arguments, UNC paths and the listed launchers and script hosts
        /// fail.
        /// </summary>
        private static bool LocalProgram(string path) {
            if (string.IsNullOrEmpty(path) || path.Length < 4 || path[1] != ':' || path[2] != '\\'
                || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return false;
            switch (Path.GetFileNameWithoutExtension(path).ToLowerInvariant()) {
                case "openwith": case "rundll32": case "explorer": case "regsvr32": case "cmd":
                case "powershell": case "pwsh": case "wscript": case "cscript": case "mshta":
                    return false;
                default: return true;
            }
        }

        private static FileAssociation Registered(string id) {
            // Extensions, blanks and "Unknown" are not treated as classes.
            if (string.IsNullOrWhiteSpace(id) || id.StartsWith(".") || id.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return null;
            string command = Query(id, 2);
            if (LocalProgram(command)) return new FileAssociation(id, command);
            // A class starting with AppX has no exe command but is kept, with an empty executable,
            // when the other query returns text.
            if (id.StartsWith("AppX", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(command) && Query(id, 18).Length > 0)
                return new FileAssociation(id, "");
            return null;
        }

        private static string AppPath(string name) {
            // Searches current user before machine and the 64-bit view before the 32-bit one;
            // access or IO errors skip to the next location.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) try {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name + ".exe")) {
                            // Reads the default value, trimmed of spaces and surrounding quotes.
                            string path = ((key == null ? null : key.GetValue("")) as string ?? "").Trim().Trim('"');
                            if (!LocalProgram(path)) continue;
                            string program = Path.GetFileNameWithoutExtension(path);
                            // Besides an exact name match, et, wpp and wpspdf also accept a
                            // registered wps.exe.
                            if (name.Equals(program, StringComparison.OrdinalIgnoreCase) ||
                                ((name == "et" || name == "wpp" || name == "wpspdf") &&
                                 program.Equals("wps", StringComparison.OrdinalIgnoreCase))) return path;
                        }
                } catch (UnauthorizedAccessException) {
                } catch (SecurityException) {
                } catch (IOException) {
                }
            return null;
        }

        /// <summary>
        /// Any other key throws, so Resolve supports only these nine lowercase keys.
        /// </summary>
        private static string[] Choices(string extension) {
            switch (extension) {
                case "https": return new[] { "msedge", "chrome", "firefox" };
                case ".doc": return new[] { "WPS.Doc.6", "wps", "Word.Document.8", "winword" };
                case ".docx": return new[] { "WPS.Docx.6", "wps", "Word.Document.12", "winword" };
                case ".xls": return new[] { "ET.Xls.6", "et", "wps", "Excel.Sheet.8", "excel" };
                case ".xlsx": return new[] { "ET.Xlsx.6", "et", "wps", "Excel.Sheet.12", "excel" };
                case ".ppt": return new[] { "WPP.PPT.6", "wpp", "wps", "PowerPoint.Show.8", "powerpnt" };
                case ".pptx": return new[] { "WPP.PPTX.6", "wpp", "wps", "PowerPoint.Show.12", "powerpnt" };
                case ".pdf": return new[] { "KWPS.PDF.9", "wpspdf", "MSEdgePDF", "msedge" };
                case ".mp4": return new[] { "VLC.mp4", "vlc", "WMP11.AssocFile.MP4", "wmplayer" };
                default: throw new InvalidDataException();
            }
        }

        private FileAssociation(string id, string executable) {
            fileClass = id;
            exe = executable;
        }

        internal static FileAssociation Resolve(string extension, bool useDefault = true) {
            string type = extension.ToLowerInvariant();
            // With useDefault false the current default is skipped and only the fixed list is
            // tried.
            return Choose(type, useDefault ? Query(type, 20) : null, Registered, AppPath);
        }
        private static FileAssociation Choose(string extension, string preferred, Func<string, FileAssociation> registered, Func<string, string> locate) {
            // Called first, so an unsupported extension throws even when a default handler exists.
            string[] choices = Choices(extension);
            if (!string.IsNullOrEmpty(preferred)) {
                FileAssociation current = registered(preferred);
                if (current != null) return current;
            }
            foreach (string choice in choices) {
                // Choices are tried in order and the first that resolves wins; a class (dotted or
                // capitalised, executables are lowercase) that fails falls through to the next
                // entry rather than to an executable lookup.
                if (choice.Contains(".") || choice != choice.ToLowerInvariant()) { FileAssociation current = registered(choice); if (current != null) return current; continue; }
                string executable = locate(choice);
                if (!string.IsNullOrEmpty(executable)) return new FileAssociation(null, executable);
            }
            return null;
        }

        internal int Launch(string path) {
            var info = new ShellInfo { size = Marshal.SizeOf(typeof(ShellInfo)), mask = 0x0540, verb = "open", file = path, show = 3, fileClass = fileClass };
            // For a class result the extra mask bit is set, and fileClass goes along with the file
            // itself.
            if (fileClass != null) info.mask |= 0x00000001;
            else { info.file = exe; info.parameters = "\"" + path + "\""; }
            if (!ShellExecuteEx(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (info.process == IntPtr.Zero) return 0;
            // The process handle is closed in finally even if GetProcessId fails.
            try { return GetProcessId(info.process); } finally { CloseHandle(info.process); }
        }
    }
}
