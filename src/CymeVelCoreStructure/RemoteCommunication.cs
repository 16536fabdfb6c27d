/*
 * Contracts for a profile store keyed by login and sid, and for the credential kinds it hands out.
 * Each kind implements Accept so that a visitor can branch on the kind through
 * IAuthCredentialsVisitor.
 */
using System.Collections.Generic;

namespace CymeVelCoreStructure.RemoteCommunication
{
  public interface IIB24Profiles
  {
    IList<IAuthCredentials> GetProfiles(string guiSid);
    IAuthCredentials GetProfile(string login, string sid);
    void AddOrUpdateCredentials(IAuthCredentials credentials, string alternativeLogin = null);
    void SetAutoLoginGUI(string userLogin, string sid, bool value);
    void SetAutoLoginService(string userLogin, bool value);
    IAuthCredentials[] GetDefaultUsers();
    IAuthCredentials GetDefaultUser(string userSid);
    void RemoveCredentialsByLogin(string login, string sid, bool removeDir = false);
    void SaveAlt(string login, string ssoUserHash, string alt, string oldAlt);
  }

  public interface IAuthCredentials
  {
    string Login { get; }
    string Sid { get; }
    void Accept(IAuthCredentialsVisitor visitor);
  }

  public interface IPlainAuthCredentials : IAuthCredentials
  {
    /// <summary>
    /// A char array rather than a string, so holders can clear it after use.
    /// </summary>
    char[] Password { get; }
  }

  public interface IAutoAuthCredentials : IAuthCredentials
  {
    string SSOUserHash { get; }
    string Alt { get; }
    string OldAlt { get; }
  }

  public interface IAuthCredentialsVisitor
  {
    void VisitPlainAuthCredentials(IPlainAuthCredentials credentials);
    void VisitAutoAuthCredentials(IAutoAuthCredentials credentials);
    /// <summary>
    /// Called for the base kind, which carries only a login and a sid.
    /// </summary>
    void VisitAuthCredentials(IAuthCredentials credentials);
  }
}
