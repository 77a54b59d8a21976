/*
 * Checks the rule code with hand-built inputs: SMBIOS tables assembled byte by byte for
 * HardwareId, and release manifests signed with a throwaway RSA key for ReleaseVerifier,
 * LauncherUpdater and LicensePolicy. Each test asserts the accepted case and then the specific
 * altered inputs that must be refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public sealed class RulesTests
{
    static readonly byte[] Uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Type 1 system-information structure of declared length 0x19: four header bytes, four string
    /// indexes, the 16-byte UUID and one more byte make 25, then two zero bytes end its empty
    /// string set.
    /// </summary>
    static byte[] SystemInfo(byte[] uuid) { return new byte[] { 1, 0x19, 0, 0 }.Concat(new byte[4]).Concat(uuid).Concat(new byte[] { 0, 0, 0 }).ToArray(); }
    /// <summary>
    /// Type 2 baseboard structure of length 8 whose string indexes 1, 2 and 3 name the maker,
    /// product and serial, followed by those strings and a double zero.
    /// </summary>
    static byte[] Board(string serial) { return new byte[] { 2, 8, 0, 0, 1, 2, 0, 3 }.Concat(Encoding.ASCII.GetBytes("Maker\0Board\0" + serial + "\0\0")).ToArray(); }
    /// <summary>
    /// Appends the type 127 end-of-table structure, then prefixes four header bytes and the body's
    /// length, as a raw firmware table.
    /// </summary>
    static byte[] Table(params byte[][] structures)
    {
        byte[] body = structures.SelectMany(s => s).Concat(new byte[] { 127, 4, 0, 0, 0, 0 }).ToArray();
        return new byte[] { 0, 2, 4, 0 }.Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
    }

    [Fact]
    public void SmbiosPrefersTheUuidAndSkipsPlaceholders()
    {
        var signals = new Dictionary<string, string[]>();
        string both = HardwareId.FromSmbios(Table(SystemInfo(Uuid), Board("MB-1234567")), signals);
        Assert.Matches("^[0-9a-f]{64}$", both);
        // A table with the UUID alone gives the same hash, so the UUID decides whenever it is
        // present.
        Assert.Equal(HardwareId.FromSmbios(Table(SystemInfo(Uuid))), both);
        Assert.Equal(new[] { "board", "uuid" }, signals.Keys.OrderBy(k => k));
        string board = HardwareId.FromSmbios(Table(Board("MB-1234567")));
        Assert.NotNull(board);
        Assert.NotEqual(both, board);
        // An all-zero UUID is passed over and the board serial decides.
        Assert.Equal(board, HardwareId.FromSmbios(Table(SystemInfo(new byte[16]), Board("MB-1234567"))));
        Assert.Null(HardwareId.FromSmbios(Table(Board("To Be Filled By O.E.M."))));
        Assert.Null(HardwareId.FromSmbios(Table(Board("0000-0000"))));
        byte[] overrun = Table(SystemInfo(Uuid));
        // Bumping the first length byte declares more body than follows, which must yield null.
        overrun[4]++;
        Assert.Null(HardwareId.FromSmbios(overrun));
    }

    /// <summary>
    /// Generated per run and kept out of the key store; the tests pass only its public half to the
    /// code under test.
    /// </summary>
    static readonly RSACryptoServiceProvider ReleaseKey = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
    static readonly byte[] Navigator = Encoding.ASCII.GetBytes("MZ navigator build");

    static LeaseEnvelope Signed(string file, string component, long build)
    {
        byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new ReleaseManifest
        {
            file = file, component = component, build = build, size = Navigator.Length,
            sha256 = Convert.ToBase64String(SHA256.Create().ComputeHash(Navigator))
        }));
        return new LeaseEnvelope { payload = Convert.ToBase64String(raw), signature = Convert.ToBase64String(ReleaseKey.SignData(raw, "SHA256")) };
    }

    static Exception Refusal(LeaseEnvelope envelope, string component = "navigator", long minimum = 5)
    {
        return Record.Exception(() => ReleaseVerifier.Read(envelope, ReleaseKey.ToXmlString(false), minimum, "PoE2Radar.exe", component));
    }

    [Fact]
    public void ReleaseManifestsAreReadOnlyWhenSignedAndMeantForThisFile()
    {
        ReleaseManifest manifest = ReleaseVerifier.Read(Signed("PoE2Radar.exe", "navigator", 7), ReleaseKey.ToXmlString(false), 7, "PoE2Radar.exe", null);
        Assert.Equal(7, manifest.build);
        LeaseEnvelope changed = Signed("PoE2Radar.exe", "navigator", 7);
        // Pairs build 9's payload with build 7's signature, so the signature no longer covers the
        // bytes.
        changed.payload = Signed("PoE2Radar.exe", "navigator", 9).payload;
        Assert.IsType<InvalidOperationException>(Refusal(changed));
        Assert.IsType<InvalidOperationException>(Refusal(Signed("Waystone.exe", "navigator", 7)));
        Assert.IsType<InvalidOperationException>(Refusal(Signed("PoE2Radar.exe", "launcher", 7)));
        Assert.IsType<InvalidOperationException>(Refusal(Signed("PoE2Radar.exe", "navigator", 4)));
    }

    [Fact]
    public void ReleaseFilesMustMatchTheirManifest()
    {
        ReleaseManifest manifest = ReleaseVerifier.Read(Signed("PoE2Radar.exe", "navigator", 7), ReleaseKey.ToXmlString(false), 7, "PoE2Radar.exe", "navigator");
        ReleaseVerifier.Check(manifest, Navigator);
        byte[] changed = (byte[])Navigator.Clone();
        // Flipping one bit keeps the size but changes the SHA-256.
        changed[3] ^= 1;
        Assert.Throws<InvalidOperationException>(() => ReleaseVerifier.Check(manifest, changed));
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Navigator);
            Assert.True(LauncherUpdater.IsCurrent(path, manifest));
            File.WriteAllBytes(path, changed);
            Assert.False(LauncherUpdater.IsCurrent(path, manifest));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LeaseWithAFailingSignatureIsRefused()
    {
        var policy = new LicensePolicy(ReleaseKey.ToXmlString(false));
        // 256 zero bytes match a 2048-bit key's signature length, so the refusal comes from the
        // signature check and Current stays unset.
        var lease = new LeaseEnvelope { payload = Signed("PoE2Radar.exe", "navigator", 7).payload, signature = Convert.ToBase64String(new byte[256]) };
        var failure = Assert.Throws<InvalidOperationException>(() => policy.Accept(lease, "nonce", "device", 0, 0));
        Assert.Equal("Подпись сервера не прошла проверку", failure.Message);
        Assert.Null(policy.Current);
    }
}
