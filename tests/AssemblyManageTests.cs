using System;
using System.IO;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Obvotra.Services.AssemblyServices;
using Obvotra.Services.AssemblyServices.Example;
using Xunit;
using Xunit.Runner.InProc.SystemConsole;

public class AssemblyManageTests
{
    // Run with mono, the test exe is the executable whose folder AssemblyManage reads.
    static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;

    // Own entry point: the generated one queues an exit watchdog that can make Mono abort at shutdown.
    static int Main(string[] args)
    {
        return new ConsoleRunner(args).EntryPoint().GetAwaiter().GetResult();
    }

    static byte[] Put(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        byte[] bytes = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return bytes;
    }

    [Fact]
    public void GetAssemblyVersion_ReadsFileVersionInAssemblyFolder()
    {
        string assembly = Path.Combine(ExeFolder, "Assembly");
        Directory.CreateDirectory(assembly);
        File.Copy(typeof(AssemblyManageTests).Assembly.Location, Path.Combine(assembly, "Versioned.dll"), true);
        AssemblyManage manage = new AssemblyManage();

        Assert.Equal(new Version(1, 2, 3, 4), manage.GetAssemblyVersion("Versioned.dll"));
        Assert.Null(manage.GetAssemblyVersion("Missing.dll"));
        // The test exe itself exists beside Assembly/, so only the folder check can refuse it.
        Assert.Null(manage.GetAssemblyVersion("..\\" + Path.GetFileName(typeof(AssemblyManageTests).Assembly.Location)));
        // A file with no version resource throws, but must release the lookup mutex for other threads.
        Put(assembly, "plain.bin");
        Assert.ThrowsAny<Exception>(() => manage.GetAssemblyVersion("plain.bin"));
        Assert.True(Task.Run(() => manage.GetAssemblyVersion("Versioned.dll")).Wait(10000));
    }

    [Fact]
    public void DownloadFile_ReturnsBytesInAssemblyFolderOnly()
    {
        byte[] inside = Put(Path.Combine(ExeFolder, "Assembly"), "inside.bin");
        Put(ExeFolder, "outside.bin");
        AssemblyManage manage = new AssemblyManage();

        Assert.Equal(inside, manage.DownloadFile("inside.bin"));
        Assert.Null(manage.DownloadFile("..\\outside.bin"));
        Assert.Null(manage.DownloadFile("missing.bin"));
        Assert.Null(manage.DownloadFile("bad\0name.bin"));
    }

    [Fact]
    public void DownloadFileFromFolder_ReturnsBytesBeneathExecutableOnly()
    {
        byte[] other = Put(Path.Combine(ExeFolder, "Other"), "other.bin");
        string exeFolder = ExeFolder.TrimEnd(Path.DirectorySeparatorChar);
        Put(Path.GetDirectoryName(exeFolder), "above.bin");
        // A sibling folder whose name starts with the exe folder's name is outside it too.
        Put(exeFolder + "2", "sibling.bin");
        AssemblyManage manage = new AssemblyManage();

        Assert.Equal(other, manage.DownloadFile("other.bin", "\\Other"));
        Assert.Null(manage.DownloadFile("above.bin", "\\.."));
        Assert.Null(manage.DownloadFile("sibling.bin", "2"));
        Assert.Null(manage.DownloadFile("missing.bin", "\\Other"));
    }

    [Fact]
    public void ServedOverRemoting_ProxyReturnsFileBytes()
    {
        byte[] served = Put(Path.Combine(ExeFolder, "Assembly"), "served.bin");
        AssemblyManage remote = Program.Serve();

        Assert.True(RemotingServices.IsTransparentProxy(remote));
        Assert.Equal(served, remote.DownloadFile("served.bin"));
    }
}
