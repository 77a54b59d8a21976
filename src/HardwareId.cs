/*
 * Builds a stable hardware identifier from the firmware's raw SMBIOS table, without Windows IDs or
 * network addresses. Read and ReadSignals each fetch the table with two GetSystemFirmwareTable
 * calls: the first gets the size, the second fills a buffer. Both pass it to FromSmbios, which
 * walks the structures, takes the system UUID and the baseboard manufacturer, product and serial,
 * and hashes them. Read throws when no identifier can be built. ReadSignals returns whatever
 * per-signal hashes it found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

static class HardwareId
{
    /// <summary>
    /// Called with a null buffer and size 0, this returns the size needed. Called with a buffer, it
    /// returns the number of bytes written, or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[] buffer, uint size);

    internal static string Read()
    {
        // Never use a replaceable GUID or network MAC address as an identity factor.
        try
        {
            uint size = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
            // The table must hold at least the 8-byte raw header, and is capped at 1 MiB so a
            // bogus size cannot force a huge allocation.
            if (size >= 8 && size <= 1048576)
            {
                var data = new byte[size];
                // The second call must return exactly the size reported by the first; any other
                // count is treated as no result.
                if (GetSystemFirmwareTable(0x52534D42, 0, data, size) == size)
                {
                    string id = FromSmbios(data);
                    if (id != null) return id;
                }
            }
        }
        // Treat an unavailable SMBIOS call as fatal; falling back to a replaceable Windows ID defeats the account lock.
        catch (Exception failure) when (failure is Win32Exception || failure is ArgumentException || failure is ExternalException) { }
        // Reached when the firmware call fails, returns a wrong size, or yields neither a usable
        // UUID nor a usable baseboard serial.
        throw new InvalidOperationException("Не удалось определить HWID компьютера. Обратитесь к владельцу программы.");
    }
    /// <summary>
    /// Unlike Read, this never throws for missing data: it returns an empty dictionary, or only the
    /// "uuid" and "board" entries that were found.
    /// </summary>
    internal static Dictionary<string, string[]> ReadSignals()
    {
        var values = new Dictionary<string, string[]>();
        try
        {
            uint size = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
            if (size >= 8 && size <= 1048576)
            {
                var data = new byte[size];
                if (GetSystemFirmwareTable(0x52534D42, 0, data, size) == size) FromSmbios(data, values);
            }
        }
        catch (ExternalException) { }
        return values;
    }
    /// <summary>
    /// Returns null on any malformed structure rather than a partial result, so a truncated table
    /// never produces a different identifier. When signals is given, it also stores a separate hash
    /// for each factor found.
    /// </summary>
    internal static string FromSmbios(byte[] data, Dictionary<string, string[]> signals = null)
    {
        if (data == null || data.Length < 8) return null;
        // The raw table header is 8 bytes; bytes 4–7 hold the length of the structure data that
        // follows it.
        uint length = BitConverter.ToUInt32(data, 4);
        if (length > (uint)(data.Length - 8)) return null;
        // end is the first byte past the structure data. It can be smaller than the buffer if the
        // firmware returned trailing bytes.
        int end = (int)(8 + length), offset = 8;
        string board = null, uuid = null;
        while (offset + 4 <= end)
        {
            // Each structure starts with a type byte and a formatted-area length byte. Its string
            // set follows that area and ends with two zero bytes.
            int type = data[offset], structureLength = data[offset + 1];
            if (structureLength < 4 || offset + structureLength > end) return null;
            int strings = offset + structureLength, stringEnd = strings;
            while (stringEnd + 1 < end && (data[stringEnd] != 0 || data[stringEnd + 1] != 0)) stringEnd++;
            if (stringEnd + 1 >= end) return null;
            // A type 1 structure needs at least 0x18 bytes to contain the 16-byte UUID at offset
            // 8.
            if (type == 1 && structureLength >= 0x18)
            {
                bool zero = true, all = true;
                for (int i = 0; i < 16; i++) { zero &= data[offset + 8 + i] == 0; all &= data[offset + 8 + i] == 0xFF; }
                // A UUID of all 00 or all FF bytes means the firmware left it unset, so it is
                // ignored. A valid UUID becomes 32 uppercase hex characters.
                if (!zero && !all) uuid = BitConverter.ToString(data, offset + 8, 16).Replace("-", "");
            }
            if (type == 2 && structureLength >= 8)
            {
                // Type 2 is the baseboard. Bytes 4, 5 and 7 are 1-based indexes into its string
                // set for manufacturer, product and serial.
                string serial = ReadString(data, strings, stringEnd, data[offset + 7]);
                if (UsefulSerial(serial)) board = ReadString(data, strings, stringEnd, data[offset + 4]) + "|" + ReadString(data, strings, stringEnd, data[offset + 5]) + "|" + serial;
            }
            // Skips past the double-zero terminator to the next structure header.
            offset = stringEnd + 2;
            // Type 127 marks the end of the table, so nothing after it is read.
            if (type == 127) break;
        }
        if (signals != null)
        {
            if (uuid != null) signals["uuid"] = new[]{ HardwareFingerprint.Hash("uuid", uuid) };
            if (board != null) signals["board"] = new[]{ HardwareFingerprint.Hash("board", board) };
        }
        // The UUID takes priority. The board string ("MANUFACTURER|PRODUCT|SERIAL") is used only
        // when no valid UUID exists.
        string basis = uuid != null ? "uuid:" + uuid : board != null ? "board:" + board : null;
        if (basis == null) return null;
        // SHA-256 over a fixed prefix plus the basis gives a 64-character lowercase hex string.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Waystone/HWID/v1|" + basis))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// index counts from 1 among the zero-terminated strings between start and end. Index 0, or an
    /// index past the last string, yields "". The result is trimmed and uppercased, so placeholder
    /// checks compare against uppercase text.
    /// </summary>
    static string ReadString(byte[] data, int start, int end, int index)
    {
        if (index == 0) return "";
        int current = 1, cursor = start;
        while (cursor < end)
        {
            int next = cursor;
            while (next < end && data[next] != 0) next++;
            if (current == index) return Encoding.ASCII.GetString(data, cursor, next - cursor).Trim().ToUpperInvariant();
            cursor = next + 1; current++;
        }
        return "";
    }
    static bool UsefulSerial(string value)
    {
        if (value.Length < 4) return false;
        // A replaceable all-zero/all-F serial must not become an identity factor.
        string hex = value.Replace(" ", "").Replace("-", "");
        // Trim removes only 0 and F from both ends, so a value made entirely of those characters
        // becomes empty. "0000-0000" is rejected, while "00A0" leaves "A" and passes this test.
        if (hex.Trim('0', 'F').Length == 0) return false;
        // Also rejects common firmware placeholder texts, already uppercased by ReadString.
        return value != "UNKNOWN" && value != "NONE" && value != "DEFAULT STRING" && value != "SYSTEM SERIAL NUMBER" &&
               value != "NOT SPECIFIED" && value != "NOT APPLICABLE" && !value.StartsWith("TO BE FILLED");
    }
}
