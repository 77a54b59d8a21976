using System.Web.Script.Serialization;

/// <summary>
/// JavaScriptSerializer maps fields by name, so these property names must match the server's JSON.
/// </summary>
sealed class LeaseEnvelope { public string payload { get; set; } public string signature { get; set; } }
/// <summary>
/// The time fields are milliseconds and are only ever used as differences.
/// </summary>
sealed class LeaseData { public string product { get; set; } public int version { get; set; } public string nonce { get; set; } public string deviceId { get; set; } public string sessionId { get; set; } public string session { get; set; } public long issuedAt { get; set; } public long expiresAt { get; set; } public long licenseExpiresAt { get; set; } }
