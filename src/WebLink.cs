/*
 * Checks the link of a website notice before it is opened: an absolute HTTPS address whose host
 * resolves to public addresses only. Anything else throws, and App reports the link unusable.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenNotice
{
    static class WebLink
    {
        /// <summary>
        /// Returns the normalised address to open.
        /// </summary>
        internal static async Task<string> Validate(string text, CancellationToken token)
        {
            Uri uri;
            if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
                uri.UserInfo.Length > 0 || uri.HostNameType == UriHostNameType.Unknown)
                throw new InvalidDataException();
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(uri.DnsSafeHost).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (addresses.Length == 0 || addresses.Any(a => !IsPublic(a))) throw new InvalidDataException();
            return uri.AbsoluteUri;
        }

        static bool IsPublic(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return false;
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && (address.GetAddressBytes()[0] & 0xFE) != 0xFC;
            byte[] b = address.GetAddressBytes();
            return b[0] != 10 && b[0] != 0 && !(b[0] == 172 && b[1] >= 16 && b[1] < 32) && !(b[0] == 192 && b[1] == 168) &&
                !(b[0] == 169 && b[1] == 254) && !(b[0] == 100 && b[1] >= 64 && b[1] < 128);
        }
    }
}
