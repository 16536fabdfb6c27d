/*
 * Limits deserialization binding to IB24Credentials and lists of it, matching by type name only,
 * so data written under another assembly name still loads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MiddleLayerSubsystems
{
    internal sealed class IB24CredentialsBinaryBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var credentialsTypeName = typeof(IB24Credentials).FullName;
            if (typeName == credentialsTypeName)
                return typeof(IB24Credentials);
            if (typeName.StartsWith(typeof(List<>).FullName + "[[" + credentialsTypeName + ","))
                return typeof(List<IB24Credentials>);
            // Null leaves all other types to the formatter's default lookup.
            return null;
        }
    }
}
