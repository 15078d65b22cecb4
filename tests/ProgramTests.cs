using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RenvaRen.DeviceFingerprint.Tests;

// Runs the built program as a process on SMBIOS tables written to a temporary file and named in
// SMBIOS_TABLE; stubs/kernel32.dll.so must be on LD_LIBRARY_PATH. Digests were worked out outside
// the program (SHA-256, unpadded base64url).
public class ProgramTests {
    private const string UuidDigest = "QZJAvenuz_Hv8KJD4TIVlY_i-hQdD2pIZ33qpFbgJEg"; // 101112131415161718191A1B1C1D1E1F
    private const string SerialDigest = "7C-2jNNeGmv2nnJ4Ww50-g2Q4hFO0biwTadMN-Y1cAM"; // SN-123
    private const string ProductDigest = "9y7HncKqs0hnhGllyaS-WjLn6MBoZW001-UytwKs9YM"; // ACME CORP|WIDGET PRO X1

    private static readonly byte[] Bios = Structure(0, new byte[] { 1, 2, 0, 0 }, "BIOS Vendor");
    private static readonly byte[] EndOfTable = Structure(127, Array.Empty<byte>());

    [Fact]
    public void PrintsFingerprintOfSystemInformation() {
        var uuid = Enumerable.Range(0x10, 16).Select(b => (byte)b);
        var system = Structure(1, new byte[] { 1, 2, 0, 3 }.Concat(uuid).Concat(new byte[] { 6, 0, 0 }).ToArray(),
            "  Acme   Corp ", "Widget\tPro  x1", "sn-123");
        var (exitCode, output, error) = Run(Bios.Concat(system).Concat(EndOfTable).ToArray());
        Assert.Equal(0, exitCode);
        Assert.Equal($"{{\"version\":1,\"available\":true,\"fingerprint\":{{\"systemUuid\":\"{UuidDigest}\",\"systemSerial\":\"{SerialDigest}\",\"systemProduct\":\"{ProductDigest}\"}}}}\n", output);
        Assert.Equal("", error);
    }

    [Fact]
    public void ScoresOnlyRealIdentifiers() {
        // A placeholder serial and an all-0xFF UUID count as absent, and the product alone is not enough.
        var placeholders = Structure(1, new byte[] { 1, 2, 0, 3 }.Concat(Enumerable.Repeat((byte)0xff, 16)).ToArray(),
            "Acme Corp", "Widget Pro X1", "To Be Filled By O.E.M.");
        Assert.Equal((0, $"{{\"version\":1,\"available\":false,\"fingerprint\":{{\"systemUuid\":null,\"systemSerial\":null,\"systemProduct\":\"{ProductDigest}\"}}}}\n", ""),
            Run(placeholders.Concat(EndOfTable).ToArray()));
        // A structure too short for a UUID: a serial with the product is enough.
        var shortSystem = Structure(1, new byte[] { 1, 2, 0, 3 }, "Acme Corp", "Widget Pro X1", "SN-123");
        Assert.Equal((0, $"{{\"version\":1,\"available\":true,\"fingerprint\":{{\"systemUuid\":null,\"systemSerial\":\"{SerialDigest}\",\"systemProduct\":\"{ProductDigest}\"}}}}\n", ""),
            Run(shortSystem.Concat(EndOfTable).ToArray()));
    }

    [Fact]
    public void ReportsUnavailableWithoutSystemInformation() {
        Assert.Equal((1, "", "DEVICE_FINGERPRINT_UNAVAILABLE\n"), Run(Bios.Concat(EndOfTable).ToArray()));
        Assert.Equal((1, "", "DEVICE_FINGERPRINT_UNAVAILABLE\n"), Run(null));
    }

    // One SMBIOS structure: type, formatted length, a zero handle, the fields after the header, then
    // its strings, each NUL-terminated, and the closing NUL (two NULs when it has none).
    private static byte[] Structure(byte type, byte[] fields, params string[] strings) {
        var strs = strings.Length == 0 ? new byte[] { 0, 0 } : Encoding.Latin1.GetBytes(string.Concat(strings.Select(s => s + "\0")) + "\0");
        return new byte[] { type, (byte)(4 + fields.Length), 0, 0 }.Concat(fields).Concat(strs).ToArray();
    }

    // A null table names a file that does not exist.
    private static (int ExitCode, string Output, string Error) Run(byte[]? table) {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".smbios");
        if (table is not null) File.WriteAllBytes(path, table);
        try {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceFingerprint.dll"));
            start.Environment["SMBIOS_TABLE"] = path;
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        } finally { File.Delete(path); }
    }
}
