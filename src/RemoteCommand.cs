/*
 * A command the server sends the device (page, clear, volume, approve, inspect_request...), as
 * NoticeClient reads it from JSON. The arguments mean what App.HandleRemoteCommand reads them as.
 */
using System.Collections.Generic;

namespace ScreenNotice
{
    public sealed class RemoteCommand
    {
        public string Action;
        /// <summary>
        /// Set when the server wants the result reported back.
        /// </summary>
        public string CommandId;
        public long MessageId;
        /// <summary>
        /// Notice ids a clear applies to; null means everything on screen.
        /// </summary>
        public HashSet<long> Ids;
        public int Page;
        public int Volume;
        public bool BoolArg;
        public string StrArg;
        public string StrArg2;
        /// <summary>
        /// 64-hex id of the administrator asking to see the screen.
        /// </summary>
        public string Inspector;
    }
}
