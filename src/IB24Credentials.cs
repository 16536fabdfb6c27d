/*
 * Serializable login data stored as named entries and read back by a tolerant constructor that
 * infers which format version produced them. Equality and hashing use only login, session id and
 * password.
 */
using System;
using System.Runtime.Serialization;
using IBardCoreStructure.RemoteCommunication;
using Utils;

namespace MiddleLayerSubsystems
{
    [Serializable]
    internal sealed class IB24Credentials : ISidCredentials, ISerializable
    {
        private readonly string _login;

        private string _systemLogin;

        private string _password;

        private string _email;

        private string _sid;

        [OptionalField(VersionAdded = 2)]
        private bool _autoLoginGui = false;

        [OptionalField(VersionAdded = 3)]
        private bool _autoLoginByService = false;

        [NonSerialized]
        private readonly int _version;

        /// <summary>
        /// Created lazily by Equals on first use and shared by all instances.
        /// </summary>
        private static EqualityHelper<IB24Credentials>.EqualityHelperComparer<IB24Credentials> _comparer;

        /// <summary>
        /// Unknown names are skipped and absent ones keep their defaults, so data without the
        /// auto-login entries still loads. Each flag entry sets the version as it is visited, so
        /// the last one enumerated decides; for example, data with only autoLoginGui gives 2.
        /// </summary>
        public IB24Credentials(SerializationInfo info, StreamingContext context)
        {
            _version = 1;
            foreach (SerializationEntry entry in info)
            {
                switch (entry.Name)
                {
                    case "login":
                        _login = (string)entry.Value;
                        break;
                    case "systemLogin":
                        _systemLogin = (string)entry.Value;
                        break;
                    case "password":
                        _password = (string)entry.Value;
                        break;
                    case "email":
                        _email = (string)entry.Value;
                        break;
                    case "sid":
                        _sid = (string)entry.Value;
                        break;
                    case "autoLoginGui":
                        _autoLoginGui = (bool)entry.Value;
                        _version = 2;
                        break;
                    case "autoLoginService":
                        _autoLoginByService = (bool)entry.Value;
                        _version = 3;
                        break;
                }
            }
        }

        public string Sid
        {
            get { return _sid; }
        }

        public void SetSid(string sid)
        {
            _sid = sid;
        }

        public string Login
        {
            get { return _login; }
        }

        public string SystemLogin
        {
            get { return _systemLogin; }
            set { _systemLogin = value; }
        }

        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Password has no public setter in this class and changes only through this method.
        /// </summary>
        public void InternalSetPassword(string value)
        {
            _password = value;
        }

        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        public bool AutoLoginGui
        {
            get { return _autoLoginGui; }
            set { _autoLoginGui = value; }
        }

        public bool AutoLoginByService
        {
            get { return _autoLoginByService; }
            set { _autoLoginByService = value; }
        }

        public int InternalGetVersion()
        {
            return _version;
        }

        public override int GetHashCode()
        {
            // Uses the same three members that Equals compares, so objects that are equal give
            // equal hashes.
            return EqualityHelper<IB24Credentials>.GetHashCode(Password, Login, Sid);
        }

        public override bool Equals(object other)
        {
            return EqualityHelper<IB24Credentials>.Equals(
                this, other, _comparer ?? (_comparer = (a, b) => a.Login == b.Login &&
                                                 a.Sid == b.Sid &&
                                                 a.Password == b.Password)
                );
        }

        public bool Equals(IB24Credentials other)
        {
            return Equals(other as object);
        }

        /// <summary>
        /// A non-null left side defers to Equals; otherwise the result is true only when both sides
        /// are null.
        /// </summary>
        public static bool operator ==(IB24Credentials a, IB24Credentials b)
        {
            if (!ReferenceEquals(a, null))
            {
                return a.Equals(b);
            }
            if (ReferenceEquals(b, null))
            {
                return true;
            }
            return false;
        }

        public static bool operator !=(IB24Credentials a, IB24Credentials b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Entry names must match the cases in the deserializing constructor. Both flags are always
        /// written, so re-serialized data always carries them.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("login", _login);
            info.AddValue("systemLogin", _systemLogin);
            info.AddValue("password", _password);
            info.AddValue("email", _email);
            info.AddValue("sid", _sid);
            info.AddValue("autoLoginGui", _autoLoginGui);
            info.AddValue("autoLoginService", _autoLoginByService);
        }
    }
}
