/// <summary>
/// JSON shapes exchanged with the license server and stored on disk, with property names matching
/// the wire fields so JavaScriptSerializer maps them directly.
/// </summary>
sealed class LeaseEnvelope { public string payload { get; set; } public string signature { get; set; } }
/// <summary>
/// The signed lease payload. The time fields are milliseconds and are used only as differences
/// against local tick counts.
/// </summary>
sealed class LeaseData { public string product { get; set; } public int version { get; set; } public string nonce { get; set; } public string deviceId { get; set; } public string sessionId { get; set; } public string session { get; set; } public long issuedAt { get; set; } public long expiresAt { get; set; } public long licenseExpiresAt { get; set; } }
sealed class ChallengeResponse { public string challenge { get; set; } }
/// <summary>
/// The contents of the DPAPI-protected device file: key is the full RSA key XML including the
/// private part, and session is the last session token, or null.
/// </summary>
sealed class DeviceCredentials { public string key { get; set; } public string session { get; set; } }
/// <summary>
/// The RSA modulus and exponent in unpadded base64url, as produced by LicenseClient.Url64.
/// </summary>
sealed class DevicePublicKey { public string n { get; set; } public string e { get; set; } }
/// <summary>
/// Each signal is a list of hashes from HardwareFingerprint.Hash; a signal the firmware lacks stays null.
/// </summary>
sealed class DeviceFingerprint { public string[] uuid { get; set; } public string[] board { get; set; } }
sealed class ReleaseResponse { public LeaseEnvelope manifest { get; set; } public string ticket { get; set; } }
sealed class ReleaseManifest { public string file { get; set; } public string component { get; set; } public long build { get; set; } public long size { get; set; } public string sha256 { get; set; } }
