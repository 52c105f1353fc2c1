/*
 * Exposes the kiosk's configuration as application-scoped settings, each with a default for when
 * the config file leaves it out. Every value, numeric ones included, comes back as a string, so
 * callers parse it themselves. Tests override values in memory through the indexer.
 */
using System.Configuration;

namespace ValviVik.ATR.BOL.Properties
{
    /// <summary>
    /// The kiosk's application-scoped settings, read from the program's .exe.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One synchronized instance is shared by the whole process, so writes made through the
        /// indexer are seen everywhere.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("atr.db")]
        public string DatabaseFile { get { return (string)this["DatabaseFile"]; } }

        /// <summary>
        /// Tests set this to an assembly-qualified type name to choose the authorizer. Left empty,
        /// the tests expect TestPaymentAuthorizer and a logged warning.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PaymentAuthorization { get { return (string)this["PaymentAuthorization"]; } }

        /// <summary>
        /// The payment tests expect a payment to be refused when the card's batched total plus the
        /// new price goes over this amount.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string MaxCCBatchSpend { get { return (string)this["MaxCCBatchSpend"]; } }

        /// <summary>
        /// The tests expect the three rates to be added together and applied to the price.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public string TaxRate1 { get { return (string)this["TaxRate1"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public string TaxRate2 { get { return (string)this["TaxRate2"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public string TaxRate3 { get { return (string)this["TaxRate3"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TokenizerClientId { get { return (string)this["TokenizerClientId"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string CardReaderComport { get { return (string)this["CardReaderComport"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TokenizerUrl { get { return (string)this["TokenizerUrl"]; } }
    }
}
