/*
 * Draws ink segments into a native Direct3D 9 surface that WPF shows through a D3DImage. The
 * static constructor copies an architecture-specific native library from embedded resources into a
 * per-user folder named by its SHA-256. It then checks the file's hash again and binds three
 * exports named after the delegate types. Each instance owns one native canvas: Paint draws a
 * region and marks it dirty, and Dispose detaches the back buffer before destroying the canvas.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;

namespace ScreenNotice {
    internal sealed class DirectInk : IDisposable {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateInk(int w, int h, out IntPtr canvas, out IntPtr surface);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyInk(IntPtr canvas);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DrawInk(IntPtr canvas, [In] InkSegment[] data, int count, int x, int y, int w, int h);

        private static readonly CreateInk create;
        private static readonly DestroyInk destroy;
        private static readonly DrawInk draw;
        internal readonly D3DImage Image = new D3DImage();
        private IntPtr handle;
        private readonly IntPtr surface;
        internal DirectInk(int width, int height) {
            // A failed HRESULT throws here, so no instance exists without a canvas.
            Marshal.ThrowExceptionForHR(create(width, height, out handle, out surface));
        }
        /// <summary>
        /// Rebinds the surface under the lock each time, draws only the box and marks just that
        /// rectangle dirty; Unlock runs even if drawing throws.
        /// </summary>
        internal void Paint(InkSegment[] data, int count, Int32Rect box) {
            Image.Lock();
            try {
                Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface, true);
                Marshal.ThrowExceptionForHR(draw(handle, data, count, box.X, box.Y, box.Width, box.Height));
                Image.AddDirtyRect(box);
            } finally {
                Image.Unlock();
            }
        }
        public void Dispose() {
            // Repeat calls return here because the handle is cleared below.
            if (handle == IntPtr.Zero) return;
            Image.Lock();
            try {
                // Detaching first means WPF no longer refers to the surface when the canvas is
                // destroyed, and destroy still runs if this step throws.
                Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            } finally {
                Image.Unlock();
                destroy(handle);
                handle = IntPtr.Zero;
            }
        }

        static DirectInk() {
            string resource = Environment.Is64BitProcess ? "Ink.x64.dll" : "Ink.x86.dll";
            using (Stream bytes = typeof(DirectInk).Assembly.GetManifestResourceStream(resource))
            using (SHA256 hash = SHA256.Create()) {
                // The digest of the embedded bytes names the folder, so each library build gets
                // its own folder.
                string sha256 = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ScreenNotice", "Graphics", sha256);
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, resource);
                if (!File.Exists(path)) {
                    // Writing a unique temp file and then moving it into place keeps other
                    // processes from seeing a partial file; if another process moved its copy
                    // first, that copy is kept and the temp file is deleted.
                    string temp = path + Guid.NewGuid().ToString("N");
                    try {
                        bytes.Position = 0;
                        using (Stream file = File.Create(temp))
                            bytes.CopyTo(file);
                        try {
                            File.Move(temp, path);
                        } catch (IOException) when (File.Exists(path)) {
                        }
                    } finally {
                        File.Delete(temp);
                    }
                }
                // The file stays open, sharing only reads, while it is hashed and loaded, so it
                // can't be rewritten between the check and the load.
                using (Stream file = File.OpenRead(path)) {
                    if (BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "") != sha256)
                        throw new InvalidDataException();
                    IntPtr lib = LoadLibraryEx(path, IntPtr.Zero, 0x800);
                    if (lib == IntPtr.Zero) throw new Win32Exception();
                    create = Load<CreateInk>(lib);
                    destroy = Load<DestroyInk>(lib);
                    draw = Load<DrawInk>(lib);
                }
            }
        }
        private static TDelegate Load<TDelegate>(IntPtr lib) where TDelegate : Delegate {
            // Each export must be named exactly like its delegate type, e.g. CreateInk.
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(GetProcAddress(lib, typeof(TDelegate).Name));
        }
    }
}
