/*
 * Holds the Sofort credentials, project ID, API URL and active flag, shared through one lazily
 * loaded static instance.
 */
namespace GarreMex.Payment.Sofort
{
    internal class Config
    {
        public string Kundennummer;
        public string ProjektId;
        public string ApiKey;
        public bool Active;
        public string ApiUrl;

        private static Config _Default;

        internal static Config Default
        {
            get
            {
                // The first read loads and caches the instance; the setter replaces the cache.
                return _Default ?? (_Default = ACL.Sys.EtcHandler<Config>.LoadOrCreate("PAYMENT_SOFORT_CONFIG",
                    Tools.GetFullEtcPath("Sofort")));
            }
            set { _Default = value; }
        }
    }
}
