/*
 * Holds a 32-byte key and a 32-byte IV for the current user. They are either loaded from a 64-byte
 * key file or derived from a password and then written to such a file. The key file's location can
 * be remembered in ProfileConfiguration.EncryptionKeyPath as Base64 of the path, encrypted with
 * fixed TripleDES settings from CryptConfiguration. Reload first moves any pending encrypted path
 * from the user's store file into the configuration, then imports the key file that path names.
 * CreateNewKey and ImportPublicKey both set the key file path, fill the key and IV, mark the
 * configuration and then remember or forget the path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions;
using Utils;

namespace MiddleLayerSubsystems.Crypt
{
    public class CryptingProperties : MarshalByRefObject, ICryptingProperties
    {
        private readonly ProfileConfiguration _configuration;
        /// <summary>
        /// Set only by CreateNewKey and ImportPublicKey, and so also through Reload; it stays null
        /// until one of them runs.
        /// </summary>
        private string _keyFilePath;
        private byte[] _key;
        private byte[] _iv;
        private ILoggedUserContext _userContext;

        /// <summary>
        /// Only checks arguments and loads no key, so Key and IV throw until Reload, CreateNewKey
        /// or ImportPublicKey fills them.
        /// </summary>
        public CryptingProperties(ILoggedUserContext userContext, ProfileConfiguration configuration)
        {
            if (userContext == null)
                throw new ArgumentNullException("userContext");
            if (string.IsNullOrEmpty(userContext.CryptingStoreKeyFilePath))
                throw new ArgumentException("userContext");
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            _configuration = configuration;
            _userContext = userContext;
        }

        public string KeyFilePath
        {
            get { return _keyFilePath; }
        }

        private void SetKeyFilePath(string path)
        {
            _keyFilePath = path;
        }

        public bool IsKeySet
        {
            // Reading this can clear the key and IV as a side effect: CheckExist drops them when
            // the key file has gone missing.
            get { return _key != null && _iv != null && CheckExist(); }
        }

        private bool CheckExist()
        {
            if (File.Exists(_keyFilePath))
            {
                return true;
            }
            else
            {
                _iv = null;
                _key = null;
                return false;
            }
        }

        public byte[] Key
        {
            get
            {
                if (_key == null)
                    throw new EncryptionKeyNotFound();
                return _key;
            }
        }

        private void SetKey(byte[] value)
        {
            _key = value;
        }

        public byte[] IV
        {
            get
            {
                if (_iv == null)
                    throw new EncryptionKeyNotFound();
                return _iv;
            }
        }

        private void SetIV(byte[] value)
        {
            _iv = value;
        }

        public bool IsPathRemembered
        {
            // True when any path is stored, whether saved by SaveKeyPath or moved in by Reload; an
            // empty string means none.
            get { return _configuration.EncryptionKeyPath != string.Empty; }
        }

        public void Reload()
        {
            // A store file, if present, holds already-encrypted path bytes. They replace the
            // remembered path and the file is deleted, so it is consumed once. Read or delete
            // errors are logged and this step is skipped.
            if (File.Exists(_userContext.CryptingStoreKeyFilePath))
            {
                try
                {
                    var encryptedPathBytes = File.ReadAllBytes(_userContext.CryptingStoreKeyFilePath);
                    _configuration.EncryptionKeyPath = Convert.ToBase64String(encryptedPathBytes);
                    File.Delete(_userContext.CryptingStoreKeyFilePath);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(_userContext, ex);
                }
            }
            if (_configuration.EncryptionKeyPath != string.Empty)
            {
                // Passing true re-encrypts and stores the same path again. A failed import clears
                // the key and the remembered path before rethrowing, so the next Reload does not
                // retry the same file.
                string path = DecryptData(Convert.FromBase64String(_configuration.EncryptionKeyPath));
                try
                {
                    ImportPublicKey(path, true);
                }
                catch (CryptoException ex)
                {
                    Reset();
                    DeletePathToAESKeyFile();
                    throw ex;
                }
            }
            else
            {
                // With no remembered path, any key from an earlier load is dropped.
                Reset();
            }
        }

        private static string DecryptData(byte[] buffer)
        {
            // Key and IV are fixed values from CryptConfiguration, so this only reverses what
            // EncryptData produced.
            SymmetricAlgorithm sa = new TripleDESCryptoServiceProvider();
            sa.IV = CryptConfiguration.CryptAesKeyIV;
            sa.Key = CryptConfiguration.CryptAesKeyIVKey;
            MemoryStream ms = new MemoryStream();
            CryptoStream decryptStream = new CryptoStream(ms, sa.CreateDecryptor(), CryptoStreamMode.Write);
            decryptStream.Write(buffer, 0, buffer.Length);
            // FlushFinalBlock decrypts the last block and strips the padding. The memory stream is
            // then rewound so the reader sees the plaintext from its start.
            decryptStream.FlushFinalBlock();
            ms.Position = 0;
            var streamReader = new StreamReader(ms);
            var path = streamReader.ReadToEnd();
            streamReader.Close();
            return path;
        }

        private static byte[] EncryptData(string filePath)
        {
            SymmetricAlgorithm sa = new TripleDESCryptoServiceProvider();
            sa.IV = CryptConfiguration.CryptAesKeyIV;
            sa.Key = CryptConfiguration.CryptAesKeyIVKey;
            MemoryStream ms = new MemoryStream();
            CryptoStream encryptStream = new CryptoStream(ms, sa.CreateEncryptor(), CryptoStreamMode.Write);
            var streamWriter = new StreamWriter(encryptStream);
            streamWriter.Write(filePath);
            // The writer buffers characters, so Flush must push them into the crypto stream before
            // FlushFinalBlock pads and encrypts the last block; otherwise the tail of the path
            // would be lost.
            streamWriter.Flush();
            encryptStream.FlushFinalBlock();
            var encryptedBytes = ms.ToArray();
            streamWriter.Close();
            return encryptedBytes;
        }

        /// <summary>
        /// Concatenates first then second; for example, 16 and 16 bytes give 32, with second
        /// starting at index 16.
        /// </summary>
        private static byte[] MergeHalfHashParts(byte[] first, byte[] second)
        {
            byte[] mergedHash = new byte[first.Length + second.Length];
            Array.Copy(first, 0, mergedHash, 0, first.Length);
            Array.Copy(second, 0, mergedHash, first.Length, second.Length);
            return mergedHash;
        }

        /// <summary>
        /// Order matters: the path is set first so HandleSaveKeyPath remembers it, and the key and
        /// IV must be derived before SaveKeyToFile copies them. An existing file at saveKeyPath is
        /// overwritten.
        /// </summary>
        public void CreateNewKey(string saveKeyPath, byte[] password, bool setAsDefault)
        {
            SetKeyFilePath(saveKeyPath);
            DeriveKeyFromPassword(password);
            SaveKeyToFile(saveKeyPath);
            _configuration.HasEncryptionKeyEverBeenSet = true;
            HandleSaveKeyPath(setAsDefault);
        }

        /// <summary>
        /// A read failure surfaces as CryptoFileException before the configuration or the
        /// remembered path is touched, though the key file path has already changed.
        /// </summary>
        public void ImportPublicKey(string keyFile, bool setAsDefault)
        {
            SetKeyFilePath(keyFile);
            ReadKeyFromFile();
            _configuration.HasEncryptionKeyEverBeenSet = true;
            HandleSaveKeyPath(setAsDefault);
        }

        public void Reset()
        {
            SetIV(null);
            SetKey(null);
        }

        public void DeletePathToAESKeyFile()
        {
            _configuration.EncryptionKeyPath = string.Empty;
        }

        private void HandleSaveKeyPath(bool setAsDefault)
        {
            if (setAsDefault)
            {
                SaveKeyPath(_keyFilePath);
            }
            else
            {
                DeletePathToAESKeyFile();
            }
        }

        private void SaveKeyPath(string filepath)
        {
            _configuration.EncryptionKeyPath = Convert.ToBase64String(EncryptData(filepath));
        }

        /// <summary>
        /// The file must be exactly 64 bytes: bytes 0-31 become the key and 32-63 the IV. A missing
        /// file or a wrong length, like any other error here, is rethrown wrapped in a
        /// CryptoFileException, and in those two cases the previous key and IV stay as they were.
        /// </summary>
        private void ReadKeyFromFile()
        {
            try
            {
                if (!File.Exists(_keyFilePath))
                {
                    throw new EncryptionKeyNotFound();
                }
                byte[] keyFileBytes = File.ReadAllBytes(_keyFilePath);
                if (keyFileBytes.Length != 64)
                {
                    throw new CryptoFileException();
                }
                _key = new byte[32];
                _iv = new byte[32];
                Array.Copy(keyFileBytes, 0, _key, 0, 32);
                Array.Copy(keyFileBytes, 32, _iv, 0, 32);
                _configuration.HasEncryptionKeyEverBeenSet = true;
            }
            catch (Exception ex)
            {
                throw new CryptoFileException(ex);
            }
        }

        private void SaveKeyToFile(string outputFile)
        {
            // Uses the same 64-byte layout that ReadKeyFromFile expects, with the key in the first
            // half and the IV in the second.
            byte[] keyFileBytes = new byte[64];
            Array.Copy(_key, 0, keyFileBytes, 0, 32);
            Array.Copy(_iv, 0, keyFileBytes, 32, 32);

            File.WriteAllBytes(outputFile, keyFileBytes);
        }

        private void DeriveKeyFromPassword(byte[] password)
        {
            // A new random salt is drawn on every call and is not stored, so the same password
            // gives a different key each time; the key can only be recovered from the saved file.
            byte[] salt = new byte[16];
            using (var random = new RNGCryptoServiceProvider())
                random.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256))
            {
                // Successive GetBytes calls continue one PBKDF2 output stream, so the IV is the
                // next 32 bytes after the key rather than a copy of it.
                _key = pbkdf2.GetBytes(32);
                _iv = pbkdf2.GetBytes(32);
            }
        }
    }
}
