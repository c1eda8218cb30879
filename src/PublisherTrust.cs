/*
 * Decides whether a candidate file may replace the current one by running WinVerifyTrust on both
 * through a marshalled FileInfo, then comparing the signing certificates. Verify returns the raw
 * status, and Accepts combines the two statuses with a key comparison.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ScreenNotice
{
    static class PublisherTrust
    {
        /// <summary>
        /// Sequential layout mirrors the native trust structure field for field; Size is filled
        /// from Marshal.SizeOf so the native side sees the managed layout's length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrustData
        {
            public uint Size;
            public IntPtr PolicyCallback;
            public IntPtr SipClient;
            public uint UIChoice;
            public uint Revocation;
            public uint Choice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr State;
            public IntPtr Url;
            public uint Flags;
            public uint Context;
            public IntPtr SignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            public IntPtr Handle;
            public IntPtr KnownSubject;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Returns WinVerifyTrust's status, where zero means the check passed. The file record is
        /// copied into unmanaged memory that stays alive across both native calls.
        /// </summary>
        static int Verify(string path)
        {
            var policy = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var info = new FileInfo
            {
                Size = (uint)Marshal.SizeOf(typeof(FileInfo)),
                Path = path
            };
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)),
                UIChoice = 2,
                Revocation = 1,
                Choice = 1,
                StateAction = 1,
                File = Marshal.AllocHGlobal((int)info.Size)
            };
            try
            {
                Marshal.StructureToPtr(info, data.File, false);
                // The first call's status is returned, while the finally block repeats the call
                // with StateAction 2 and the same State, so that second call runs even if the
                // first throws.
                try { return WinVerifyTrust(new IntPtr(-1), ref policy, ref data); }
                finally
                {
                    data.StateAction = 2;
                    WinVerifyTrust(new IntPtr(-1), ref policy, ref data);
                    // The string marshalled into the block by StructureToPtr is released before
                    // the outer finally frees the block itself.
                    Marshal.DestroyStructure(data.File, typeof(FileInfo));
                }
            }
            finally { Marshal.FreeHGlobal(data.File); }
        }

        /// <summary>
        /// Both files are always verified. If the current file reports the one special status, the
        /// candidate passes with that same status or with zero. Otherwise both must report zero,
        /// and the signing certificates must share key algorithm and public key; a changed key
        /// fails even when each file is validly signed.
        /// </summary>
        internal static bool Accepts(string current, string candidate)
        {
            var currentStatus = Verify(current);
            var candidateStatus = Verify(candidate);
            if (currentStatus == unchecked((int)0x800B0100))
                return candidateStatus == unchecked((int)0x800B0100) || candidateStatus == 0;
            if (currentStatus != 0 || candidateStatus != 0) return false;
            using (var oldCertificate = X509Certificate.CreateFromSignedFile(current))
            using (var newCertificate = X509Certificate.CreateFromSignedFile(candidate))
                return oldCertificate.GetKeyAlgorithm() == newCertificate.GetKeyAlgorithm() &&
                    oldCertificate.GetPublicKeyString() == newCertificate.GetPublicKeyString();
        }
    }
}
