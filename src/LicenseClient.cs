/*
 * Manages a per-device RSA key and a server-issued lease that gates access. The constructor loads
 * or creates the key, stores it DPAPI-protected, and derives DeviceId from the public key.
 * Activate and Poll start Begin on a background task: it fetches a challenge, posts a signed
 * Proof, and hands the reply to LicensePolicy.Accept. On success it reschedules renewal about
 * 27–30 s later; on failure it backs off. All mutable state is guarded by gate. epoch is bumped by
 * Suspend and Dispose so results from requests already in flight are discarded. busy ensures only
 * one request runs at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

sealed class LicenseClient : IDisposable
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern ulong GetTickCount64();
    /// <summary>
    /// GetTickCount64 counts milliseconds since boot, so lease timing is not affected by changes to
    /// the wall clock.
    /// </summary>
    internal static long Clock { get { return (long)GetTickCount64(); } }
    internal const int VerificationTimeoutMs = 30000;
    readonly object gate = new object();
    readonly Random retryJitter = new Random();
    readonly System.Threading.CancellationTokenSource stop = new System.Threading.CancellationTokenSource();
    readonly string file;
    readonly RSACryptoServiceProvider device;
    readonly DevicePublicKey pub;
    /// <summary>
    /// The fingerprint is read only when the first Proof is built, not in the constructor.
    /// </summary>
    readonly Lazy<DeviceFingerprint> fingerprint = new Lazy<DeviceFingerprint>(HardwareFingerprint.Read);
    readonly LicensePolicy policy;
    string session;
    string persistedSession;
    bool busy;
    bool disposed;
    bool credentialsSaved;
    /// <summary>
    /// Incremented by Suspend and Dispose. A background result is applied only if the epoch it
    /// captured is still current.
    /// </summary>
    int epoch;
    /// <summary>
    /// A Clock value before which Poll does nothing unless forced.
    /// </summary>
    long nextRenew;
    /// <summary>
    /// The count of consecutive failures, capped at 3, which drives the retry backoff.
    /// </summary>
    int failures;
    internal LicenseClient(string data)
    {
        // Throws when the hardware ID cannot be read, so no client exists without one.
        Hwid = HardwareId.Read();
        policy = new LicensePolicy(LicenseConfiguration.PublicKey);
        Directory.CreateDirectory(data);
        file = Path.Combine(data, "license-device.bin");
        DeviceCredentials saved = null;
        try
        {
            // The file holds the DPAPI-protected JSON of DeviceCredentials. If it is unreadable,
            // saved stays null and a new key is generated and written over it.
            if (File.Exists(file)) saved = new JavaScriptSerializer().Deserialize<DeviceCredentials>(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
        }
        catch { Message = "Не удалось прочитать привязку. Введи ключ заново."; }
        // The RSA key stays non-persistent; saved private material comes only from DPAPI-protected user data.
        device = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        if (saved != null)
        {
            // Restores both halves of the saved key pair, replacing the freshly generated 2048-bit
            // key.
            device.FromXmlString(saved.key);
            session = saved.session;
            persistedSession = session;
            credentialsSaved = true;
        }
        var p = device.ExportParameters(false);
        pub = new DevicePublicKey { n = Url64(p.Modulus), e = Url64(p.Exponent) };
        using (var sha = SHA256.Create())
            DeviceId = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(pub.n + "." + pub.e))).Replace("-", "").ToLowerInvariant();
        // A new key is saved immediately so later runs keep the same DeviceId.
        if (saved == null) Save();
        Message = string.IsNullOrEmpty(LicenseConfiguration.BaseUrl) ? "Сервер лицензий не настроен для этой сборки" : "Введи ключ доступа";
        // Subscribes to a static event; Dispose unsubscribes, otherwise the event would keep this
        // client alive.
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerModeChanged;
    }
    void PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) { if (e.Mode == Microsoft.Win32.PowerModes.Suspend) Suspend(); }
    internal string DeviceId { get; private set; }
    internal string Hwid { get; private set; }
    internal string Message { get; private set; }
    internal bool Allowed { get { lock (gate) return policy.Allowed(Clock); } }
    internal bool Busy { get { lock (gate) return busy; } }
    internal string Status
    {
        // Checks are made in order: an active lease shows time left, then a finished subscription,
        // then a held but lapsed lease that needs a server contact, and finally the last Message.
        get { return Allowed ? policy.ExpiryText(Clock) : policy.SubscriptionExpired(Clock) ? "Подписка закончилась" : policy.Current != null ? "Нужно восстановить связь с сервером" : Message; }
    }
    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is dropped.
    /// </summary>
    static string Url64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    void Save()
    {
        // Skips writing when the stored session already matches, so most renewals that return the
        // same session cause no disk write.
        if (credentialsSaved && session == persistedSession) return;
        byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new DeviceCredentials { key = device.ToXmlString(true), session = session }));
        byte[] protectedRaw = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        // Writes to a temporary file first, then replaces or moves it into place, so the
        // credentials file is never left half-written. Any leftover temporary file is deleted
        // afterwards.
        string temporary = file + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, protectedRaw);
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
            persistedSession = session;
            credentialsSaved = true;
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Turns the expected file and DPAPI errors into false; any other exception still propagates.
    /// </summary>
    bool TrySave() { try { Save(); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (CryptographicException) { return false; } }
    sealed class RateLimitedException : InvalidOperationException { internal readonly int RetrySeconds; internal RateLimitedException(int seconds) : base("Слишком много запросов. Проверка повторится автоматически.") { RetrySeconds = seconds; } }
    sealed class LicenseDeniedException : Exception { internal LicenseDeniedException(string m) : base(m) { } }
    /// <summary>
    /// Sends value as JSON and returns the body of a 200 response, capped at maxBytes. HTTP
    /// failures are mapped to typed exceptions with user-facing messages.
    /// </summary>
    internal static byte[] Post(string path, object value, int maxBytes, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
    {
        Uri address;
        if (!Uri.TryCreate(LicenseConfiguration.BaseUrl + path, UriKind.Absolute, out address) || !string.IsNullOrEmpty(address.UserInfo) ||
            address.Scheme != "https" && (!(LicenseConfiguration.LocalDevelopment && address.Scheme == "http" && address.Host == "127.0.0.1")))
            throw new InvalidOperationException("Небезопасный адрес сервера");
        // Sets the protocol for the whole process, not only this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(address);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        request.ReadWriteTimeout = VerificationTimeoutMs;
        request.Proxy = null;
        using (var timer = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            // Responses allowed to exceed 1 MiB get 5 minutes; all others get the 30 s
            // verification timeout. When the timer fires, the request is aborted through the
            // registration below.
            timer.CancelAfter(maxBytes > 1048576 ? 300000 : VerificationTimeoutMs);
            using (timer.Token.Register(request.Abort))
            try
            {
                timer.Token.ThrowIfCancellationRequested();
                var raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
                request.ContentLength = raw.Length;
                using (var output = request.GetRequestStream()) output.Write(raw, 0, raw.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("Неверный ответ сервера");
                    using (var stream = response.GetResponseStream()) using (var body = new MemoryStream())
                    {
                        var buffer = new byte[16384];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The check runs before each write, so the body never grows past
                            // maxBytes.
                            if (body.Length + read > maxBytes) throw new InvalidOperationException("Ответ сервера слишком большой");
                            body.Write(buffer, 0, read);
                        }
                        return body.ToArray();
                    }
                }
            }
            catch (WebException failure)
            {
                var response = failure.Response as HttpWebResponse;
                if (response != null)
                {
                    int code = (int)response.StatusCode, seconds;
                    // A missing or non-numeric Retry-After parses as 0 and is raised to 1 second
                    // below. Larger values are capped at 300.
                    int.TryParse(response.Headers["Retry-After"], out seconds);
                    response.Dispose();
                    // 401, 403, 409 and 426 become LicenseDeniedException, which makes Begin drop
                    // the lease and the stored session.
                    if (code == 401 || code == 403) throw new LicenseDeniedException("Подписка закончилась, отозвана или ключ не подходит");
                    if (code == 426) throw new LicenseDeniedException("Обновите Waystone: закройте программу и запустите лоадер.");
                    if (code == 409) throw new LicenseDeniedException("Ключ уже используется. Закрой другую копию и подожди до минуты.");
                    if (code == 429) throw new RateLimitedException(Math.Max(1, Math.Min(300, seconds)));
                    if (code >= 500) throw new InvalidOperationException("Сервер временно недоступен. Повторите попытку позже.");
                    // Other non-success responses are operational failures, not reasons to delete a valid device binding.
                }
                // Cancellation by the caller is reported as a cancellation, not as a timeout.
                if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                if (timer.IsCancellationRequested || failure.Status == WebExceptionStatus.Timeout) throw new InvalidOperationException("Превышено время ожидания. Проверьте соединение и повторите загрузку.");
                if (failure.Status == WebExceptionStatus.TrustFailure || failure.Status == WebExceptionStatus.SecureChannelFailure)
                    throw new InvalidOperationException("Не удалось установить защищённое соединение. Проверьте дату и обновления Windows.");
                throw new InvalidOperationException("Не удалось подключиться к серверу. Проверьте интернет и повторите попытку.");
            }
        }
    }
    /// <summary>
    /// Signs the JSON payload with the device key using SHA-256 and attaches the public key, so the
    /// server can check the signature and match DeviceId. key is set only on activation, and ticket
    /// only for AuthorizedPost.
    /// </summary>
    internal object Proof(string challenge, string key, string token, string ticket)
    {
        var d = fingerprint.Value;
        var raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
        {
            device = DeviceId,
            hwid = Hwid,
            fingerprint = d,
            challenge = challenge,
            key = key,
            session = token,
            ticket = ticket,
            at = 1791563939322L
        }));
        return new { payload = Convert.ToBase64String(raw), signature = Convert.ToBase64String(device.SignData(raw, "SHA256")), key = pub };
    }
    string Challenge(System.Threading.CancellationToken cancellation)
    {
        // The challenge reply is limited to 4096 bytes. Its value becomes the nonce that Accept
        // later requires in the lease.
        return new JavaScriptSerializer().Deserialize<ChallengeResponse>(Encoding.UTF8.GetString(Post("/api/challenge", new { device = DeviceId }, 4096, cancellation))).challenge;
    }
    internal void Activate(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) { Message = "Введи ключ доступа"; return; }
        Begin(key.Trim());
    }
    /// <summary>
    /// Does nothing without a session, while a request is running, after disposal, or before
    /// nextRenew unless force is set.
    /// </summary>
    internal void Poll(bool force = false)
    {
        lock (gate) { if (disposed || busy || session == null || (!force && Clock < nextRenew)) return; }
        Begin(null);
    }
    void Begin(string key)
    {
        int generation;
        string token;
        // busy is set under the lock before the task starts, so a second Begin or an
        // AuthorizedPost cannot overlap this one.
        lock (gate) { if (disposed || busy) return; busy = true; generation = epoch; token = session; Message = "Проверка доступа…"; }
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                using (var lease = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                lease.CancelAfter(VerificationTimeoutMs);
                string challenge = Challenge(lease.Token);
                // sent is taken after the challenge arrives and before the lease request, so the
                // lease window is counted from a point no later than the server issued it.
                long sent = Clock;
                var response = new JavaScriptSerializer().Deserialize<LeaseEnvelope>(Encoding.UTF8.GetString(Post(key == null ? "/api/renew" : "/api/activate", Proof(challenge, key, token, null), 24576, lease.Token)));
                long received = Clock;
                lock (gate)
                {
                    // A Suspend or Dispose during the request bumped epoch, so this reply is
                    // dropped. The finally block still clears busy.
                    if (disposed || epoch != generation) return;
                    policy.Accept(response, challenge, DeviceId, sent, received);
                    session = policy.Current.session;
                    // If the session cannot be persisted, the lease is withdrawn. The thrown
                    // exception reaches the general handler, which shows its message and schedules
                    // a retry.
                    if (!TrySave())
                    {
                        policy.Clear();
                        throw new InvalidOperationException("Не удалось сохранить привязку устройства. Проверьте свободное место и права на папку программы, затем повторите попытку.");
                    }
                    failures = 0;
                    // The next renewal comes 27–30 s after success, inside the 60 s maximum lease
                    // length that LicensePolicy accepts.
                    nextRenew = Clock + 27000 + retryJitter.Next(0, 3001);
                    Message = "Доступ активен";
                }
                }
            }
            catch (LicenseDeniedException failure)
            {
                lock (gate)
                {
                    if (!disposed && epoch == generation)
                    {
                        policy.Clear();
                        // The session is forgotten and saved as null, so Poll stops renewing until
                        // a key is entered again.
                        session = null;
                        Message = failure.Message;
                        if (!TrySave()) Message += " Не удалось сохранить состояние доступа. Проверьте права на папку программы.";
                    }
                }
            }
            catch (Exception failure)
            {
                lock (gate)
                {
                    if (!disposed && epoch == generation)
                    {
                        Message = failure is InvalidOperationException ? failure.Message : "Не удалось проверить доступ";
                        failures = Math.Min(failures + 1, 3);
                        var limited = failure as RateLimitedException;
                        // Backoff is 3000·2^failures, capped at 15 s, so 6 s, 12 s, then 15 s,
                        // plus up to 1 s of jitter. A 429 uses the server's Retry-After instead.
                        nextRenew = Clock + (limited != null ? limited.RetrySeconds * 1000 : Math.Min(15000, 3000 * (1 << failures))) + retryJitter.Next(0, 1001);
                    }
                }
            }
            finally { lock (gate) { busy = false; if (disposed) device.Dispose(); } }
        });
    }
    /// <summary>
    /// Bumping epoch discards any renewal in flight. The lease is cleared because ticks across
    /// sleep cannot be trusted, and nextRenew 0 lets the next Poll run at once.
    /// </summary>
    internal void Suspend()
    {
        lock (gate)
        {
            epoch++;
            policy.Clear();
            nextRenew = 0;
            Message = "Нужна повторная проверка после сна";
        }
    }
    /// <summary>
    /// Runs synchronously on the caller's thread. It holds busy for the whole request so no renewal
    /// runs at the same time. Throws unless a lease is active and a session exists.
    /// </summary>
    internal byte[] AuthorizedPost(string path, string ticket, int limit)
    {
        string token;
        lock (gate)
        {
            if (disposed || busy || !Allowed || session == null) throw new InvalidOperationException("Сначала активируй ключ");
            busy = true;
            token = session;
        }
        try { return Post(path, Proof(Challenge(stop.Token), null, token, ticket), limit, stop.Token); }
        finally { lock (gate) { busy = false; if (disposed) device.Dispose(); } }
    }

    /// <summary>
    /// launch runs before disposal; if it throws, Dispose is not reached.
    /// </summary>
    internal void TransferTo(Action launch)
    {
        launch();
        Dispose();
    }
    /// <summary>
    /// Cancelling stop aborts any request in progress. The event is unsubscribed outside the lock.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; epoch++; policy.Clear(); if (!busy) device.Dispose(); } Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerModeChanged; stop.Cancel(); }
}
