/*
 * Declares the key-holding contract and the user context it reads its store file path from, a
 * mutable per-profile setting pair, and two fixed byte arrays.
 */
namespace IBardCoreStructure.Configuration
{
    public interface ICryptingProperties
    {
        string KeyFilePath { get; }
        bool IsKeySet { get; }
        byte[] Key { get; }
        byte[] IV { get; }
        bool IsPathRemembered { get; }
        void Reload();
        void CreateNewKey(string saveKeyPath, byte[] password, bool setAsDefault);
        void ImportPublicKey(string keyFile, bool setAsDefault);
        void Reset();
        void DeletePathToAESKeyFile();
    }

    public interface ILoggedUserContext
    {
        string CryptingStoreKeyFilePath { get; }
    }

    public class ProfileConfiguration
    {
        /// <summary>
        /// Starts as empty rather than null; the tests read it back as Base64 text, not as a file
        /// path.
        /// </summary>
        private string _encryptionKeyPath = string.Empty;

        public string EncryptionKeyPath
        {
            get { return _encryptionKeyPath; }
            set { _encryptionKeyPath = value; }
        }

        public bool HasEncryptionKeyEverBeenSet { get; set; }
    }

    public static class CryptConfiguration
    {
        /// <summary>
        /// Each getter builds a new array, so a caller that changes the returned bytes does not
        /// affect later reads; this one has 8 bytes, the next one 24.
        /// </summary>
        public static byte[] CryptAesKeyIV
        {
            get { return new byte[] { 0x3A, 0x91, 0x5C, 0x07, 0xE2, 0x48, 0xB6, 0x1F }; }
        }

        public static byte[] CryptAesKeyIVKey
        {
            get
            {
                return new byte[]
                {
                    0x6D, 0x12, 0xC8, 0x9E, 0x37, 0xA4, 0x05, 0xF1, 0x58, 0xBB, 0x2E, 0x83,
                    0xD9, 0x40, 0x7C, 0x16, 0xE5, 0x29, 0x94, 0x6A, 0x0F, 0xC3, 0x71, 0xBE
                };
            }
        }
    }
}
