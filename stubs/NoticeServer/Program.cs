/*
 * Stand-in for the notice server, which can't be had here. Starts NoticeServer on
 * http://127.0.0.1:<port>/ (8765 unless a port is given) and runs until Enter is pressed.
 */
using System;

namespace NoticeServerStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8765";
            using (var server = new NoticeServer("http://127.0.0.1:" + port + "/"))
            {
                server.Start();
                Console.WriteLine("通知服务替身已启动：http://127.0.0.1:" + port + "/ ，按回车退出");
                Console.ReadLine();
            }
        }
    }
}
