using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Obvotra.Services.AssemblyServices.Example
{
    /// <summary>
    /// Serves AssemblyManage over .NET Remoting on 127.0.0.1 and makes one call through the
    /// client's proxy, as a remote client does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Publishes one AssemblyManage on a TcpChannel bound to 127.0.0.1 on a free port and
        /// returns a client's proxy to it.
        /// </summary>
        public static AssemblyManage Serve()
        {
            IDictionary properties = new Hashtable();
            properties["bindTo"] = "127.0.0.1";
            properties["port"] = 0;
            properties["machineName"] = "localhost";
            TcpChannel channel = new TcpChannel(properties, null, null);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(new AssemblyManage(), "AssemblyManage");
            string url = channel.GetUrlsForUri("AssemblyManage")[0];
            return (AssemblyManage)Activator.GetObject(typeof(AssemblyManage), url);
        }

        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "version")
            {
                Version version = Serve().GetAssemblyVersion(args[1]);
                Console.WriteLine(version == null ? "not found" : version.ToString());
                return 0;
            }
            if ((args.Length == 2 || args.Length == 3) && args[0] == "download")
            {
                AssemblyManage remote = Serve();
                byte[] bytes = args.Length == 3 ? remote.DownloadFile(args[1], args[2]) : remote.DownloadFile(args[1]);
                if (bytes == null)
                {
                    Console.WriteLine("not found");
                    return 0;
                }
                File.WriteAllBytes(Path.GetFileName(args[1]), bytes);
                Console.WriteLine(bytes.Length + " bytes written");
                return 0;
            }
            Console.WriteLine("usage: version FILE | download FILE [FOLDER]");
            return 2;
        }
    }
}
