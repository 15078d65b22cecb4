/*
 * Reads the raw SMBIOS firmware table on Windows, finds the first Type 1 (system information)
 * structure, and prints JSON holding SHA-256 digests of its UUID, serial number and
 * manufacturer-plus-product text. ReadFingerprint queries the table size, fills a buffer and
 * passes the bytes to ParseRawSmbios, which walks structures with FindStructureEnd and hands Type
 * 1 to ParseSystemInformation. Strings are fetched by one-based index, normalized and dropped when
 * they match a placeholder before hashing. Any exception makes Main write a fixed error token to
 * stderr and exit with 1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaRen.DeviceFingerprint;

internal static class Program {
    /// <summary>
    /// Exit code 0 with JSON is returned even when available is false; only a thrown exception
    /// yields 1.
    /// </summary>
    private static int Main() {
        try {
            var fingerprint = ReadFingerprint();
            Console.Out.WriteLine(JsonSerializer.Serialize(new { version = 1, available = fingerprint.Available,
                fingerprint = new { systemUuid = fingerprint.SystemUuid, systemSerial = fingerprint.SystemSerial, systemProduct = fingerprint.SystemProduct } }));
            return 0;
        } catch {
            Console.Error.WriteLine("DEVICE_FINGERPRINT_UNAVAILABLE");
            return 1;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint providerSignature, uint firmwareTableId,
        IntPtr firmwareTableBuffer, uint bufferSize);

    private const uint RsmbProvider = 0x52534D42; // Windows' raw SMBIOS provider signature.
    private const int RawHeaderLength = 8;
    private const int MaximumFirmwareTableBytes = 4 * 1024 * 1024;

    private static Fingerprint ReadFingerprint() {
        // A null buffer with zero size asks only for the required size; zero (failure) and
        // anything over 4 MiB are rejected before allocating.
        var required = GetSystemFirmwareTable(RsmbProvider, 0, IntPtr.Zero, 0);
        if (required < RawHeaderLength || required > MaximumFirmwareTableBytes) throw new InvalidOperationException("Firmware table size is invalid.");
        var buffer = Marshal.AllocHGlobal(checked((int)required));
        try {
            var actual = GetSystemFirmwareTable(RsmbProvider, 0, buffer, required);
            // Only the reported byte count is copied, so parsing never reads past what the second
            // call wrote; the finally block frees the buffer even when parsing throws.
            if (actual < RawHeaderLength || actual > required) throw new InvalidOperationException("Firmware table read failed.");
            var bytes = new byte[checked((int)actual)];
            Marshal.Copy(buffer, bytes, 0, bytes.Length);
            return ParseRawSmbios(bytes);
        } finally { Marshal.FreeHGlobal(buffer); }
    }

    private static Fingerprint ParseRawSmbios(ReadOnlySpan<byte> raw) {
        if (raw.Length < RawHeaderLength) throw new InvalidDataException("Raw SMBIOS header is missing.");
        // Bytes 4 to 7 of the 8-byte header give the table length, which must fit in the bytes
        // after the header.
        var tableLength = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(4, 4));
        if (tableLength == 0 || tableLength > (uint)(raw.Length - RawHeaderLength)) throw new InvalidDataException("Raw SMBIOS length is invalid.");
        var table = raw.Slice(RawHeaderLength, checked((int)tableLength));
        // Each structure is a formatted area of formattedLength bytes (at least 4: type, length,
        // handle) followed by a string set ending in two NULs; structureEnd is where the next
        // structure starts.
        for (var offset = 0; offset + 4 <= table.Length; ) {
            var type = table[offset]; var formattedLength = table[offset + 1];
            if (formattedLength < 4 || offset + formattedLength > table.Length) throw new InvalidDataException("SMBIOS structure is invalid.");
            var structureEnd = FindStructureEnd(table, offset + formattedLength);
            if (type == 1) {
                // ParseSystemInformation reads bytes 4, 5 and 7 of the formatted area, so fewer
                // than 8 bytes cannot be parsed.
                if (formattedLength < 8) throw new InvalidDataException("SMBIOS Type 1 is truncated.");
                return ParseSystemInformation(table, offset, formattedLength, structureEnd);
            }
            if (type == 127) break; // End-Of-Table
            offset = structureEnd;
        }
        throw new InvalidDataException("SMBIOS Type 1 is unavailable.");
    }

    /// <summary>
    /// Returns the index just past the first pair of adjacent zero bytes; strings "AB\0\0" starting
    /// at 10 give 14.
    /// </summary>
    private static int FindStructureEnd(ReadOnlySpan<byte> table, int stringsOffset) {
        for (var index = stringsOffset; index + 1 < table.Length; ++index)
            if (table[index] == 0 && table[index + 1] == 0) return index + 2;
        throw new InvalidDataException("SMBIOS string table is unterminated.");
    }

    private static Fingerprint ParseSystemInformation(ReadOnlySpan<byte> table, int offset, int formattedLength, int structureEnd) {
        var stringsOffset = offset + formattedLength;
        var manufacturer = ReadString(table, stringsOffset, structureEnd, table[offset + 4]);
        var product = ReadString(table, stringsOffset, structureEnd, table[offset + 5]);
        var serial = ReadString(table, stringsOffset, structureEnd, table[offset + 7]);
        string? uuid = null;
        // The UUID occupies bytes 8 to 23 of the formatted area; all-zero or all-0xFF values are
        // treated as absent.
        if (formattedLength >= 24) {
            var rawUuid = table.Slice(offset + 8, 16);
            var allZero = true; var allOnes = true;
            foreach (var b in rawUuid) { allZero &= b == 0; allOnes &= b == 0xff; }
            if (!allZero && !allOnes) uuid = Convert.ToHexString(rawUuid); // SMBIOS byte order.
        }
        var productDigest = manufacturer is null || product is null ? null : Digest(manufacturer + "|" + product);
        // Weights are UUID 5, serial 3, product 2, so a UUID alone, or serial plus product (3 + 2
        // = 5), makes the fingerprint available, while serial alone (3) does not.
        var score = (Digest(uuid) is null ? 0 : 5) + (Digest(serial) is null ? 0 : 3) + (productDigest is null ? 0 : 2);
        return new Fingerprint(score >= 5, Digest(uuid), Digest(serial), productDigest);
    }

    private static string? ReadString(ReadOnlySpan<byte> table, int stringsOffset, int structureEnd, byte requestedIndex) {
        // Index 0 means no string; a strings area of only the closing NUL pair holds none.
        if (requestedIndex == 0 || stringsOffset >= structureEnd - 1) return null;
        var index = 1; var start = stringsOffset;
        while (start < structureEnd - 1) { // Reserve the mandatory double-NUL terminator.
            var end = start; while (end < structureEnd && table[end] != 0) ++end;
            if (end >= structureEnd) throw new InvalidDataException("SMBIOS string is unterminated.");
            if (index == requestedIndex) return Canonicalize(Encoding.Latin1.GetString(table.Slice(start, end - start)));
            // A NUL right after a string's terminator ends the set, so with "A\0B\0\0" a request
            // for index 3 reads A and B, breaks and returns null.
            if (end + 1 < structureEnd && table[end + 1] == 0) break;
            ++index; start = end + 1;
        }
        return null;
    }

    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal) {
        "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "SYSTEM SERIAL NUMBER", "NOT SPECIFIED",
        "NOT APPLICABLE", "N/A", "NA", "O.E.M.", "OEM", "0", "NONE", "UNKNOWN"
    };

    /// <summary>
    /// "  to be\tfilled by o.e.m. " trims, collapses to single spaces and upper-cases to "TO BE
    /// FILLED BY O.E.M.", which is a placeholder, so null is returned.
    /// </summary>
    private static string? Canonicalize(string value) {
        var builder = new StringBuilder(value.Length); // Upper-casing + whitespace collapse.
        var pendingSpace = false;
        foreach (var ch in value.Trim()) {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch)) { pendingSpace = builder.Length > 0; continue; }
            if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
            builder.Append(char.ToUpperInvariant(ch));
        }
        var canonical = builder.ToString().Trim();
        return canonical.Length == 0 || Placeholders.Contains(canonical) ? null : canonical;
    }

    /// <summary>
    /// Unpadded base64url of the SHA-256 hash, always 43 characters; null passes through as null.
    /// </summary>
    private static string? Digest(string? value) => value is null ? null
        : Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The string fields carry digests, never the raw firmware values.
    /// </summary>
    private sealed record Fingerprint(bool Available, string? SystemUuid, string? SystemSerial, string? SystemProduct);
}
