/*
 * Runs a demo in the folder given as the first argument. It creates a password-based key file
 * through CryptingProperties and has a second instance find it again with Reload, then points the
 * shared data directory at the same folder and stores and lists one profile through IB24Profiles.
 * Both CryptingProperties instances get the same ProfileConfiguration and UserContext, which is
 * what lets the second one locate the key.
 */
using System;
using System.IO;
using System.Text;
using CymeVelCore;
using CymeVelCoreStructure.RemoteCommunication;
using IBardCoreStructure.Configuration;
using MiddleLayerSubsystems;
using MiddleLayerSubsystems.Crypt;

namespace Example
{
    internal sealed class UserContext : ILoggedUserContext
    {
        public UserContext(string folder)
        {
            CryptingStoreKeyFilePath = Path.Combine(folder, "store.key");
        }

        public string CryptingStoreKeyFilePath { get; private set; }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            // args[0] is required; running without an argument throws IndexOutOfRangeException.
            var folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            var userContext = new UserContext(folder);
            var configuration = new ProfileConfiguration();

            var keyPath = Path.Combine(folder, "my.key");
            // Passing true as setAsDefault is what lets the fresh instance below find this key on
            // Reload.
            new CryptingProperties(userContext, configuration)
                .CreateNewKey(keyPath, Encoding.UTF8.GetBytes("a long enough password"), true);
            var reloaded = new CryptingProperties(userContext, configuration);
            reloaded.Reload();
            Console.WriteLine("Key reloaded from {0}: {1}", reloaded.KeyFilePath, BitConverter.ToString(reloaded.Key, 0, 8));

            // Must be set before IB24Profiles is constructed so that its store is created in this
            // folder.
            CoreSettings.SharedDataDirectory = folder;
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new PlainAuthCredentials("alice", "S-1-5-21-1000", "secret".ToCharArray()));
            foreach (var profile in profiles.GetProfiles("S-1-5-21-1000"))
            {
                var plain = profile as IPlainAuthCredentials;
                Console.WriteLine("Profile {0} on {1}, password {2}", profile.Login, profile.Sid,
                    plain != null ? new string(plain.Password) : "(none)");
            }
        }
    }
}
