/*
 * Verifies server-signed leases and tracks their validity on the local monotonic clock. Accept
 * checks the RSA signature with the built-in server key and matches the payload against the
 * request. It then stores the lease with a window that starts at the send time and lasts the
 * lease's own duration. The other members read that state under the lock; Clear drops it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

sealed class LicensePolicy
{
    readonly object gate = new object();
    readonly string publicKey;
    long start, deadline;
    LeaseData lease;
    internal LicensePolicy(string key) { publicKey = key; }
    internal LeaseData Current { get { lock (gate) return lease; } }
    /// <summary>
    /// Valid only from start up to, but not including, deadline. A Clock earlier than start is
    /// never accepted.
    /// </summary>
    internal bool Allowed(long now) { lock (gate) return lease != null && now >= start && now < deadline; }
    /// <summary>
    /// The subscription length (licenseExpiresAt − issuedAt) is measured from start, so the
    /// server's clock is never compared with the local one.
    /// </summary>
    internal bool SubscriptionExpired(long now) { lock (gate) return lease != null && now >= start && now - start >= lease.licenseExpiresAt - lease.issuedAt; }
    internal void Clear() { lock (gate) { lease = null; deadline = 0; } }
    internal void Accept(LeaseEnvelope envelope, string nonce, string device, long sent, long received)
    {
        if (envelope == null || envelope.payload == null || envelope.payload.Length > 16384 || envelope.signature == null) throw new InvalidOperationException("Неверное разрешение сервера");
        var raw = Convert.FromBase64String(envelope.payload);
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(raw, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidOperationException("Подпись сервера не прошла проверку"); }
        var data = new JavaScriptSerializer().Deserialize<LeaseData>(Encoding.UTF8.GetString(raw));
        // The nonce must equal the challenge sent and the device must equal this DeviceId, so a
        // lease for another request or device is refused. Leases longer than 60 000 ms are
        // refused.
        if (data.product != "poe2-radar" || data.version != 1 || data.nonce != nonce || data.deviceId != device || string.IsNullOrEmpty(data.session) || data.session.Length > 100 ||
            string.IsNullOrEmpty(data.sessionId) || data.expiresAt > data.licenseExpiresAt || data.expiresAt <= data.issuedAt || data.expiresAt - data.issuedAt > 60000 || received < sent)
            throw new InvalidOperationException("Разрешение сервера не соответствует запросу");
        // The deadline counts from when the request was sent, not from arrival. With sent 1 000
        // 000 and a 60 000 ms lease, the deadline is 1 060 000, and a reply received at 1 070 000
        // is rejected as stale below.
        long proofed = checked(sent + (data.expiresAt - data.issuedAt));
        if (received >= proofed) throw new InvalidOperationException("Разрешение сервера устарело");
        lock (gate) { lease = data; start = sent; deadline = proofed; }
    }
    internal string ExpiryText(long now)
    {
        lock (gate)
        {
            if (lease == null) return "Введи ключ доступа";
            // Remaining time is the subscription length minus elapsed ticks, floored at 0. For
            // example, 2 days 3 h 5 min left shows whole days, then hours and minutes.
            var r = TimeSpan.FromMilliseconds(Math.Max(0, (lease.licenseExpiresAt - lease.issuedAt) - Math.Max(0, now - start)));
            return "Осталось: " + (r.TotalDays >= 1 ? (int)r.TotalDays + " д " : "") + r.Hours + " ч " + r.Minutes + " мин";
        }
    }
}
