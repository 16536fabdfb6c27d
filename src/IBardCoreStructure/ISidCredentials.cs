/*
 * Read-only login, password and sid, with the password as a string.
 */
namespace IBardCoreStructure.RemoteCommunication
{
    public interface ISidCredentials
    {
        string Login { get; }
        string Password { get; }
        string Sid { get; }
    }
}
