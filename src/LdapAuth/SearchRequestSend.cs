/*
 * Lets a search request be awaited on a given LDAP connection.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace LdapAuth
{
    public static class SearchRequestSend
    {
        public static async Task<SearchResponse> SendRequestAsync(this SearchRequest req, LdapConnection conn)
        {
            // Wraps the Begin/End send pair in a task and casts the reply to a search response,
            // without partial results.
            return (SearchResponse) await Task<DirectoryResponse>.Factory.FromAsync
                    (conn.BeginSendRequest, iar => conn.EndSendRequest(iar),
                    req, PartialResultProcessing.NoPartialResultSupport, null);
        }
    }
}
