/*
 * A console driver that reads the server, port, bind DN and password from the application settings
 * and binds over SSL with binds. It then prompts for a user ID and a masked password, and prints
 * the coded result of verifyUserPwd. The finally block releases the connection whether the steps
 * succeed or fail.
 */
using System;
using System.Configuration;

namespace NORVOLIA
{
    class Program
    {
        static void Main(string[] args)
        {
            LdapBasic runLDAP = new LdapBasic();

            try
            {
                // bind() and verifyUserPwd()
                {                    
                    string ldapURL = ConfigurationManager.AppSettings["LDAP.Server"];
                    // int.Parse throws if the setting is missing or not a number; the outer catch
                    // prints that error.
                    int ldapPort = int.Parse(ConfigurationManager.AppSettings["LDAP.Port"]);                    
                    string baseDN = ConfigurationManager.AppSettings["LDAP.BaseDN"];
                    string ldapPwd = ConfigurationManager.AppSettings["LDAP.Pwd"];

                    try
                    {
                        Console.WriteLine("Calling binds() method...");
                        // The setting named BaseDN is passed as the service DN that binds
                        // authenticates with.
                        runLDAP.binds(ldapURL, ldapPort, baseDN, ldapPwd);
                    }
                    catch (Exception exBind)
                    {
                        Console.WriteLine("Unable to  establish the connection to LDAP server.");
                        Console.WriteLine(exBind);
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey();
                        // Returning inside the try still runs the finally block, so unbind is
                        // called here too.
                        return;
                    }
                    Console.WriteLine("The connection to LDAP server established successfully.{0}", Environment.NewLine);


                    // Do-verifyUserPwd()
                    Console.WriteLine("Enter LDAP UserID:");
                    string uid  = Console.ReadLine();
                    Console.WriteLine("Enter LDAP Password:");                    
                    string pwd  = ReadPasswordFromConsole();

                    Console.WriteLine("=== verifyUserPwd ===");
                    // The result is a coded string such as "0:Success" or "1:Login Fail"; the
                    // number before the colon gives the outcome.
                    string res = runLDAP.verifyUserPwd(uid, pwd);
                    Console.WriteLine("verifyUserPwd : " + res);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in LDAP operation: " + ex.Message);
            }
            finally
            {
                runLDAP.unbind();
            }

            Console.WriteLine("\nPress any key to exit...");
            Console.Read();
        }

        /// <summary>
        /// Reads keys without echoing them and prints one asterisk for each character kept.
        /// Backspace removes the last character and its asterisk and is ignored on empty input, and
        /// Enter ends input. Any other key, control keys included, is added as its KeyChar.
        /// </summary>
        static string ReadPasswordFromConsole()
        {
            var pwd = "";
            while (true)
            {
                ConsoleKeyInfo i = Console.ReadKey(true);
                if (i.Key == ConsoleKey.Backspace || i.Key == ConsoleKey.Enter)
                {
                    if (i.Key == ConsoleKey.Backspace && pwd.Length > 0)
                    {
                        pwd = pwd.Substring(0, pwd.Length - 1);
                        // Moves back one column, overwrites the asterisk with a space, then moves
                        // back again.
                        Console.Write("\b \b");
                    }
                    else if (i.Key == ConsoleKey.Enter)
                    {
                        Console.WriteLine();
                        break;
                    }
                }
                else
                {
                    pwd += i.KeyChar.ToString();
                    Console.Write("*");
                }
            }
            return pwd;
        }

    }
}
