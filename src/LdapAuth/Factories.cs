/*
 * Builds LDAP version 3 connections with anonymous authentication and wraps one in a certificate
 * checker.
 */
using System.DirectoryServices.Protocols;
using System.Net;

namespace LdapAuth
{
    public class Factories
    {
        public static LdapConnection GetConnection(string server, int port, string domain)
        {
            LdapConnection conn = GetConnection(server, port);
            // The credential carries only a domain, with no user name or password, and the
            // authentication type stays anonymous from the other overload.
            NetworkCredential networkCredential = new NetworkCredential();
            networkCredential.Domain = domain;
            conn.Credential = networkCredential;
            return conn;
        }

        public static LdapConnection GetConnection(string server, int port)
        {
            LdapConnection conn = new LdapConnection(new LdapDirectoryIdentifier(server, port));
            conn.SessionOptions.ProtocolVersion = 3;
            conn.AuthType = AuthType.Anonymous;
            return conn;
        }

        public static CertificateChecker GetCertChecker(LdapConnection conn)
        {
            return new CertificateChecker(conn);
        }
    }
}
