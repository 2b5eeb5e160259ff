/*
 * Holds licence data in two forms. The JSON-mapped types (payload, certificate, activation result)
 * use snake_case wire names through System.Text.Json attributes. LicenseInfo holds a licence for
 * display and derives its state from the tier, the billing model and dates compared against
 * DateTime.UtcNow. Those derived flags (IsPro, IsSubscription, IsOfflineGraceExceeded,
 * IsUpdatesValid) feed the badge, status and warning strings. As a result, the text can change
 * over time with no field being written.
 */
using System;
using System.Text.Json.Serialization;

namespace alreTia.Models
{
    public class LicensePayload
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "Pro";

        [JsonPropertyName("billing_model")]
        public string BillingModel { get; set; } = "Perpetual"; // Perpetual o Subscription

        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; } = string.Empty;

        [JsonPropertyName("customer_email")]
        public string CustomerEmail { get; set; } = string.Empty;

        [JsonPropertyName("machine_id")]
        public string MachineId { get; set; } = string.Empty;

        /// <summary>
        /// Null means the payload carries no expiry date. For subscriptions, LicenseInfo.IsPro then
        /// evaluates to false.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public DateTime? ExpiresAt { get; set; }

        [JsonPropertyName("updates_until")]
        public DateTime UpdatesUntil { get; set; }

        [JsonPropertyName("build_date")]
        public DateTime BuildDate { get; set; }

        /// <summary>
        /// This default applies only at construction. Deserialized JSON that contains issued_at
        /// overwrites it, while JSON without that field keeps the construction time.
        /// </summary>
        [JsonPropertyName("issued_at")]
        public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    }

    public class LicenseCertificate
    {
        [JsonPropertyName("payload")]
        public LicensePayload Payload { get; set; } = new LicensePayload();

        /// <summary>
        /// This is stored as text next to the parsed Payload. Nothing in this class keeps the two
        /// in step.
        /// </summary>
        [JsonPropertyName("raw_payload_json")]
        public string RawPayloadJson { get; set; } = string.Empty;

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;

        [JsonPropertyName("last_verified_at")]
        public DateTime LastVerifiedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// The licence server's answer to an activation (also what LicenseService.ActivateAsync returns):
    /// Certificate is present only when the server confirmed the key.
    /// </summary>
    public class LicenseActivationResult
    {
        [JsonPropertyName("activated")]
        public bool Activated { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("certificate")]
        public LicenseCertificate? Certificate { get; set; }
    }

    public class LicenseInfo
    {
        public LicenseTier Tier { get; set; }
        public string BillingModel { get; set; } = "Perpetual";
        public string LicenseKey { get; set; } = string.Empty;
        public string LicenseHolder { get; set; } = "Usuario Comunidad";
        public string CustomerEmail { get; set; } = string.Empty;
        public DateTime? ExpirationDate { get; set; }
        public DateTime UpdatesUntil { get; set; } = DateTime.UtcNow.AddYears(1);
        public DateTime AssemblyBuildDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// The default ping is the construction time, so a new subscription LicenseInfo starts
        /// inside the offline grace window.
        /// </summary>
        public DateTime? LastPingUtc { get; set; } = DateTime.UtcNow;
        public string DeviceFingerprint { get; set; } = string.Empty;

        // Calculated Properties
        public bool IsPro => (Tier == LicenseTier.ProCommercial || Tier == LicenseTier.NetworkEnterprise) && !IsOfflineGraceExceeded && (!IsSubscription || (ExpirationDate.HasValue && DateTime.UtcNow < ExpirationDate.Value));
        /// <summary>
        /// The match is case-insensitive. A billing model other than these two makes both
        /// IsPerpetual and IsSubscription false.
        /// </summary>
        public bool IsPerpetual => BillingModel.Equals("Perpetual", StringComparison.OrdinalIgnoreCase);
        public bool IsSubscription => BillingModel.Equals("Subscription", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only perpetual licences are limited. For example, a build dated one day after
        /// UpdatesUntil fails, while a build dated on or before UpdatesUntil passes.
        /// </summary>
        public bool IsUpdatesValid => !IsPerpetual || (AssemblyBuildDate <= UpdatesUntil);
        /// <summary>
        /// This uses a strict comparison: a last ping exactly 15.0 days ago is still inside the
        /// grace window, but 15.1 days is exceeded. A null ping counts as exceeded at once.
        /// </summary>
        public bool IsOfflineGraceExceeded => IsSubscription && (!LastPingUtc.HasValue || (DateTime.UtcNow - LastPingUtc.Value).TotalDays > 15);

        public string StatusBadge
        {
            get
            {
                if (!IsPro) return "FREE EDITION";
                if (IsPerpetual) return "PRO PERPETUA";
                return "PRO SUSCRIPCIÓN";
            }
        }

        public string FormattedStatusText
        {
            get
            {
                if (!IsPro)
                {
                    // The grace check comes first, so a subscription that is both expired and
                    // offline too long shows the grace message.
                    if (IsSubscription && IsOfflineGraceExceeded)
                        return "Suscripción PRO requerida (Período de gracia offline de 15 días excedido. Conecte a Internet).";
                    if (IsSubscription && ExpirationDate.HasValue && DateTime.UtcNow >= ExpirationDate.Value)
                        return $"Suscripción PRO Vencida el {ExpirationDate.Value:dd/MM/yyyy}.";
                    return "Versión Gratuita / Community Edition";
                }

                if (IsPerpetual)
                    return $"Licencia PRO Perpetua Activa (Actualizaciones incluidas hasta: {UpdatesUntil:dd/MM/yyyy})";

                // Subscriptions only reach this point with a date set. "Indefinido" therefore
                // shows only for an active Pro licence whose billing model is neither Perpetual
                // nor Subscription.
                string exp = ExpirationDate.HasValue ? ExpirationDate.Value.ToString("dd/MM/yyyy") : "Indefinido";
                return "Licencia PRO Suscripción Activa (Vence: " + exp + ")";
            }
        }

        public string UpdatesWarningMessage
        {
            get
            {
                if (IsPerpetual && !IsUpdatesValid)
                {
                    return $"Su licencia perpetua cubre actualizaciones compiladas hasta el {UpdatesUntil:dd/MM/yyyy}. Esta versión fue compilada el {AssemblyBuildDate:dd/MM/yyyy}. Puede renovar su plan de actualizaciones o volver a su instalador autorizado.";
                }
                // An empty string means no warning is due.
                return string.Empty;
            }
        }
    }
}
