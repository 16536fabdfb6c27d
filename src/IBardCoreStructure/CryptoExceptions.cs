/*
 * A base crypto exception and two subtypes, each of which can be created empty or wrapping an
 * inner exception whose message it takes over.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Exceptions.CryptoExceptions
{
    public class CryptoException : Exception
    {
        public CryptoException()
        {
        }

        /// <summary>
        /// innerException must not be null, since its Message is read in the base call.
        /// </summary>
        public CryptoException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }

    /// <summary>
    /// The tests expect this when Key or IV is read while no key is set.
    /// </summary>
    public class EncryptionKeyNotFound : CryptoException
    {
        public EncryptionKeyNotFound()
        {
        }

        public EncryptionKeyNotFound(Exception innerException)
            : base(innerException)
        {
        }
    }

    /// <summary>
    /// The tests expect this when an imported key file is missing or too short.
    /// </summary>
    public class CryptoFileException : CryptoException
    {
        public CryptoFileException()
        {
        }

        public CryptoFileException(Exception innerException)
            : base(innerException)
        {
        }
    }
}
