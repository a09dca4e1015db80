/*
 * Builds ADO.NET connections to an InterSystems server. It picks the IRIS client when the server
 * type is IRIS and the Caché client for every other type. Both overloads assemble the same
 * five-key connection string from address, namespace, user, password and port. They differ only in
 * where the values come from and whether the password is decrypted first.
 */
using Extractor.Core;
using Extractor.Core.Models;
using Extractor.Core.Services;
using InterSystems.Data.CacheClient;
using InterSystems.Data.IRISClient;
using System.Data;

namespace Extractor.Infrastructure.Data
{
    public class SessionFactoryBuilder : ISessionFactoryBuilder
    {
        public SessionFactoryBuilder()
        {
        }

        /// <summary>
        /// Takes the password exactly as passed, with no decryption, so callers must supply it in
        /// plain form. The returned connection is built from the string but not opened here.
        /// </summary>
        public IDbConnection GetDbConnection((string ip, int port, string @namespace, string userName, string password, ServerType serverType) parameters)
        {
            if (parameters.serverType == ServerType.IRIS)
                return new IRISADOConnection($@"Server={parameters.ip};
                                            Namespace={parameters.@namespace};
                                            User ID={parameters.userName};
                                            Password={parameters.password};
                                            Port={parameters.port}");

            return new CacheADOConnection($@"Server={parameters.ip};
                                            Namespace={parameters.@namespace};
                                            User ID={parameters.userName};
                                            Password={parameters.password};
                                            Port={parameters.port}");
        }

        /// <summary>
        /// Reads values from stored connection settings whose Password is held encrypted. It is
        /// passed through PasswordEncryption.DecryptPassword before it goes into the connection
        /// string.
        /// </summary>
        public IDbConnection GetDbConnection(IConnectionParameters parameters)
        {
            if (parameters.ServerType == ServerType.IRIS)
                return new IRISADOConnection($@"Server={parameters.IpAddress};
                                            Namespace={parameters.NameSpace};
                                            User ID={parameters.UserName};
                                            Password={PasswordEncryption.DecryptPassword(parameters.Password)};
                                            Port={parameters.Port}");

            return new CacheADOConnection($@"Server={parameters.IpAddress};
                                            Namespace={parameters.NameSpace};
                                            User ID={parameters.UserName};
                                            Password={PasswordEncryption.DecryptPassword(parameters.Password)};
                                            Port={parameters.Port}");
        }
    }
}
