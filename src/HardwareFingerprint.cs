using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The firmware signals sent with each proof, hashed so no raw serial leaves the machine.
/// </summary>
static class HardwareFingerprint
{
    internal static DeviceFingerprint Read()
    {
        Dictionary<string, string[]> signals = HardwareId.ReadSignals();
        string[] uuid, board;
        signals.TryGetValue("uuid", out uuid);
        signals.TryGetValue("board", out board);
        return new DeviceFingerprint { uuid = uuid, board = board };
    }
    internal static string Hash(string kind, string value)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Waystone/Signal/v1|" + kind + ":" + value))).Replace("-", "").ToLowerInvariant();
    }
}
