// Stand-in for the product's installer, BrideMexSetup.exe, for trying updates on this machine.
// Run as "BrideMexSetup.exe /S /AUTOUPDATE", it extracts the zip carried at the end of its own file
// into the default install dir and exits 0; with no payload or on any error it exits 1. The gateway
// stand-in appends the zip and then the zip's length as 8 little-endian bytes.
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

try
{
    string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LocalCommander");
    byte[] self = File.ReadAllBytes(Assembly.GetEntryAssembly()!.Location);
    long length = BitConverter.ToInt64(self, self.Length - 8);
    if (length <= 0 || length > self.Length - 8)
    {
        Console.Error.WriteLine("The installer carries no payload.");
        return 1;
    }
    using ZipArchive zip = new ZipArchive(new MemoryStream(self, (int)(self.Length - 8 - length), (int)length));
    zip.ExtractToDirectory(installDir);
    // net48 does not restore Unix modes, so the run bits kept in the zip are set again here.
    PropertyInfo? attributes = typeof(ZipArchiveEntry).GetProperty("ExternalAttributes");
    foreach (ZipArchiveEntry entry in zip.Entries)
    {
        int mode = attributes is null ? 0 : ((int)attributes.GetValue(entry)! >> 16) & 0x1FF;
        if (mode != 0 && entry.Name.Length > 0)
        {
            chmod(Path.Combine(installDir, entry.FullName), mode);
        }
    }
    Console.WriteLine("Installed into " + installDir);
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine("Install failed: " + error.Message);
    return 1;
}

[DllImport("libc", SetLastError = true)]
static extern int chmod(string path, int mode);
