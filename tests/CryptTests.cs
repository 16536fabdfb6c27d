/*
 * Exercises CryptingProperties against temporary files. Each test gets a fresh folder, a
 * ProfileConfiguration and a user context whose store file lies in that folder, and Dispose
 * deletes the folder. Two instances that share one configuration are how a key created as default
 * is found again by Reload; tests that must not see another instance's default give that instance
 * its own configuration. The last two tests check IdentityStreamDecoratorProvider and
 * TriggeringFunction.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions;
using MiddleLayerSubsystems.Crypt;
using Xunit;

namespace MiddleLayerSubsystems.Tests
{
    public class CryptTests : IDisposable
    {
        private static readonly byte[] Password = Encoding.UTF8.GetBytes("correct horse battery staple");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly ProfileConfiguration _configuration = new ProfileConfiguration();
        private readonly UserContext _userContext;

        public CryptTests()
        {
            Directory.CreateDirectory(_folder);
            // This context takes the full path of the store file, unlike the example's context,
            // which takes a folder.
            _userContext = new UserContext(Path.Combine(_folder, "store.key"));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string KeyPath
        {
            get { return Path.Combine(_folder, "key.bin"); }
        }

        [Fact]
        public void CreateNewKeyWritesKeyFileAndRemembersPathOnlyAsDefault()
        {
            var properties = new CryptingProperties(_userContext, _configuration);
            properties.CreateNewKey(KeyPath, Password, true);

            Assert.True(properties.IsKeySet);
            // The key file holds Key followed by IV, 64 bytes in all.
            Assert.Equal(properties.Key.Concat(properties.IV), File.ReadAllBytes(KeyPath));
            Assert.Equal(64, File.ReadAllBytes(KeyPath).Length);
            Assert.True(_configuration.HasEncryptionKeyEverBeenSet);
            Assert.True(properties.IsPathRemembered);
            // The remembered path is not kept as plain text, since the file name does not appear
            // in the configuration.
            Assert.DoesNotContain("key.bin", _configuration.EncryptionKeyPath);

            properties.CreateNewKey(KeyPath, Password, false);
            Assert.False(properties.IsPathRemembered);
            var firstKey = properties.Key;
            // A password that differs only in letter case must still change the first 16 key
            // bytes.
            properties.CreateNewKey(KeyPath, Encoding.UTF8.GetBytes("correct HORSE battery staple"), false);
            Assert.NotEqual(firstKey.Take(16), properties.Key.Take(16));
        }

        [Fact]
        public void ImportPublicKeyReadsKeyFileAndRejectsBadFiles()
        {
            // A separate configuration keeps the creator's default out of the importer's view.
            var creator = new CryptingProperties(_userContext, new ProfileConfiguration());
            creator.CreateNewKey(KeyPath, Password, false);
            var importer = new CryptingProperties(_userContext, _configuration);
            Assert.Throws<EncryptionKeyNotFound>(() => importer.Key);
            Assert.Throws<EncryptionKeyNotFound>(() => importer.IV);

            importer.ImportPublicKey(KeyPath, true);
            Assert.Equal(creator.Key, importer.Key);
            Assert.Equal(creator.IV, importer.IV);
            Assert.True(importer.IsPathRemembered);

            Assert.Throws<CryptoFileException>(() => importer.ImportPublicKey(Path.Combine(_folder, "missing.bin"), false));
            var shortFile = Path.Combine(_folder, "short.bin");
            // One byte short of the 64-byte key file, which must be rejected without setting a
            // key.
            File.WriteAllBytes(shortFile, new byte[63]);
            var fresh = new CryptingProperties(_userContext, new ProfileConfiguration());
            Assert.Throws<CryptoFileException>(() => fresh.ImportPublicKey(shortFile, false));
            Assert.False(fresh.IsKeySet);
        }

        [Fact]
        public void ReloadRestoresRememberedKeyAndTakesStoredPathFile()
        {
            var first = new CryptingProperties(_userContext, _configuration);
            first.CreateNewKey(KeyPath, Password, true);
            var second = new CryptingProperties(_userContext, _configuration);
            second.Reload();
            Assert.Equal(first.Key, second.Key);
            Assert.Equal(KeyPath, second.KeyFilePath);

            // EncryptionKeyPath holds Base64 text; its decoded bytes are written to the store file
            // to model a path kept there rather than in the configuration.
            File.WriteAllBytes(_userContext.CryptingStoreKeyFilePath, Convert.FromBase64String(_configuration.EncryptionKeyPath));
            var other = new ProfileConfiguration();
            var third = new CryptingProperties(_userContext, other);
            // Reload is expected to copy the stored value into the empty configuration, load the
            // same key and delete the store file.
            third.Reload();
            Assert.Equal(first.IV, third.IV);
            Assert.Equal(_configuration.EncryptionKeyPath, other.EncryptionKeyPath);
            Assert.False(File.Exists(_userContext.CryptingStoreKeyFilePath));
        }

        [Fact]
        public void ReloadForgetsVanishedKeyAndLeavesNoKeyWhenNothingIsRemembered()
        {
            var properties = new CryptingProperties(_userContext, _configuration);
            properties.CreateNewKey(KeyPath, Password, true);
            File.Delete(KeyPath);
            // Once the remembered key file is deleted, Reload throws and forgets the path, leaving
            // no key.
            Assert.ThrowsAny<CryptoException>(() => properties.Reload());
            Assert.False(properties.IsPathRemembered);
            Assert.Throws<EncryptionKeyNotFound>(() => properties.Key);

            properties.CreateNewKey(KeyPath, Password, false);
            // With no remembered path, Reload clears even a key that was just created in memory.
            properties.Reload();
            Assert.False(properties.IsKeySet);
            Assert.Throws<EncryptionKeyNotFound>(() => properties.IV);
        }

        [Fact]
        public void IdentityStreamDecoratorHandsStreamsBackUnchanged()
        {
            StreamDecoratorProvider provider = new IdentityStreamDecoratorProvider();
            using (var stream = new MemoryStream(new byte[10]))
            {
                Assert.Same(stream, provider.DecorateUploadStream(stream));
                Assert.Same(stream, provider.DecorateDownloadStream(stream));
                // The size estimate equals the stream length, 10.
                Assert.Equal(10, provider.EvaluateUploadStreamSize(stream));
            }
            Assert.Equal(0, provider.GetFileDecoratorNumber());
        }

        [Fact]
        public void TriggeringFunctionFiresOnFullWindowWhoseSumIsMultipleOfModulo()
        {
            var trigger = new TriggeringFunction { BufferLength = 3, Modulo = 5 };
            // Pushes before the window of 3 is full never fire, even though the sum so far, 5, is
            // a multiple of 5.
            Assert.False(trigger.Push(5));
            Assert.False(trigger.Push(1));
            // The window 5, 1, 4 sums to 10, a multiple of 5, so it fires.
            Assert.True(trigger.Push(4));

            // The window starts over after firing: 1, 4, 5 would sum to 10, but this push is
            // expected not to fire.
            Assert.False(trigger.Push(5));
            Assert.False(trigger.Push(1));
            // The values 5, 1, 1 fill the window but sum to 7.
            Assert.False(trigger.Push(1));
            // The window slides to 1, 1, 3, which sums to 5 and fires.
            Assert.True(trigger.Push(3));
        }

        private sealed class UserContext : ILoggedUserContext
        {
            public UserContext(string cryptingStoreKeyFilePath)
            {
                CryptingStoreKeyFilePath = cryptingStoreKeyFilePath;
            }

            public string CryptingStoreKeyFilePath { get; private set; }
        }
    }
}
