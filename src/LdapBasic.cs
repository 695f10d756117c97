/*
 * Answers questions about one user on top of the lookups in LdapCtrl. It checks an ID and password
 * and, when they fail, finds a more specific reason. It also tests whether a password is older
 * than a number of days, and lists the user's roles, organizational units and other accounts that
 * share the same workforce ID. Each query starts by turning the user ID into a DN with a subtree
 * search. It then reads attributes or searches again over the cached service connection, so bind
 * or binds must have succeeded before any query is made. Results are coded strings of the form
 * "n:text" or string arrays.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.Protocols;
namespace NORVOLIA
{
    //----------------------------------------------------------
    // Description: 提供基本的LDAP認證功能
    //---------------------------------------------------------- 
    public class LdapBasic : LdapCtrl, IDisposable
    {
        /// <summary>
        /// Set only by Dispose(bool); no shown code reads it.
        /// </summary>
        private bool bDisposed = false;
        /// <summary>
        /// Result codes are 0 success, 1 bad ID or password, 2 account disabled or expired, 3
        /// server error, 4 password expired with no grace logins left, and 5 intruder lockout.
        /// </summary>
        public string verifyUserPwd(string userID,string password)
        {
            // An empty password is refused before any bind; an LDAP simple bind with an empty
            // password is an unauthenticated bind and would prove nothing.
            if (StrUtil.isEmpty(password)) return "1:Login Fail";
            string user_dn = getUserDn(userID);
            if (user_dn == null) return "1:Login Fail" ;
            // The password is checked by binding as the user's full DN on a separate short-lived
            // connection, not on the cached service connection.
            string auth_res = auth(user_dn, password);
            // A successful bind returns at once. The account checks below run only after a failed
            // bind, to replace a plain failure with a more specific reason.
            if (auth_res != null && auth_res.StartsWith("0:")) return auth_res;
            String[] attrs_name = new String[]{"lockedByIntruder","loginDisabled","passwordExpirationTime","loginExpirationTime","loginGraceRemaining"};
            // getObjectAttrs stores its keys in lowercase, so every lookup into user_attrs has to
            // use the lowercase attribute name.
            Hashtable user_attrs = getObjectAttrs("user", userID,attrs_name);
            String value = (String)user_attrs["passwordexpirationtime"];
            String grace = (String)user_attrs["loginGraceRemaining"];
            if (value != null && value.Length != 0)
            {
                // Drops the last character, the trailing "Z" of an LDAP generalized time, so the
                // remaining 14 digits match the exact format. The parsed time is then moved eight
                // hours forward. For example, a value at 16:00 becomes midnight of the next day.
                value = value.Substring(0, value.Length - 1);

                DateTime passwordExpirationTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", null).AddHours(8);
                DateTime now = DateTime.Now;

                // Only dates are compared, so a password that expires at any time today already
                // counts as expired. Expiry is reported only when the grace count is "0";
                // otherwise the checks continue.
                if (passwordExpirationTime.Date.CompareTo(now.Date) <= 0)
                {
                    if ("0".Equals(user_attrs["logingraceremaining"] == null ? "" : user_attrs["logingraceremaining"].ToString()))
                        return "4:Password Expired";
                }

           }
            // Checks run in a fixed order: intruder lockout, then login disabled, then login
            // expiry. Each flag matches "true" in any letter case, and a missing flag counts as
            // not set.
            if (("true".Equals(user_attrs["lockedbyintruder"] == null ? "" : user_attrs["lockedbyintruder"].ToString().ToLower())))
            {
                return "5:Intruder Lockout";
            }
            else if (("true".Equals(user_attrs["logindisabled"]==null?"":user_attrs["logindisabled"].ToString().ToLower())))
            {
                return "2:Account Disable or Account Expired";
            }
            else
            {
                // Login expiry uses the same trimming, eight-hour shift and date-only comparison
                // as the password expiry above.
                value = (String)user_attrs["loginexpirationtime"];
                if (value != null && value.Length != 0)
                {
                    Console.WriteLine("loginExpirationTime: " + value);
                    value = value.Substring(0, value.Length - 1);
                    DateTime loginExpirationTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", null).AddHours(8);
                    DateTime now = DateTime.Now;
                  
                    if (loginExpirationTime.Date.CompareTo(now.Date) <= 0)
                    {
                        return "2:Account Disabled or Account Expired";
                    }
                }
                // No more specific reason was found, so the original bind failure from auth ("1:"
                // or "3:") is returned.
                return auth_res;

            }
                  
        }

        //-------------------------------------------------------------
        // true  : LDAP 密碼已過天數 day
        // false : LDAP 密碼尚未過天數
        //-------------------------------------------------------------
        public bool isPasswordExpired(string userID, int days)
        {
            // A user that can't be found, a missing attribute and an empty value all count as
            // expired. Otherwise the change time is parsed like the expiry times in verifyUserPwd.
            // For example, a change at 16:00 with days 90 lands at midnight 91 days after the
            // change date, and the password counts as expired from that date on.
            String[] attrs_name = new String[] { "pwdchangedtime" };
            Hashtable user_attrs = getObjectAttrs("user", userID, attrs_name);
            if (user_attrs == null)
                return true;

            if (user_attrs.ContainsKey("pwdchangedtime") == false)
                return true;

            String value = (String)user_attrs["pwdchangedtime"];
            if (value == null || value.Length == 0)
                return true;

            value = value.Substring(0, value.Length - 1);

            DateTime DT =
                DateTime.ParseExact(value, "yyyyMMddHHmmss", null);

            DT = DT.AddDays(days);
          
            DateTime passwordExpirationTime = DT.AddHours(8);
            DateTime now = DateTime.Now;

            if (passwordExpirationTime.Date.CompareTo(now.Date) <= 0)
                return true;

            return false;
        }

        /// <summary>
        /// Finds role entries under the application base whose member list holds the user's DN. It
        /// keeps only roles whose DN contains the application's DN as a substring. If the
        /// application ID matches nothing, APPDN is null and roles under every application are
        /// kept. Each role adds all of its cn values, and an unknown user gives an empty array.
        /// </summary>
        public string[] getUserRolesByAPP(string userID, string APPID)
        {
            string user_dn = getUserDn(userID);
            if (StrUtil.isEmpty(user_dn))
            {
                return new string[0];
            }

            string filter = "(&(objectclass=norvoliaRole)(member=" + escapeFilter(user_dn) + "))";

            SearchRequest sr = new SearchRequest(getAppBase(),filter,
                SearchScope.Subtree,new string[]{"cn","fullname"});
            
            SearchResponse searchResult = (SearchResponse)getConnection().SendRequest(sr);
            string APPDN = getAppDn(APPID);
            ArrayList roleList = new ArrayList();
            foreach (SearchResultEntry entry in searchResult.Entries)
            {

                // A plain substring test: a role passes when the application's DN appears anywhere
                // inside the role's DN.
                if ( APPDN != null && entry.DistinguishedName != null &&
                    entry.DistinguishedName.IndexOf(APPDN) < 0)
                {
                    continue;
                }
                
                    DirectoryAttribute roleCN = entry.Attributes["cn"];
                    if (roleCN != null)
                    {
                        string[] values = (string[])roleCN.GetValues(typeof(string));
                        
                        foreach(string value in values)
                        roleList.Add(value);
                    }
                
            }
            return (String[])roleList.ToArray(typeof(String));
        }

        public string getUserOUID(string userID)
        {
            // Returns the value of the first ou component after the user's own. Example:
            // "cn=u1,ou=IT,o=NORVOLIA" gives "IT". A user with no ou in its DN gives null.
            string user_dn = getUserDn(userID);
            if (StrUtil.isEmpty(user_dn))
            {
                return null;
            }
            
            //略過cn，直接取uid
            int i = user_dn.IndexOf(",ou=");
            if (i < 0) return null;
            // Searching from i+2 skips the comma at i, so j is the comma that ends the ou value;
            // the value itself starts four characters after i, just past ",ou=".
            int j = user_dn.IndexOf(",",i+2);
            return user_dn.Substring(i+4,j-i-4);
            
        }

        public string[] getUserOrgChainInfo(string userID)
        {
            // Walks the user's parent entries from nearest up to the organization root. Example:
            // "cn=u1,ou=A,ou=B,o=NORVOLIA" visits "ou=A,ou=B,o=NORVOLIA", then "ou=B,o=NORVOLIA",
            // then "o=NORVOLIA".
            string dn = getUserDn(userID);
            
            if (StrUtil.isEmpty(dn))
            {
                return new string[0];
            }
            //略過cn
            int start = dn.IndexOf(",")+1;
            
            string sub = dn.Substring(start);
            ArrayList dnList = new ArrayList();
            // Each pass records the current suffix and then drops its leading component. The loop
            // stops after recording a suffix that starts with "o=norvolia" in any letter case, or
            // when no comma is left.
            while (StrUtil.isNotEmpty(sub))
            {
                if (sub.ToLower().StartsWith("o=norvolia"))
                {
                    dnList.Add(sub);
                    break;
                }
                dnList.Add(sub);
                int i = sub.IndexOf(",");
                sub = i<0? "":sub.Substring(i+1);
            }
            
            ArrayList ret = new ArrayList();
            foreach (string s in dnList)
            {
                // Suffixes starting with "o=" are not looked up, so the organization root adds
                // nothing. Every other suffix is read by its DN, and its returned string is that
                // entry's ou value.
                if (!s.StartsWith("o="))
                {
                    Hashtable att=getObjectAttrs("dn",s,new string[]{"fullname","ou","businessCategory"});
                    ret.Add(string.Format("{0}",att["ou"],att["fullname"],att["businesscategory"]));
                }
            }
            return  (String[])ret.ToArray(typeof(String));
        }


        /// <summary>
        /// 取得同一人的所有帳號資訊
        /// </summary>
        /// <returns></returns>
        public string[] getExtraUserID(string userID)
        {

            // Returns IDs of accounts that share the user's workforceID and whose
            // norvoliaExtraPosCode is not 0. The user's own ID is included if it matches. An
            // unknown user gives null; no workforceID gives an empty array.
            string user_dn = this.getUserDn(userID);
            if(user_dn == null || user_dn=="" )
                return null;

            string[] value = readObjectValues(user_dn, "workforceID");
            if (value == null || value.Length == 0)
                return  new String[0];

            string workForceID = value[0];

            string filter = "(&(objectclass=Person)(workforceID=" + escapeFilter(workForceID) + ")(!(norvoliaExtraPosCode=0)))";

            // Scope 2 searches the whole tree below the search base, so accounts in any
            // organizational unit are found.
            string[] results = _search(getSearchBase(), filter, 2);
            
            ArrayList ret = new ArrayList();
            foreach (string s in results)
            {
                // Drops any DN that contains "=QUIT", such as one with a component whose value is
                // QUIT.
                if (s.IndexOf("=QUIT") < 0)
                {
                    string dn_id = s;
                    // Takes the value of the first DN component: "cn=A1,ou=X,o=NORVOLIA" gives
                    // "A1".
                    dn_id = dn_id.Substring(0, dn_id.IndexOf(","));
                    // Keeps everything after the first "=" of the first component.
                    dn_id = dn_id.Substring(dn_id.IndexOf("=") + 1, dn_id.Length - dn_id.IndexOf("=") - 1);
                    ret.Add(dn_id);
                }
            }
            return (String[])ret.ToArray(typeof(String));

        }
        public void unbind()
        {
            clearConnection();
        }
        /// <summary>
        /// Only the cached connection is released, so a later bind or binds can reuse this object.
        /// </summary>
        public void Dispose()
        {
            clearConnection();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposed == false)
            {
                bDisposed = true;
            }
        }
    }
}
