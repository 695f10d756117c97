/*
 * Tests LdapBasic against a directory whose server, ports, base DN and service password come from
 * the program's AppSettings. Each test opens its own connection, so no state carries between
 * tests. The tests cover binding, password checks that return a numbered reason string, password
 * age, role, unit and account lookups, and that the object keeps working after unbind and Dispose.
 * They also check which certificates LdapCtrl.ServerCallback accepts and how StrUtil handles null
 * and blanks.
 */
using System;
using System.Configuration;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace NORVOLIA
{
    /// <summary>
    /// Runs against the directory stand-in of stubs/ldap, with the program's own settings.
    /// </summary>
    public class LdapBasicTests
    {
        /// <summary>
        /// A missing key yields null, so int.Parse in the callers would throw.
        /// </summary>
        static string setting(string key) { return ConfigurationManager.AppSettings[key]; }

        /// <summary>
        /// With no password, the configured service password is used; passing one overrides it so a
        /// failed bind can be tested.
        /// </summary>
        static LdapBasic connect(string password = null)
        {
            LdapBasic ldap = new LdapBasic();
            ldap.binds(setting("LDAP.Server"), int.Parse(setting("LDAP.Port")), setting("LDAP.BaseDN"), password ?? setting("LDAP.Pwd"));
            return ldap;
        }

        /// <summary>
        /// Sorts the array in place with ordinal order so the assertions do not depend on the order
        /// the directory returns values in, then returns that same array.
        /// </summary>
        static string[] sorted(string[] values)
        {
            Array.Sort(values, StringComparer.Ordinal);
            return values;
        }

        [Fact]
        public void bindsRefusesAWrongServicePassword()
        {
            // Assert.Throws needs the exact type Exception, not a subclass, and the message must
            // start with the code "1:".
            Exception e = Assert.Throws<Exception>(() => connect("wrong"));
            Assert.StartsWith("1:", e.Message);
        }

        [Fact]
        public void bindsAgainSearchesAsTheNewAccount()
        {
            LdapBasic ldap = connect();
            Assert.Equal("IT", ldap.getUserOUID("alice"));
            // Rebinding on the same object replaces its credentials; the search then throws, so
            // later calls run as the newest bind rather than the first.
            ldap.binds(setting("LDAP.Server"), int.Parse(setting("LDAP.Port")), "cn=alice,ou=IT,ou=HQ,o=NORVOLIA", "Passw0rd");
            Assert.Throws<DirectoryOperationException>(() => ldap.getUserOUID("alice"));
        }

        [Fact]
        public void bindWorksOverPlainLdap()
        {
            LdapBasic ldap = new LdapBasic();
            // bind takes the LDAP.PlainPort setting, whereas binds in connect takes LDAP.Port.
            ldap.bind(setting("LDAP.Server"), int.Parse(setting("LDAP.PlainPort")), setting("LDAP.BaseDN"), setting("LDAP.Pwd"));
            Assert.Equal("0:Success", ldap.verifyUserPwd("alice", "Passw0rd"));
        }

        [Theory]
        [InlineData("alice", "Passw0rd", "0:Success")]
        [InlineData("alice", "wrong", "1:Login failed")]
        [InlineData("alice", "", "1:Login Fail")]
        [InlineData("nobody", "Passw0rd", "1:Login Fail")]
        [InlineData("*", "Passw0rd", "1:Login Fail")]
        [InlineData("locked", "wrong", "5:Intruder Lockout")]
        [InlineData("disabled", "wrong", "2:Account Disable or Account Expired")]
        [InlineData("expired", "wrong", "2:Account Disabled or Account Expired")]
        [InlineData("pwdexpired", "wrong", "4:Password Expired")]
        [InlineData("grace", "wrong", "1:Login failed")]
        public void verifyUserPwdTellsWhy(string userID, string password, string expected)
        {
            // Each row gets a fresh connection, and the whole "code:text" string must match
            // exactly.
            Assert.Equal(expected, connect().verifyUserPwd(userID, password));
        }

        [Fact]
        public void isPasswordExpiredCountsDaysFromTheLastChange()
        {
            LdapBasic ldap = connect();
            // The same account is expired at a 90-day limit but not at 1000000 days, so the result
            // depends on the limit given.
            Assert.True(ldap.isPasswordExpired("alice", 90));
            Assert.False(ldap.isPasswordExpired("alice", 1000000));
            Assert.True(ldap.isPasswordExpired("bob", 1000000));
        }

        [Fact]
        public void getUserRolesByAPPGivesTheAppsRolesOfTheUser()
        {
            LdapBasic ldap = connect();
            Assert.Equal(new[] { "Admin", "Viewer" }, sorted(ldap.getUserRolesByAPP("alice", "APP1")));
            // An unknown user gives an empty array, not null.
            Assert.Empty(ldap.getUserRolesByAPP("nobody", "APP1"));
        }

        [Fact]
        public void getUserOUIDGivesTheNearestUnit()
        {
            LdapBasic ldap = connect();
            Assert.Equal("IT", ldap.getUserOUID("alice"));
            // This user gives null rather than an empty string.
            Assert.Null(ldap.getUserOUID("carol"));
        }

        [Fact]
        public void getUserOrgChainInfoGivesTheUnitsUpToTheRoot()
        {
            // Units are listed nearest first, ending at the root.
            Assert.Equal(new[] { "IT", "HQ" }, connect().getUserOrgChainInfo("alice"));
        }

        [Fact]
        public void getExtraUserIDGivesTheOtherLiveAccounts()
        {
            LdapBasic ldap = connect();
            Assert.Equal(new[] { "alice", "alice.sales" }, sorted(ldap.getExtraUserID("alice")));
            // An unknown user gives null, while a known user with no other accounts gives an empty
            // array.
            Assert.Null(ldap.getExtraUserID("nobody"));
            Assert.Empty(ldap.getExtraUserID("bob"));
        }

        [Fact]
        public void unbindAndDisposeLeaveTheObjectUsable()
        {
            LdapBasic ldap = connect();
            Assert.Equal("IT", ldap.getUserOUID("alice"));
            // Searches are expected to keep working after unbind and after Dispose.
            ldap.unbind();
            Assert.Equal("IT", ldap.getUserOUID("alice"));
            ldap.Dispose();
            Assert.Equal("IT", ldap.getUserOUID("alice"));
        }

        [Fact]
        public void serverCallbackTrustsOnlyCertificatesWithAChain()
        {
            // Rejects a null certificate and the CA file named by LDAPTLS_CACERT, and accepts a
            // root from the system store.
            Assert.False(LdapCtrl.ServerCallback(null, null));
            Assert.False(LdapCtrl.ServerCallback(null,
                X509CertificateLoader.LoadCertificateFromFile(Environment.GetEnvironmentVariable("LDAPTLS_CACERT"))));
            Assert.True(LdapCtrl.ServerCallback(null,
                X509CertificateLoader.LoadCertificateFromFile("/etc/ssl/certs/ISRG_Root_X1.pem")));
        }

        [Fact]
        public void strUtilAcceptsNullAndKeepsBlanks()
        {
            // Null trims to an empty string, and a lone space does not count as empty.
            Assert.Equal("", StrUtil.trim(null));
            Assert.False(StrUtil.isEmpty(" "));
        }
    }
}
