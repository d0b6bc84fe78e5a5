/*
 * Keeps a signed, short-lived authorization (a lease) for this device and answers which company
 * identifiers it covers. Verify checks an RSA SHA-256 signature over a Base64 JSON payload, then
 * the lease's fields, device binding and time window; Current, Activate, Refresh and Allows all
 * depend on it. Activate trades a code for a device token and a first lease, and Refresh renews
 * the lease with that token. Both write into store.State under store.Gate and then save. Refresh
 * sets a 15-minute backoff on failure, and Current refuses to work if the clock has moved back
 * behind LastSeenUtc.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace CaldaTor
{
    public sealed class LicenseClient
    {
        public const string Origin = "https://gestor.example";
        readonly Storage store;
        /// <summary>
        /// RSA public key in the XML form that FromXmlString reads.
        /// </summary>
        readonly string publicKey;

        public LicenseClient(Storage storage, string key)
        {
            store = storage;
            publicKey = key;
        }

        /// <summary>
        /// Throws on any failure instead of returning null, so callers treat "no exception" as
        /// valid. The now argument is in Unix seconds, the same unit as the lease's time fields.
        /// </summary>
        public static Lease Verify(SignedLease signed, string key,
                      string device, long now)
        {
            // The length caps limit decoding and verification work before Base64 is touched. A
            // malformed Base64 string still throws, from FromBase64String.
            if (signed == null ||
                String.IsNullOrEmpty(signed.payload) ||
                signed.payload.Length > 24000 ||
                String.IsNullOrEmpty(signed.signature) ||
                signed.signature.Length > 2048)
            {
                throw new Exception(
                    "Licença ausente ou inválida.");
            }
            byte[] payload =
                Convert.FromBase64String(signed.payload);
            byte[] signature =
                Convert.FromBase64String(signed.signature);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from being stored in the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                // The signature covers the raw decoded bytes, so the JSON is parsed only after
                // they are verified.
                if (!rsa.VerifyData(payload, CryptoConfig
                    .MapNameToOID("SHA256"), signature))
                    throw new Exception(
                        "Não foi possível confirmar a " +
                        "assinatura da licença.");
            }
            Lease lease = Storage.Json().Deserialize<Lease>(
                Encoding.UTF8.GetString(payload));
            // The time rules, traced with issuedAt 1000: validUntil must be above now, at most
            // 87400 and at most subscriptionUntil, and refreshAfter must fall between 1000 and
            // validUntil. issuedAt may run up to 300 seconds ahead of now. Duplicate identifiers
            // fail the Distinct count.
            if (lease == null || lease.version != 1 ||
                lease.issuer != "DRAREVIO" ||
                lease.audience != "DRAREVIO-Coletor" ||
                lease.deviceId != device ||
                String.IsNullOrWhiteSpace(lease.licenseId) ||
                lease.cnpjs == null || lease.maxCompanies < 1 ||
                lease.maxCompanies > 500 ||
                lease.cnpjs.Length > lease.maxCompanies ||
                lease.cnpjs.Distinct().Count() !=
                    lease.cnpjs.Length ||
                lease.cnpjs.Any(c => !Values.Cnpj(c)) ||
                lease.issuedAt > now + 300 ||
                lease.validUntil <= now ||
                lease.validUntil > lease.subscriptionUntil ||
                lease.validUntil - lease.issuedAt > 86400 ||
                lease.refreshAfter < lease.issuedAt ||
                lease.refreshAfter > lease.validUntil)
            {
                throw new Exception(
                    "Licença vencida ou com dados " +
                    "inconsistentes. Conecte à internet e " +
                    "atualize a assinatura.");
            }
            return lease;
        }

        public Lease Current()
        {
            // LastSeenUtc is stamped on each successful activation or refresh. If it lies more
            // than five minutes ahead of the clock, the clock was set back, and an expired lease
            // could otherwise pass Verify.
            if (store.State.LastSeenUtc >
                DateTime.UtcNow.AddMinutes(5))
                throw new Exception(
                    "A data do Windows foi alterada. Ajuste o " +
                    "relógio e atualize a licença.");
            return Verify(store.State.Lease, publicKey,
                store.State.DeviceId, Values.Now());
        }

        /// <summary>
        /// Prefers the server's own error text, cut to 240 characters by SafeText. Any parse
        /// failure or empty message falls back to a text with the HTTP status.
        /// </summary>
        string Error(HttpResult response)
        {
            try
            {
                var error = Storage.Json()
                    .Deserialize<ErrorReply>(
                        Encoding.UTF8.GetString(response.Bytes));
                if (error != null &&
                    !String.IsNullOrEmpty(error.error))
                    return Values.SafeText(error.error, 240);
            }
            catch
            {
            }
            return "Servidor de licenças indisponível (HTTP " +
                response.Status + ").";
        }

        /// <summary>
        /// Calling Trim means a null code throws before any request is sent.
        /// </summary>
        public void Activate(string code)
        {
            string body = Storage.Json().Serialize(new
            {
                code = code.Trim(),
                deviceId = store.State.DeviceId,
                machine = Environment.MachineName
            });
            HttpResult response = Network.Send(
                Origin + "/api/coletor/activate", body,
                "application/json", null, null);
            if (response.Status != 200)
                throw new Exception(Error(response));
            ActivationReply reply = Storage.Json()
                .Deserialize<ActivationReply>(
                    Encoding.UTF8.GetString(response.Bytes));
            // The token must be exactly 64 lowercase hex characters.
            if (reply == null || reply.deviceToken == null ||
                !System.Text.RegularExpressions.Regex
                    .IsMatch(reply.deviceToken, "^[a-f0-9]{64}$"))
                throw new Exception(
                    "Resposta de ativação inválida.");
            // Verified before the lock, so a bad lease leaves the stored state untouched. The
            // return value is not needed; only the exception matters.
            Verify(reply.lease, publicKey, store.State.DeviceId,
                Values.Now());
            lock (store.Gate)
            {
                store.State.DeviceToken = reply.deviceToken;
                store.State.Lease = reply.lease;
                // Clearing the retry time lets the next Refresh contact the server at once.
                store.State.LicenseRetryUtc = DateTime.MinValue;
                store.State.LastSeenUtc = DateTime.UtcNow;
                store.State.LicenseMessage = "Assinatura ativa.";
                store.Save();
            }
        }

        /// <summary>
        /// Returns whether a usable lease exists afterwards. Setting force skips both early exits,
        /// the refreshAfter check and the backoff.
        /// </summary>
        public bool Refresh(bool force)
        {
            long now = Values.Now();
            Lease current = null;
            try
            {
                current = Current();
            }
            catch
            {
            }
            // Example: with refreshAfter 5000 and now 4000, it returns true without a request.
            if (!force && current != null &&
                current.refreshAfter > now)
                return true;
            // While backing off, the answer is simply whether the stored lease is still valid.
            if (!force && store.State.LicenseRetryUtc >
                DateTime.UtcNow)
                return current != null;
            if (String.IsNullOrEmpty(store.State.DeviceToken))
            {
                store.State.LicenseMessage =
                    "Ative o aplicativo com o código da DRAREVIO.";
                return false;
            }
            try
            {
                string body = Storage.Json().Serialize(new
                {
                    deviceId = store.State.DeviceId
                });
                HttpResult response = Network.Send(
                    Origin + "/api/coletor/lease", body,
                    "application/json", null,
                    store.State.DeviceToken);
                // A rejected token clears the stored lease, so Current and Allows fail from then
                // on. It also backs off 15 minutes.
                if (response.Status == 401 ||
                    response.Status == 403)
                {
                    lock (store.Gate)
                    {
                        store.State.Lease = null;
                        store.State.LicenseMessage =
                            Error(response);
                        store.State.LicenseRetryUtc =
                            DateTime.UtcNow.AddMinutes(15);
                        store.Save();
                    }
                    return false;
                }
                // Other statuses go to the catch below, which keeps whatever lease is stored.
                if (response.Status != 200)
                    throw new Exception(Error(response));
                LeaseReply reply = Storage.Json()
                    .Deserialize<LeaseReply>(
                        Encoding.UTF8.GetString(
                            response.Bytes));
                if (reply == null)
                    throw new Exception(
                        "Resposta de licença vazia.");
                // Checked against the now captured at entry, not a fresh clock read.
                Verify(reply.lease, publicKey,
                    store.State.DeviceId, now);
                lock (store.Gate)
                {
                    store.State.Lease = reply.lease;
                    store.State.LastSeenUtc = DateTime.UtcNow;
                    store.State.LicenseRetryUtc = DateTime.MinValue;
                    store.State.LicenseMessage = "Assinatura ativa.";
                    store.Save();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any network, parse or verify failure ends here. With a still-valid lease, the
                // message shows its local expiry, for example validUntil 86400 becomes 02/01 00:00
                // UTC before the local shift. Without one, it shows the error text.
                lock (store.Gate)
                {
                    store.State.LicenseRetryUtc =
                        DateTime.UtcNow.AddMinutes(15);
                    store.State.LicenseMessage = current != null ?
                        "Servidor indisponível. Autorização local " +
                        "válida até " +
                        new DateTime(1970, 1, 1, 0, 0, 0,
                            DateTimeKind.Utc)
                            .AddSeconds(current.validUntil)
                            .ToLocalTime().ToString("dd/MM HH:mm") +
                        "." : Values.SafeText(ex.Message, 240);
                    store.Save();
                }
                return current != null;
            }
        }

        /// <summary>
        /// Any failure in Current counts as not allowed: no lease, a clock set back, a bad
        /// signature or an expired lease. The match is an exact string comparison.
        /// </summary>
        public bool Allows(string cnpj)
        {
            try
            {
                return Current().cnpjs.Contains(cnpj);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// ToString returns Text, so list controls show the label while Id stays attached.
    /// </summary>
    public sealed class Choice
    {
        public string Id;
        public string Text;
        public override string ToString()
        {
            return Text;
        }
    }
}
