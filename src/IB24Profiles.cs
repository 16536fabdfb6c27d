/*
 * Keeps saved login profiles in a local entity database and turns each stored user row into one of
 * three credential kinds, chosen by its PasswordType column. Writes go through the nested Visitor,
 * which sets PasswordType and Password; plain passwords are TripleDES-encrypted and Base64-encoded
 * with the resource key and IV. The profile query and update methods take ProfilesEntitiesLock.
 * The constructor opens the database and then runs MigrateIfNeeded, which reads an older encrypted
 * binary profiles file, repairs its sids, re-adds each entry through AddOrUpdateCredentials and
 * deletes the file. Saves go either straight to SaveChanges or through
 * DbLockedResistantSaveAction, which retries while the database reports a lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CymeVelCore;
using CymeVelCoreStructure.RemoteCommunication;
using CymeVelLocalDBManagement;
using Utils;
using Utils.Helpers;

namespace MiddleLayerSubsystems
{
  /// <summary>
  /// Deriving from MarshalByRefObject lets remoting callers in another application domain use this
  /// instance by reference instead of a copy.
  /// </summary>
  public class IB24Profiles : MarshalByRefObject, IIB24Profiles
  {
    private ProfilesEntities profilesEntities;
    /// <summary>
    /// Monitor locks are re-entrant, so the nested calls made while holding this lock do not
    /// deadlock on the same thread. These are AddOrUpdateCredentials calling GetDefaultUser and
    /// SetAutoLoginGUI, and MigrateIfNeeded calling FixSids and AddOrUpdateCredentials.
    /// </summary>
    private object profilesEntitiesLock;
    /// <summary>
    /// One provider is shared by all calls; Encrypt, Decrypt and the migration each create a fresh
    /// transform from it.
    /// </summary>
    private readonly TripleDESCryptoServiceProvider cryptic = new TripleDESCryptoServiceProvider();
    /// <summary>
    /// Guards only the save retry loop, separately from ProfilesEntitiesLock.
    /// </summary>
    private readonly object dbLock = new object();

    public IB24Profiles()
    {
      // The lock must exist before MigrateIfNeeded runs, since locking on a null reference throws.
      ProfilesEntitiesLock = new object();
      var db = new ProfilesDB(Path.Combine(CoreSettings.SharedDataDirectory, "Profiles.ib"));
      ProfilesEntities = db.ProfilesEntities;
      // Key and IV must be set before migration, which decrypts the old file and encrypts
      // passwords while re-adding them.
      cryptic.Key = Resource.CredentialsEncryptionKey;
      cryptic.IV = Resource.CredentialsEncryptionIV;
      MigrateIfNeeded();
    }

    public ProfilesEntities ProfilesEntities
    {
      get
      {
        return profilesEntities;
      }
      private set
      {
        profilesEntities = value;
      }
    }

    public object ProfilesEntitiesLock
    {
      get
      {
        return profilesEntitiesLock;
      }
      private set
      {
        profilesEntitiesLock = value;
      }
    }

    /// <summary>
    /// Reverses the Visitor's encoding. Type 1 decrypts the stored password, type 2 parses the
    /// stored SSO string, and type 3 carries only login and sid. Any other value throws
    /// NotSupportedException.
    /// </summary>
    private IAuthCredentials GetAuthCredentials(Users user, string guiSid)
    {
      if (user.PasswordType == 1)
        return new PlainAuthCredentials(user.Login, guiSid, Decrypt(user.Password));

      if (user.PasswordType == 2)
      {
        var ssoSavedCreds = SSOSavedCredentials.Create(user.Password);
        return new AutoAuthCredentials(user.Login, guiSid,
          ssoSavedCreds.SSOHash, ssoSavedCreds.Alt, ssoSavedCreds.OldAlt);
      }

      if (user.PasswordType == 3)
        return new AuthCredentials(user.Login, guiSid);

      throw new NotSupportedException("Unsupported passwordType: " + user.PasswordType);
    }

    /// <summary>
    /// The chars go to UTF-8 bytes and are then encrypted. The result is Base64 text so it fits a
    /// string column, and Decrypt reverses both steps.
    /// </summary>
    public string Encrypt(char[] textToEncrypt)
    {
      byte[] encrypted;
      using (var enc = cryptic.CreateEncryptor())
      {
        var source = Encoding.UTF8.GetBytes(textToEncrypt);
        encrypted = Transform(source, enc);
      }
      return Convert.ToBase64String(encrypted);
    }

    public char[] Decrypt(string encryptedText)
    {
      byte[] destination;
      using (var dec = cryptic.CreateDecryptor())
      {
        var source = Convert.FromBase64String(encryptedText);
        destination = Transform(source, dec);
      }
      return Encoding.UTF8.GetChars(destination);
    }

    private byte[] Transform(byte[] source, ICryptoTransform transform)
    {
      var dstStream = new MemoryStream();

      // Disposing the CryptoStream flushes the final padded block into dstStream. Reading the
      // array before disposal would drop that last block.
      using (var cryptoStream = new CryptoStream(dstStream, transform, CryptoStreamMode.Write))
      {
        cryptoStream.Write(source, 0, source.Length);
      }

      // MemoryStream.ToArray still works after the CryptoStream has closed the underlying stream.
      return dstStream.ToArray();
    }

    public void MigrateIfNeeded()
    {
      lock (ProfilesEntitiesLock)
      {
        var filePath = CoreSettings.ProfilesFilePath;
        if (File.Exists(filePath))
        {
          Utils.Logger.WriteText("Starting profiles migratation");

          try
          {
            var credentialsList = new List<IB24Credentials>();
            // The old file is decrypted with the same key and IV while it is read.
            Stream stream = new CryptoStream(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read), cryptic.CreateDecryptor(), CryptoStreamMode.Read);
            try
            {
              var f = new BinaryFormatter { Binder = new IB24CredentialsBinaryBinder() };
              // The file holds, in order, an auto-login index, a shared machine sid and the
              // credentials list, so the reads must keep this order.
              var autoLoginUserIndexGui = (int) f.Deserialize(stream);
              string sharedSavedMachineSid = (string) f.Deserialize(stream);

              Utils.Logger.WriteText("Deserealized autoLoginUserIndex was {0}", autoLoginUserIndexGui);
              Utils.Logger.WriteText("Deserealized sharedSavedMachineSid was {0}", sharedSavedMachineSid);

              credentialsList.AddRange((List<IB24Credentials>) f.Deserialize(stream));
              // On an empty list Max throws. The outer catch logs it, nothing is imported, and the
              // file is still deleted.
              int deserializedMaxVer = credentialsList.Max(p => p.InternalGetVersion());
              
              Utils.Logger.WriteText("Deserialized maxVer was {0}", deserializedMaxVer);
              foreach (var c in credentialsList)
                Utils.Logger.WriteText(@"|Deserialized item|, login {0}, email {1}, sid {2}",
                  c.Login, c.Email, c.Sid);

              // Entries older than version 2 get the shared sid and both auto-login flags. Version
              // 2 entries only gain the service flag, and newer ones keep their flags as read. An
              // index outside the list throws, which aborts the whole import.
              if (autoLoginUserIndexGui != -1 && deserializedMaxVer < 2)
              {
                credentialsList[autoLoginUserIndexGui].SetSid(sharedSavedMachineSid);
                credentialsList[autoLoginUserIndexGui].AutoLoginGui = true;
                credentialsList[autoLoginUserIndexGui].AutoLoginByService = true;
              }
              if (autoLoginUserIndexGui != -1 && deserializedMaxVer == 2)
              {
                credentialsList[autoLoginUserIndexGui].AutoLoginByService = true;
              }

              credentialsList = FixSids(credentialsList, sharedSavedMachineSid);
            }
            finally
            {
              stream.Dispose();
            }

            // Each entry is added on its own and failures are only logged, so one bad entry does
            // not stop the rest.
            foreach (var iB24Creds in credentialsList)
            {
              try
              {
                AddOrUpdateCredentials(new PlainAuthCredentials(iB24Creds.Login,
                    iB24Creds.Sid, iB24Creds.Password.ToCharArray()));
                if(iB24Creds.AutoLoginGui)
                  SetAutoLoginGUI(iB24Creds.Login, iB24Creds.Sid, true);
              }
              catch (Exception e)
              {
                Utils.Logger.WriteException(e);
              }
            }

            Utils.Logger.WriteText("Profile deserialization and migration done");
          }
          catch (Exception e)
          {
            Utils.Logger.WriteException(e);
          }
          finally
          {
            // The old file is removed whether or not the import succeeded, so a later start does
            // not read it again.
            File.Delete(filePath);
          }
        }
      }
    }

    /// <summary>
    /// Entries with sid "machine:" and no service flag are dropped. A "machine:" entry with the
    /// service flag is also dropped when another non-machine, service-flagged entry shares its
    /// login or email. Otherwise it takes the saved shared sid, or the computed machine sid when
    /// that shared value is itself "machine:". All other entries pass unchanged.
    /// </summary>
    private List<IB24Credentials> FixSids(List<IB24Credentials> credentialsList, string sharedSavedMachineSid)
    {
      lock (ProfilesEntitiesLock)
      {
        Utils.Logger.WriteText("Fixing sids");
        var newCollection = new List<IB24Credentials>();
        foreach (var c in credentialsList)
        {
          if (c.Sid == "machine:" && !c.AutoLoginByService)
          {
            Utils.Logger.WriteText(
              @"Credentials for login {0}, email {1} defined to Machine Sid without AutoLoginService flag. Skipping entry",
              c.Login, c.Email);
            continue;
          }

          if (c.Sid == "machine:" && c.AutoLoginByService)
          {
            // In the degrading branch the entry is only logged and never added to newCollection.
            // For example, A with sid "machine:" and B with a real sid, both service-flagged and
            // sharing a login, leave only B.
            if (credentialsList.Any(p => p != c && p.Sid != "machine:" && p.AutoLoginByService &&
                                         (p.Login == c.Login || p.Email == c.Email)))
            {
              Utils.Logger.WriteText(
                @"Login {0}, Email {1} have machine sid but non machine sid candidates found. Degrading to non service auto login by binary entry",
                c.Login, c.Email);
            }
            else
            {
              if (sharedSavedMachineSid != "machine:")
              {
                Utils.Logger.WriteText(@"Changing Machine shared sid to binary shared saved machine sid for login {0}, email {1}", c.Login, c.Email);
                c.SetSid(sharedSavedMachineSid);
                newCollection.Add(c);
              }
              else
              {
                Utils.Logger.WriteText(@"Changing Machine shared sid to actual new computed sid {2} for login {0}, email {1}", c.Login, c.Email, WindowsPrincipalHelper.MachineSid);
                c.SetSid(WindowsPrincipalHelper.MachineSid);
                newCollection.Add(c);
              }
            }
          }
          else
          {
            Utils.Logger.WriteText(@"Profile for login {0}, email {1} stays the same", c.Login, c.Email);
            newCollection.Add(c);
          }
        }
        Utils.Logger.WriteText("Finished");
        return newCollection;
      }
    }

    public IList<IAuthCredentials> GetProfiles(string guiSid)
    {
      lock (ProfilesEntitiesLock)
      {
        // Returns every user that has a sid row matching guiSid; an unknown sid gives an empty
        // list.
        var users = from user in ProfilesEntities.Users
                    where user.UserSidSettings.Any(p => p.Sid == guiSid)
                    select user;
        var list = new List<IAuthCredentials>();
        foreach (var user in users)
          list.Add(GetAuthCredentials(user, guiSid));
        return list;
      }
    }

    public void SetAutoLoginGUI(string userLogin, string sid, bool value)
    {
      lock (ProfilesEntitiesLock)
      {
        // Nothing changes or is saved unless the user already has a row for this sid. Load fills
        // the collection before First searches it.
        var user = ProfilesEntities.Users.FirstOrDefault(
          item => item.Login == userLogin && item.UserSidSettings.Any(p => p.Sid == sid));
        if (user != null)
        {
          user.UserSidSettings.Load();
          user.UserSidSettings.First(p => p.Sid == sid).AutoLogGui = value;
          DbLockedResistantSaveAction();
        }
      }
    }

    public void SetAutoLoginService(string userLogin, bool value)
    {
      lock (ProfilesEntitiesLock)
      {
        // The save runs even when no user matches, committing any other pending changes.
        var user = ProfilesEntities.Users.FirstOrDefault(p => p.Login == userLogin);
        if (user != null)
        {
          user.AutoLogService = value;
        }
        DbLockedResistantSaveAction();
      }
    }

    public IAuthCredentials[] GetDefaultUsers()
    {
      lock (ProfilesEntitiesLock)
      {
        var users = from user in ProfilesEntities.Users
                    where user.AutoLogService
                    select user;
        var list = new List<IAuthCredentials>();
        foreach (var user in users)
        {
          user.UserSidSettings.Load();
          // Uses the first non-machine sid row, falling back to this machine's sid when the user
          // has only "machine:" rows.
          var sidSettings = user.UserSidSettings.FirstOrDefault(p => p.Sid != "machine:");
          var sid = sidSettings != null ? sidSettings.Sid : WindowsPrincipalHelper.MachineSid;
          list.Add(GetAuthCredentials(user, sid));
        }
        return list.ToArray();
      }
    }

    public IAuthCredentials GetDefaultUser(string userSid)
    {
      lock (ProfilesEntitiesLock)
      {
        // Takes the first row for this sid with GUI auto-login set, then loads its user before
        // building credentials.
        var userSettings = ProfilesEntities.UserSidSettings.FirstOrDefault(p => p.Sid == userSid && p.AutoLogGui);
        if (userSettings != null)
        {
          userSettings.UsersReference.Load();
          return GetAuthCredentials(userSettings.Users, userSid);
        }
        return null;
      }
    }

    /// <summary>
    /// An empty login is ignored. With alternativeLogin, a row stored under that other login is
    /// updated in place and keeps its old Login value. The Visitor always overwrites PasswordType
    /// and Password.
    /// </summary>
    public void AddOrUpdateCredentials(IAuthCredentials credentials, string alternativeLogin = null)
    {
      lock (ProfilesEntitiesLock)
      {
        if (string.IsNullOrEmpty(credentials.Login))
          return;
        Users user;
        if (alternativeLogin == null)
          user = ProfilesEntities.Users.FirstOrDefault(p => p.Login == credentials.Login);
        else
          user = ProfilesEntities.Users.FirstOrDefault(p => p.Login == credentials.Login || p.Login == alternativeLogin);
        bool settingsAdded = false;
        if (user != null)
        {
          user.UserSidSettings.Load();
          credentials.Accept(new Visitor(user, this));
          var sidSettings = user.UserSidSettings.FirstOrDefault(p => p.Sid == credentials.Sid);
          if (sidSettings == null)
          {
            sidSettings = new UserSidSettings { Sid = credentials.Sid, Users = user };
            ProfilesEntities.AddToUserSidSettings(sidSettings);
            settingsAdded = true;
          }
        }
        else
        {
          user = new Users
          {
            Login = credentials.Login,
            Password = string.Empty,
            AutoLogService = !ProfilesEntities.Users.Any()
          };
          credentials.Accept(new Visitor(user, this));
          ProfilesEntities.AddToUsers(user);
          ProfilesEntities.AddToUserSidSettings(new UserSidSettings { Sid = credentials.Sid, Users = user });
          settingsAdded = true;
        }
        // Added rows must be saved before GetDefaultUser and SetAutoLoginGUI, because their LINQ
        // queries read the store and would not see unsaved objects.
        ProfilesEntities.SaveChanges();

        // A newly added sid row gets GUI auto-login when no user has it for that sid yet. For
        // example, the first profile added for sid X becomes X's GUI default.
        if (settingsAdded)
        {
          var defaultUser = GetDefaultUser(credentials.Sid);
          if (defaultUser == null)
          {
            SetAutoLoginGUI(credentials.Login, credentials.Sid, true);
          }
        }
      }
    }

    public IAuthCredentials GetProfile(string login, string sid)
    {
      lock (ProfilesEntitiesLock)
      {
        // Returns null when the login is unknown or has no row for this sid.
        var exists = ProfilesEntities.Users.Any(p => p.Login == login);
        if (exists)
        {
          var user = ProfilesEntities.Users.First(p => p.Login == login);
          user.UserSidSettings.Load();
          var foundSid =
            user.UserSidSettings.Where(p => p.Sid == sid).Select(p => p.Sid).FirstOrDefault();
          return foundSid != null ? GetAuthCredentials(user, foundSid) : null;

        }
        return null;
      }
    }

    public void RemoveCredentialsByLogin(string login, string sid, bool removeDir = false)
    {
      lock (ProfilesEntitiesLock)
      {
        if (ProfilesEntities.Users.Any(p => p.Login == login))
        {
          var user = ProfilesEntities.Users.First(p => p.Login == login);
          if (user.UserSidSettings.Any(p => p.Sid == sid))
          {
            // When this sid is the user's only row the whole user is deleted; otherwise only that
            // sid row goes.
            if (user.UserSidSettings.Count == 1)
              ProfilesEntities.DeleteObject(user);
            else
              ProfilesEntities.DeleteObject(user.UserSidSettings.First(p => p.Sid == sid));
            DbLockedResistantSaveAction();
          }
        }
      }
    }

    public void SaveAlt(string login, string ssoUserHash, string alt, string oldAlt)
    {
      lock (ProfilesEntitiesLock)
      {
        if (ProfilesEntities.Users.Any(p => p.Login == login))
        {
          var user = ProfilesEntities.Users.First(p => p.Login == login);
          // The sid is unused by the Visitor. Accept switches the stored password to type 2 SSO
          // data.
          var authCreds = new AutoAuthCredentials(login, string.Empty, ssoUserHash, alt, oldAlt);
          authCreds.Accept(new Visitor(user, this));
          DbLockedResistantSaveAction();
        }
      }
    }

    public void DbLockedResistantSaveAction()
    {
      lock (dbLock)
      {
        // Allows up to four attempts with 3-second pauses, about 9 seconds in all. A failure whose
        // message contains "locked" at counter 3, 2 or 1 retries. The next such failure at 0, or
        // any other failure, is rethrown.
        int retryCounter = 3;
        while (retryCounter >= 0)
        {
          try
          {
            ProfilesEntities.SaveChanges();
            break;
          }
          catch (Exception e)
          {
            Utils.Logger.WriteException(e);
            if (retryCounter > 0 && e.Message.Contains("locked"))
            {
              retryCounter--;
              Thread.Sleep(3000);
            }
            else
              throw;
          }
        }
      }
    }

    /// <summary>
    /// Double dispatch: each credential kind calls its matching Visit method. That method sets the
    /// PasswordType code that GetAuthCredentials reads back, and the caller saves the change.
    /// </summary>
    private sealed class Visitor : IAuthCredentialsVisitor
    {
      private readonly Users user;
      private readonly IB24Profiles profiles;

      public Visitor(Users user, IB24Profiles profiles)
      {
        this.user = user;
        this.profiles = profiles;
      }

      public void VisitPlainAuthCredentials(IPlainAuthCredentials credentials)
      {
        user.PasswordType = 1;
        // Encrypted with the owning instance's shared key and IV.
        user.Password = profiles.Encrypt(credentials.Password);
      }

      public void VisitAutoAuthCredentials(IAutoAuthCredentials credentials)
      {
        user.PasswordType = 2;
        // This string form is what SSOSavedCredentials.Create parses back in GetAuthCredentials.
        user.Password = new SSOSavedCredentials(credentials.SSOUserHash, credentials.Alt, credentials.OldAlt).ToString();
      }

      public void VisitAuthCredentials(IAuthCredentials credentials)
      {
        user.PasswordType = 3;
        // Type 3 reads never use the password, so a fixed placeholder is stored.
        user.Password = "NoPasswordStored";
      }
    }
  }
}
