/*
 * Decides whether a certificate serial number appears in any certificate revocation list held in
 * an LDAP directory. The hex serial is turned into bytes, each CRL attribute value from a search
 * is parsed by walking its DER tag-length headers by hand, and every revoked serial is compared
 * byte by byte. The one-argument check reads the root DSE to pick a search base, then hands a
 * subtree search to the two-argument check, which sends it over the shared connection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace LdapAuth
{
    public class CertificateChecker
    {
        private LdapConnection connection;
        private const string ATTR_KEY_CRL = "certificaterevocationlist;binary";

        private CertificateChecker()
        {
        }

        public CertificateChecker(LdapConnection conn) : this()
        {
            connection = conn;
        }

        public async Task<bool> IsRevoked(string serialNumber)
        {
            // The CRL is looked for under the server's first naming context, read from the root DSE.
            SearchResultEntry rootDse = (await new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "namingContexts").SendRequestAsync(connection)).Entries[0];
            // Only the first naming context is used, even when the root DSE lists several.
            string baseDn = (string)rootDse.Attributes["namingContexts"][0];
            return await IsRevoked(serialNumber, new SearchRequest(baseDn, "(objectClass=*)", SearchScope.Subtree, ATTR_KEY_CRL));
        }

        public async Task<bool> IsRevoked(string serialNumber, SearchRequest request)
        {
            byte[] serial = ToByteArray(serialNumber);

            SearchResultEntryCollection coll = (await request.SendRequestAsync(connection)).Entries;

            if (coll == null || coll.Count <= 0)
                return false;

            foreach (SearchResultEntry entry in coll)
            {
                SearchResultAttributeCollection attrCollection = entry.Attributes;
                if (attrCollection.Contains(ATTR_KEY_CRL))
                {
                    
                    // Each value is cast to bytes and parsed as one whole CRL; the first matching
                    // serial in any of them returns true.
                    foreach (object raw in attrCollection[ATTR_KEY_CRL])
                    {
                        List<byte[]> serialList = MakeRevocSerialList((byte[])raw);
                        foreach (byte[] nSerial in serialList)
                        {
                            bool found = true;
                            // Lengths must match exactly, so a CRL serial encoded as 00 A1 does
                            // not match the input "A1".
                            if(nSerial.Length == serial.Length)
                            {

                                for(int i = 0; i < serial.Length; i++)
                                {
                                    if (nSerial[i] != serial[i])
                                    {
                                        found = false;
                                        break;
                                    }
                                }
                                if (found)
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        
        private static byte[] ToByteArray(string serial)
        {
            if (serial == null)
                throw new ArgumentNullException();
            // Requires an even count of hex digits, at least two: "0A1F" becomes {0x0A, 0x1F},
            // while "A1F" throws.
            if (serial.Length <= 1 || serial.Length % 2 == 1)
                throw new ArgumentException();

            byte[] retVal = new byte[serial.Length/2];

            for(int i = 0; i < retVal.Length; i++)
            {
                retVal[i] = Convert.ToByte(serial.Substring(2*i, 2), 16);
            }

            return retVal;
        }

        private static List<byte[]> MakeRevocSerialList(byte[] raw)
        {
            List<byte[]> serList = new List<byte[]>();

            int entryLoc, endLoc, serLength;
            // Steps into the outer node, into its first child, then past five of that child's
            // children, landing on the sixth, which is treated as the revoked-entries list.
            entryLoc = SearchNode(raw, new int[] { 0, 5 }); // Start of asn1 entries
            serLength = raw[entryLoc + 1];
            endLoc = 0; // End of the serial list
            // A length byte above 127 is long form: e.g. 82 01 2C means two length bytes holding
            // 300, so the list ends at entryLoc + 300 + 4.
            if (serLength > 127)
            {
                int multi = serLength - 128;
                endLoc += ReadLongLength(raw, entryLoc, multi);
                endLoc += entryLoc + multi + 2;
            }
            else
                endLoc = entryLoc + serLength + 2;

            // Moves to the first entry inside the list; each entry's first child is read as its
            // serial, using a one-byte length.
            entryLoc = SearchNode(raw, entryLoc, 0); // First entry
            while (entryLoc < endLoc)
            { 
                int serLoc = SearchNode(raw, entryLoc, 0);
                serLength = raw[serLoc + 1];
                byte[] serial = new byte[serLength];
                for (int i = 0; i < serLength; i++)
                {
                    serial[i] = raw[serLoc + 2 + i];
                }

                serList.Add(serial);
                entryLoc = NextNode(raw, entryLoc);
            }
            return serList;
        }

        private static int SearchNode(byte[] raw, int[] address)
        {
            return SearchNode(raw, 0, address);
        }

        /// <summary>
        /// For each address step, skips the current node's header to reach its first child, then
        /// skips that many siblings.
        /// </summary>
        private static int SearchNode(byte[] raw, int start, params int[] address)
        {
            int nextNode = start;
            foreach (int search in address)
            {
                int nodeLength = raw[nextNode + 1];
                if (nodeLength > 127)
                {
                    nextNode += nodeLength - 128 + 2;
                }
                else
                    nextNode += 2;
                for (int i = search; i > 0; i--)
                {
                    nextNode = NextNode(raw, nextNode);
                }
            }
            return nextNode;
        }

        /// <summary>
        /// Returns the offset of the next sibling: header size plus content length past pos.
        /// </summary>
        private static int NextNode(byte[] raw, int pos)
        {
            int nodeLength = raw[pos + 1];
            if (nodeLength > 127)
            {
                int newLength = 0;
                int multi = nodeLength - 128;
                newLength += ReadLongLength(raw, pos, multi);
                newLength += pos + multi + 2;
                return newLength;
            }
            else
                return pos + nodeLength + 2;

        }

        private static int ReadLongLength(byte[] raw, int pos, int multi)
        {
            // Accepts at most four big-endian length bytes inside the array; capping the value at
            // the array length keeps the int cast in range.
            if (multi > 4 || pos < 0 || pos + multi + 1 >= raw.Length)
                throw new FormatException();
            long length = 0;
            for (int i = 0; i < multi; i++)
            {
                length = (length << 8) | raw[pos + 2 + i];
            }
            if (length > raw.Length)
                throw new FormatException();
            return (int)length;
        }
    }
}
