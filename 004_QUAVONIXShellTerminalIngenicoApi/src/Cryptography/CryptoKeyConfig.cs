/*
 * Holds one shared key store object that is created on first read through double-checked locking.
 * The setter takes effect only while no instance exists, so a subclass must be assigned before the
 * first read. The base GetKey returns empty text and SaveKey does nothing.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography
{
    public class CryptoKeyConfig
    {
        private static CryptoKeyConfig _instance;
        private static readonly object _syncObj = new object();

        public static CryptoKeyConfig Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (_syncObj)
                {
                    if (_instance == null)
                    {
                        _instance = new CryptoKeyConfig();
                    }

                    return _instance;
                }
            }
            set
            {
                lock (_syncObj)
                {
                    if (_instance == null)
                    {
                        _instance = value;
                    }
                }
            }
        }

        public virtual string GetKey()
        {
            return "";
        }

        public virtual void SaveKey(string key)
        {
        }
    }
}
