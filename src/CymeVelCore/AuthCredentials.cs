/*
 * Immutable credential records in three kinds: a login with a sid, the same plus a password, and
 * the same plus three SSO-related strings. Each kind overrides Accept to call the visitor method
 * for its own kind, so visitors tell them apart without type checks; all are marked Serializable.
 */
using System;
using CymeVelCoreStructure.RemoteCommunication;

namespace CymeVelCore
{
  [Serializable]
  public class AuthCredentials : IAuthCredentials
  {
    private readonly string login;
    private readonly string sid;

    public AuthCredentials(string login, string sid)
    {
      this.login = login;
      this.sid = sid;
    }

    public string Login
    {
      get { return login; }
    }

    public string Sid
    {
      get { return sid; }
    }

    /// <summary>
    /// Subclasses override this, so only a base instance reaches VisitAuthCredentials.
    /// </summary>
    public virtual void Accept(IAuthCredentialsVisitor visitor)
    {
      visitor.VisitAuthCredentials(this);
    }
  }

  [Serializable]
  public class PlainAuthCredentials : AuthCredentials, IPlainAuthCredentials
  {
    /// <summary>
    /// Kept by reference and returned as-is, so clearing the caller's array also clears this
    /// object's password.
    /// </summary>
    private readonly char[] password;

    public PlainAuthCredentials(string login, string sid, char[] password)
      : base(login, sid)
    {
      this.password = password;
    }

    public char[] Password
    {
      get { return password; }
    }

    public override void Accept(IAuthCredentialsVisitor visitor)
    {
      visitor.VisitPlainAuthCredentials(this);
    }
  }

  [Serializable]
  public class AutoAuthCredentials : AuthCredentials, IAutoAuthCredentials
  {
    private readonly string ssoUserHash;
    private readonly string alt;
    private readonly string oldAlt;

    public AutoAuthCredentials(string login, string sid, string ssoUserHash, string alt, string oldAlt)
      : base(login, sid)
    {
      this.ssoUserHash = ssoUserHash;
      this.alt = alt;
      this.oldAlt = oldAlt;
    }

    public string SSOUserHash
    {
      get { return ssoUserHash; }
    }

    public string Alt
    {
      get { return alt; }
    }

    public string OldAlt
    {
      get { return oldAlt; }
    }

    public override void Accept(IAuthCredentialsVisitor visitor)
    {
      visitor.VisitAutoAuthCredentials(this);
    }
  }
}
