/*
 * Holds the connection settings and a single cached service connection that all directory lookups
 * share, plus a separate password check for any DN. bind or binds stores the host, port, service
 * DN and password, fixes the search and application bases, and checks the credentials with auth,
 * throwing if they fail. The cached connection is only opened by getConnection on the first
 * lookup. Lookups build an escaped filter, run a search, and return DNs, attribute values or
 * attribute tables. clearConnection disposes the cached connection so that the next lookup opens a
 * fresh one.
 */
using System;
using System.Collections;
using System.Net;
using System.DirectoryServices.Protocols;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NORVOLIA
{
    //-----------------------------------------------------------------
    // Description: The basic class of the LDAP
    //-----------------------------------------------------------------
    public class LdapCtrl
    {
        /// <summary>
        /// Filled by bind or binds; getConnection and auth read them through the getters.
        /// </summary>
        private String ip;
        private int port;
        private String sid;
        private String password;
        private String searchBase;
        private String appBase;

        /// <summary>
        /// The cached service connection, created lazily by getConnection and cleared by
        /// clearConnection.
        /// </summary>
        private LdapConnection conn = null;
        /// <summary>
        /// Applies both to the cached connection and to every connection opened by auth.
        /// </summary>
        private bool useSSL = false;
        
        protected void log(String format)
        {
            Console.WriteLine(format);
        }

        /// <summary>
        /// Plain LDAP variant; binds is the same but turns on SSL. The old connection is cleared
        /// first, so a new host or account takes effect on the next lookup.
        /// </summary>
        public void bind(String _ip, int _port, String _sid, String _password)
        {
            clearConnection();
            this.useSSL = false;
            this.ip = _ip;
            this.port = _port;
            this.sid = _sid;
            this.password = _password;

            this.searchBase = "o=NORVOLIA";
            this.appBase = "ou=APPs,o=NORVOLIA"; 
            log(String.Format("init ldap  IP:{0} port:{1} sid:{2}", ip, _port, sid));
            // Only checks the credentials on a throwaway connection; the cached connection is
            // opened later, on first use.
            String auth_res = auth(sid, password);

            if (!auth_res.StartsWith("0:"))
            {
                throw new Exception(auth_res);
            }
        }

        public void binds(String _ip, int _port, String _sid, String _password)
        {
            clearConnection();
            this.useSSL = true;
            this.ip = _ip;
            this.port = _port;
            this.sid = _sid;
            this.password = _password;

            searchBase = "o=NORVOLIA";
            appBase = "ou=APPs,o=NORVOLIA";
            log(String.Format("init ldaps  IP:{0} port:{1} sid:{2}", ip, port, sid));
            String auth_res = auth(sid, password);
            if (!auth_res.StartsWith("0:"))
            {
                throw new Exception(auth_res);
            }
        }



        /// <summary>
        /// Accepts the server certificate only when a chain can be built for it under the default
        /// chain policy; a null certificate is rejected. Its signature fits the
        /// verify-server-certificate callback of the session options.
        /// </summary>
        static public bool ServerCallback(LdapConnection connection, X509Certificate certificate)
        { 
            if (certificate == null)
                return false;
            using (X509Chain chain = new X509Chain())
            {
                return chain.Build(new X509Certificate2(certificate));
            }
        }

        /// <summary>
        /// Returns the cached connection, or opens one and binds it with the stored service
        /// credentials. A bind failure disposes the new connection, rethrows, and leaves conn null,
        /// so the next call tries again.
        /// </summary>
        protected LdapConnection getConnection()
        {

            if (conn != null)
                return conn;
            
            LdapConnection loginConn = null;

            NetworkCredential theCredentials =
                new NetworkCredential(getSid(), getPassword());

            loginConn =
                new LdapConnection(
                    new LdapDirectoryIdentifier(getHost(), getPort(), true, false),
                    theCredentials, AuthType.Basic);
            
            if (useSSL) {                
                loginConn.SessionOptions.SecureSocketLayer = true;
            }

            // Requests time out after fifteen minutes. AutoBind is off, so the explicit Bind below
            // sends the service credentials at once and bad credentials fail here rather than on
            // the first search.
            loginConn.Timeout = new TimeSpan(0, 15, 0);
            loginConn.SessionOptions.ProtocolVersion = 3;
            loginConn.AutoBind = false;
            try
            {
                loginConn.Bind();
            }
            catch
            {
                loginConn.Dispose();
                throw;
            }

            conn = loginConn;

            return loginConn;
        }

        /// <summary>
        /// Errors from Dispose are printed and swallowed, and conn is set to null in every case.
        /// </summary>
        protected void clearConnection()
        {
            try
            {
                if (conn != null && (conn is IDisposable))
                    conn.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                conn = null;
            }
        }
       
        /// <summary>
        /// Binds as the given DN and password on a new connection that is disposed afterwards, so
        /// the cached service connection is never touched. It returns "0:Success", or "1:Login
        /// failed" for LDAP result code 49 (invalid credentials), or "3:" plus the message for
        /// other bind errors. Exceptions of other types propagate to the caller.
        /// </summary>
        protected String auth(String dn, String pwd)
        {
            
            LdapConnection loginConn = null;

            try
            {
                NetworkCredential theCredentials = 
                    new NetworkCredential(dn, pwd);

                loginConn = 
                    new LdapConnection(
                        new LdapDirectoryIdentifier(getHost(),getPort(),true,false), 
                        theCredentials,AuthType.Basic);

                if (useSSL)
                {
                    loginConn.SessionOptions.SecureSocketLayer = true;
                }
                loginConn.SessionOptions.ProtocolVersion = 3;
                loginConn.AutoBind = false;
                loginConn.Bind();
            }
            catch (LdapException e)
            {
                Console.WriteLine(e.Data);
                if (e.ErrorCode == 49)
                {
                    return "1:Login failed";
                }
                else
                {
                    return "3:" + e.Message;
                }
            }
            catch (DirectoryOperationException e)
            {
                if (e.Response != null)
                {
                    Console.WriteLine("Response:");
                    Console.WriteLine(e.Response.ResultCode);
                    Console.WriteLine(e.Response.ErrorMessage);
                }
                // The message is matched in both its English and its Traditional Chinese wording,
                // so either locale maps to the same fixed text.
                if (containStr(e.Message, "The server cannot handle directory requests") ||
                    containStr(e.Message, "伺服器無法處理目錄要求"))
                {
                    return "3:The server cannot handle directory requests";
                }
                return "3:" + e.Message;
            }
            finally
            {
                // Runs after success and after each handled failure. An error while disposing is
                // only logged and doesn't change the returned result.
                try
                {
                    loginConn.Dispose();
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                }
            }
            return "0:Success";
        }

        /// <summary>
        /// A null orgStr becomes "", so the result is false unless containStr is empty.
        /// </summary>
        protected bool containStr(string orgStr, string containStr)
        {
            string temp = StrUtil.trim(orgStr);
            return (temp.IndexOf(containStr) >= 0);

        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters as a backslash plus two
        /// hex digits, so input can't change a filter's structure. For example, "a*(b)" becomes
        /// "a\2a\28b\29". All other characters pass through unchanged, and null gives null.
        /// </summary>
        protected static string escapeFilter(string value)
        {
            if (value == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }


        protected String getHost() { return ip; }
        protected int getPort() { return port; }
        protected String getSid() { return sid; }
        protected String getPassword() { return password; }
        protected String getSearchBase() { return searchBase; }

        protected String getAppBase() { return appBase; }

        /// <summary>
        /// Finds the first Person entry with this cn anywhere under the search base and returns its
        /// DN, or null if there is none.
        /// </summary>
        protected String getUserDn(String user_id)
        {
            String filter = "(&(objectClass=Person)(cn=" + escapeFilter(user_id) + "))";
            return getDn(searchBase, filter, 2);
        }
        protected String getAppDn(String appid)
        {
            return getDn(getAppBase(), "(&(objectclass=norvoliaApplication)(ou=" + escapeFilter(appid) + "))", 2);
        }


        /// <summary>
        /// Returns null when the application is unknown; otherwise it searches for the role only
        /// under that application's entry.
        /// </summary>
        protected String getRoleDn(String appid, String roleid)
        {
            string APPDN = getAppDn(appid);
            if (StrUtil.isEmpty(APPDN))
            {
                return null;
            }            
            return getDn(APPDN, "(&(objectclass=ctcbrole)(cn=" + escapeFilter(roleid) + "))", 2);
        }

        /// <summary>
        /// When several entries match, only the first DN in the server's order is returned.
        /// </summary>
        protected String getDn(String searchBase, String filter, int scope)
        {
            String[] results = _search(searchBase, filter, scope);
            if (results == null || results.Length == 0)
                return null;
            
            return results[0];
        }

        protected String getOuDn(String ou)
        {

            return getDn(searchBase, "(&(objectClass=organizationalUnit)(ou=" + escapeFilter(ou) + "))", 2);
        }


        /// <summary>
        /// Reads the given attributes of one entry. "user" and "ou" resolve an ID first and return
        /// null if it is unknown, while "dn" uses obj_id as the DN directly. The result maps each
        /// lowercased attribute name to its first value.
        /// </summary>
        protected Hashtable getObjectAttrs(String type,String obj_id, String[] attributes)
        {
            String dn = null;
            if ("user".Equals(type))
            {
                dn = getUserDn(obj_id);
                if (StrUtil.isEmpty(dn))
                    return null;
            }
            else if ("ou".Equals(type))
            {
                dn = getOuDn(obj_id);
                if (StrUtil.isEmpty(dn))
                    return null;
            }else if ("dn".Equals(type)) {
                dn = obj_id;
            }

            SearchRequest request = new SearchRequest(dn, "(objectclass=*)",
                    SearchScope.Base, attributes);
            SearchResponse results =
                 (SearchResponse)getConnection().SendRequest(request);
            Hashtable ret = new Hashtable();
            foreach (SearchResultEntry entry in results.Entries)
            {
                foreach (String attribute in attributes)
                {
                    DirectoryAttribute directoryAttribute = entry.Attributes[attribute];
                    if (directoryAttribute != null)
                    {
                        string[] values = (string[])directoryAttribute.GetValues(typeof(string));
                        if (values == null || values.Length == 0)
                        {
                            // Hashtable.Add throws if two requested names differ only in case.
                            // Attributes the entry lacks get no key, so looking them up gives
                            // null.
                            ret.Add(attribute.ToLower(), null);
                        }
                        else
                        {
                            ret.Add(attribute.ToLower(), values[0]);

                        }

                    }
                }
                // A base-scope search returns at most the one entry at dn, and the loop stops
                // after it in any case.
                break;  
            }

            return ret;

        }
         
        protected String readObjectValue(String dn, String attr)
        {
            string[] values = readObjectValues(dn, attr);
            if (values == null || values.Length == 0)
            {
                return null;
            }            
            return values[0];
            
        }

        /// <summary>
        /// Returns every value of one attribute of the entry at dn; an absent attribute gives an
        /// empty array.
        /// </summary>
        protected String[] readObjectValues(String dn, String attr)
        {
            ArrayList ret = new ArrayList();
            
            SearchRequest request = new SearchRequest(dn, "(objectclass=*)",
            SearchScope.Base, new string[]{attr});
            SearchResponse results =
                 (SearchResponse)getConnection().SendRequest(request);

            foreach (SearchResultEntry entry in results.Entries)
            {
                DirectoryAttribute directoryAttribute = entry.Attributes[attr];
                if (directoryAttribute != null)
                {
                    string[] values = (string[])directoryAttribute.GetValues(typeof(string));
                    foreach(string value in values)
                        ret.Add(value);
                }
                break;
            }
            
            return (String[])ret.ToArray(typeof(String)); 
        }


        /// <summary>
        /// Maps scope 0 to base, 1 to one level and 2 to subtree; any other number falls back to
        /// one level. Only the DNs of the matches are collected, in the server's order.
        /// </summary>
        protected String[] _search(String baseDN, String filter, int scope)
        {

            ArrayList list = new ArrayList();

            SearchScope searchScope = SearchScope.OneLevel;

            if (scope == 0)
            {
                searchScope = SearchScope.Base;
            }
            if (1 == scope)
            {
                searchScope = SearchScope.OneLevel;
            }
            if (2 == scope)
            {
                searchScope = SearchScope.Subtree;
            }

            SearchRequest sr = new SearchRequest(baseDN, filter,
                    searchScope, new string[] { });
            
            SearchResponse searchResult = (SearchResponse)getConnection().SendRequest(sr);

            foreach (SearchResultEntry entry in searchResult.Entries)
            {
                list.Add(entry.DistinguishedName);
            }
            return (String[])list.ToArray(typeof(String));

        }

        /// <summary>
        /// Always true.
        /// </summary>
        protected Boolean isAllowLargeSearch()
        {
            return true;
        }
    }
}
