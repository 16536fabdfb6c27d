/*
 * Exercises IB24Profiles against a fresh shared data folder for each test, set in the constructor
 * and deleted in Dispose, and reopens the store with new instances to prove that changes reach the
 * file. It covers adding each credential kind, listing by sid, GUI and service auto-login,
 * removal, SaveAlt, and the import of an older TripleDES-encrypted BinaryFormatter profiles file.
 * The helpers at the end build that file with its type names rewritten to a different assembly
 * identity, so the import has to bind them by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using CymeVelCore;
using CymeVelCoreStructure.RemoteCommunication;
using Utils.Helpers;
using Xunit;

namespace MiddleLayerSubsystems.Tests
{
    public class ProfilesTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProfilesTests()
        {
            // Points every IB24Profiles in the test at this folder; reading the setting creates
            // the folder.
            CoreSettings.SharedDataDirectory = _folder;
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void AddOrUpdateCredentialsStoresEachKindAndOutlivesTheInstance()
        {
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new PlainAuthCredentials("alice", "S-1", "secret".ToCharArray()));
            profiles.AddOrUpdateCredentials(new AutoAuthCredentials("bob", "S-1", "hash", "alt", "old"));
            profiles.AddOrUpdateCredentials(new AuthCredentials("carol", "S-2"));
            // The same login under a second sid with a new password; the tests expect the password
            // to belong to the login, so alice on S-1 later reads "changed" too.
            profiles.AddOrUpdateCredentials(new PlainAuthCredentials("alice", "S-2", "changed".ToCharArray()));
            // An empty login, which must not appear as a profile: S-1 lists only alice and bob.
            profiles.AddOrUpdateCredentials(new AuthCredentials("", "S-1"));
            // The stored Password column must not equal the plain text.
            Assert.NotEqual("changed", profiles.ProfilesEntities.Users.First(u => u.Login == "alice").Password);

            var reopened = new IB24Profiles();
            Assert.Equal("changed", new string(((IPlainAuthCredentials)reopened.GetProfile("alice", "S-1")).Password));
            var bob = (IAutoAuthCredentials)reopened.GetProfile("bob", "S-1");
            Assert.Equal(new[] { "hash", "alt", "old" }, new[] { bob.SSOUserHash, bob.Alt, bob.OldAlt });
            // A plain AuthCredentials stays that exact type, not a subclass.
            Assert.IsType<AuthCredentials>(reopened.GetProfile("carol", "S-2"));
            Assert.Equal(2, reopened.GetProfiles("S-1").Count);
            // Defaults are expected to follow the first user added under each sid: alice for S-1
            // and carol for S-2, although alice joined S-2 later.
            Assert.Equal("alice", reopened.GetDefaultUser("S-1").Login);
            Assert.Equal("carol", reopened.GetDefaultUser("S-2").Login);
            // Only alice is expected among the service auto-login users.
            Assert.Equal(new[] { "alice" }, reopened.GetDefaultUsers().Select(u => u.Login));
        }

        [Fact]
        public void GetProfilesListsOnlyThatSid()
        {
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new PlainAuthCredentials("alice", "S-1", "secret".ToCharArray()));
            profiles.AddOrUpdateCredentials(new AuthCredentials("carol", "S-2"));

            var alice = Assert.IsAssignableFrom<IPlainAuthCredentials>(Assert.Single(profiles.GetProfiles("S-1")));
            Assert.Equal("alice", alice.Login);
            Assert.Equal("S-1", alice.Sid);
            // A login known only under another sid, or an unknown login, gives null rather than
            // throwing.
            Assert.Null(profiles.GetProfile("alice", "S-2"));
            Assert.Null(profiles.GetProfile("nobody", "S-1"));
        }

        [Fact]
        public void AutoLoginForGuiAndService()
        {
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new AuthCredentials("alice", "S-1"));
            profiles.AddOrUpdateCredentials(new AuthCredentials("bob", "S-1"));
            profiles.AddOrUpdateCredentials(new AuthCredentials("carol", "machine:"));

            profiles.SetAutoLoginGUI("alice", "S-1", false);
            // Turning off alice, the first user for S-1, leaves S-1 with no default; bob is not
            // promoted.
            Assert.Null(profiles.GetDefaultUser("S-1"));
            profiles.SetAutoLoginGUI("bob", "S-1", true);
            Assert.Equal("bob", profiles.GetDefaultUser("S-1").Login);

            profiles.SetAutoLoginService("alice", false);
            profiles.SetAutoLoginService("carol", true);
            var service = Assert.Single(profiles.GetDefaultUsers());
            Assert.Equal("carol", service.Login);
            // A profile stored under "machine:" is reported with the machine sid from
            // WindowsPrincipalHelper.
            Assert.Equal(WindowsPrincipalHelper.MachineSid, service.Sid);
        }

        [Fact]
        public void RemoveCredentialsByLoginRemovesSidThenWholeUser()
        {
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new AuthCredentials("alice", "S-1"));
            profiles.AddOrUpdateCredentials(new AuthCredentials("alice", "S-2"));

            // Removing one sid keeps the login's entry for its other sid.
            profiles.RemoveCredentialsByLogin("alice", "S-1");
            Assert.Null(profiles.GetProfile("alice", "S-1"));
            Assert.NotNull(profiles.GetProfile("alice", "S-2"));

            profiles.RemoveCredentialsByLogin("alice", "S-2");
            var reopened = new IB24Profiles();
            // Removing the last sid removes the Users row as well, and a reopened store shows both
            // tables empty.
            Assert.Empty(reopened.ProfilesEntities.Users);
            Assert.Empty(reopened.ProfilesEntities.UserSidSettings);
        }

        [Fact]
        public void SaveAltTurnsEntryIntoSsoCredentials()
        {
            var profiles = new IB24Profiles();
            profiles.AddOrUpdateCredentials(new PlainAuthCredentials("alice", "S-1", "secret".ToCharArray()));
            // SaveAlt takes no sid, yet it turns alice's plain entry on S-1 into auto credentials.
            profiles.SaveAlt("alice", "hash", "alt", "old");

            var sso = Assert.IsAssignableFrom<IAutoAuthCredentials>(new IB24Profiles().GetProfile("alice", "S-1"));
            Assert.Equal(new[] { "hash", "alt", "old" }, new[] { sso.SSOUserHash, sso.Alt, sso.OldAlt });
        }

        [Fact]
        public void MigratesOlderProfilesFileAndDeletesIt()
        {
            WriteOlderProfilesFile(new List<IB24Credentials>
            {
                OlderCredentials("bob", "S-1", false, false),
                OlderCredentials("alice", "S-1", true, false),
                OlderCredentials("dave", "machine:", true, false),
                OlderCredentials("carol", "machine:", false, true)
            });

            var profiles = new IB24Profiles();
            // The import deletes the file once it has been read.
            Assert.False(File.Exists(CoreSettings.ProfilesFilePath));
            Assert.Equal("pw-alice", new string(((IPlainAuthCredentials)profiles.GetProfile("alice", "S-1")).Password));
            Assert.True(profiles.ProfilesEntities.UserSidSettings.First(s => s.Users.Login == "alice").AutoLogGui);
            // carol, written under "machine:" with service auto-login, is expected under the sid
            // stored in the file, S-shared.
            Assert.NotNull(profiles.GetProfile("carol", "S-shared"));
            // dave, written under "machine:" with only GUI auto-login, is expected not to be
            // imported.
            Assert.False(profiles.ProfilesEntities.Users.Any(u => u.Login == "dave"));
        }

        [Fact]
        public void UnreadableOlderProfilesFileIsDeletedAndStoreStaysUsable()
        {
            // A file that cannot be decrypted or deserialized is deleted, and the store still
            // accepts new entries.
            File.WriteAllText(CoreSettings.ProfilesFilePath, "not a profiles file");

            var profiles = new IB24Profiles();
            Assert.False(File.Exists(CoreSettings.ProfilesFilePath));
            profiles.AddOrUpdateCredentials(new AuthCredentials("alice", "S-1"));
            Assert.NotNull(profiles.GetProfile("alice", "S-1"));
        }

        private static IB24Credentials OlderCredentials(string login, string sid, bool autoLoginGui, bool autoLoginService)
        {
            // Builds each entry through IB24Credentials' serialization constructor, with the
            // password set to "pw-" plus the login.
            var info = new SerializationInfo(typeof(IB24Credentials), new FormatterConverter());
            info.AddValue("login", login);
            info.AddValue("password", "pw-" + login);
            info.AddValue("sid", sid);
            info.AddValue("autoLoginGui", autoLoginGui);
            info.AddValue("autoLoginService", autoLoginService);
            return new IB24Credentials(info, new StreamingContext());
        }

        private static void WriteOlderProfilesFile(List<IB24Credentials> credentials)
        {
            // The file is TripleDES-encrypted with Resource's credential key and IV, and holds
            // three objects in order: -1, the sid string and the list.
            using (var des = new TripleDESCryptoServiceProvider { Key = Resource.CredentialsEncryptionKey, IV = Resource.CredentialsEncryptionIV })
            using (var stream = new CryptoStream(File.Create(CoreSettings.ProfilesFilePath), des.CreateEncryptor(), CryptoStreamMode.Write))
            {
                var formatter = new BinaryFormatter { Binder = new OlderAssemblyBinder() };
                formatter.Serialize(stream, -1);
                formatter.Serialize(stream, "S-shared");
                formatter.Serialize(stream, credentials);
            }
        }

        // Writes the types as an older assembly of another name and version would have.
        private sealed class OlderAssemblyBinder : SerializationBinder
        {
            /// <summary>
            /// The assembly identity written in place of the current one.
            /// </summary>
            private const string OlderAssembly = "Profiles, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                var current = typeof(IB24Credentials).Assembly.FullName;
                assemblyName = serializedType.Assembly.FullName.Replace(current, OlderAssembly);
                // Type names are rewritten too, since a generic list's full name embeds the
                // assembly-qualified name of its element type.
                typeName = serializedType.FullName.Replace(current, OlderAssembly);
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Used only for writing, so reading through it is not supported.
                throw new NotSupportedException();
            }
        }
    }
}
