/*
 * Round-trips three strings through one line of text: each is UTF-8 encoded, Base64 encoded and
 * joined with ';', which Base64 output never contains.
 */
using System;
using System.Linq;
using System.Text;

namespace CymeVelCore
{
  public class SSOSavedCredentials
  {
    private const char Separator = ';';

    public SSOSavedCredentials(string ssoUserHash, string alt, string oldAlt)
    {
      SSOHash = ssoUserHash;
      Alt = alt;
      OldAlt = oldAlt;
    }

    public string SSOHash { get; private set; }

    public string Alt { get; private set; }

    public string OldAlt { get; private set; }

    public static SSOSavedCredentials Create(string text)
    {
      // Needs at least three parts: "aA==;;" gives "h", "", "", and fewer parts throw
      // IndexOutOfRangeException.
      var parts = text.Split(Separator).Select(p => Encoding.UTF8.GetString(Convert.FromBase64String(p))).ToArray();
      return new SSOSavedCredentials(parts[0], parts[1], parts[2]);
    }

    public override string ToString()
    {
      // Null becomes an empty part, so ("h", null, "") writes "aA==;;" and reads back with "" in
      // place of null.
      return string.Join(Separator.ToString(), new[] { SSOHash, Alt, OldAlt }
        .Select(p => Convert.ToBase64String(Encoding.UTF8.GetBytes(p ?? string.Empty))));
    }
  }
}
