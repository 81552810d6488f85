using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Net;

namespace SecRMMToSCCMStatusMessages
{
    class Program
    {
        public const string m_stringInstallParameterValue = "install";
        public const string m_stringUninstallParameterValue = "uninstall";

        static void Main(string[] args)
        {
            // Check for the existance of the path
            string stringPath = System.Environment.SystemDirectory + @"\smsmsgs";
            // Demanding this permission does not check the file system; Directory.Exists below
            // checks whether the folder is there.
            FileIOPermission fileioPermission = new FileIOPermission(FileIOPermissionAccess.AllAccess, stringPath);
            // Default to install
            string stringFunction = m_stringInstallParameterValue;

            // Get input parameter
            if (args.Length != 0)
            {
                // Any argument other than "uninstall", including a typo, falls back to install.
                if (args[0] == m_stringUninstallParameterValue)
                {
                    Console.WriteLine(args[0]);
                    // Override and set to uninstall
                    stringFunction = m_stringUninstallParameterValue;
                }   // end if
            }   // end if

            // Check for existence
            try
            {
                fileioPermission.Demand();
                // The folder's presence is the only check that this machine is a site server.
                if (Directory.Exists(stringPath) == true)
                {
                    Process(stringFunction);
                }   // end if
                else
                {
                    Console.WriteLine("This computer is not an SCCM site server, did not see directory " + stringPath);
                    Console.WriteLine("Exiting, please run this program on an SCCM site server.");
                }   // end else
            }   // end try
            catch (SecurityException e)
            {
                Console.WriteLine("A security exception occurred checking for the existance of directory " + stringPath);
                Console.WriteLine(e.Message);
            }   // end catch
        }   // end Main

        static void Process(string stringFunction_in)
        {
            // These defaults are overwritten by the prompts below.
            string stringServerName = ".";
            string stringServerNameForValidation = ".";
            string stringUserName = "";
            string stringUserPassword = "";
            string stringSiteCode;

            // Get site code
            Console.WriteLine("Please enter the SCCM site code (3 characters): ");
            stringSiteCode = Console.ReadLine();
            Console.WriteLine("");

            // Get site server name
            Console.WriteLine("Please enter the SCCM site server name (Enter . for local): ");
            stringServerName = Console.ReadLine();
            Console.WriteLine("");

            // Check local vs remote
            if (stringServerName == ".")
            {
                stringServerNameForValidation = stringServerName;
                // "." is kept for validation, but the connection gets the host name, because
                // Connect compares it with Dns.GetHostName to pick a local connection without
                // credentials.
                stringServerName = Dns.GetHostName();

                // Local connections take no credentials; validation does not require them when the
                // server is ".".
                stringUserName = "";
                stringUserPassword = "";
            }   // end if
            else
            {
                stringServerNameForValidation = stringServerName;

                // Get credentials
                Console.WriteLine("Please enter the user name: ");
                stringUserName = Console.ReadLine();
                Console.WriteLine("Please enter the password:");
                // Keys are read without echo; asterisks are shown only after Enter.
                stringUserPassword = SecRMMStatusMessages.ReturnPassword();
            }   // end else

            // Validation uses "." rather than the resolved host name, so a local run needs no
            // credentials.
            if (ValidInputData(stringSiteCode, stringServerNameForValidation, stringUserName, stringUserPassword))
            {
                if (stringFunction_in == m_stringInstallParameterValue)
                {
                    AddSecRMMStatusMessages addsecrmmstatusmessages = new AddSecRMMStatusMessages();

                    addsecrmmstatusmessages.Process(stringSiteCode, stringServerName, stringUserName, stringUserPassword);
                }   // end if
                else
                {
                    // The value is always one of the two constants set in Main, so this test
                    // always passes.
                    if (stringFunction_in == m_stringUninstallParameterValue)
                    {
                        RemoveSecRMMStatusMessages removesecrmmstatusmessages = new RemoveSecRMMStatusMessages();

                        removesecrmmstatusmessages.Process(stringSiteCode, stringServerName, stringUserName, stringUserPassword);
                    }   // end if
                }   // end else
            }   // end if

        }   // end Process

        static bool ValidInputData(string siteCode, string serverName, string userName, string userPassword)
        {
            bool isValid = true;

            // ReadLine returns null at end of input, and this line would then throw.
            if (siteCode.Length != 3)
            {
                Console.WriteLine("SCCM site code must be 3 characters, terminating.");
                isValid = false;
            }   // end if

            if (isValid == true)
            {
                foreach (char charSiteCode in siteCode)
                {
                    // IsLetterOrDigit also accepts non-ASCII letters and digits.
                    if (char.IsLetterOrDigit(charSiteCode) == false)
                    {
                        Console.WriteLine("SCCM site code must contain only letters and digits, terminating.");
                        isValid = false;
                        break;
                    }   // end if
                }   // end foreach
            }   // end if

            if (isValid == true)
            {
                // Credentials are required only for a remote server. Typing the local host name
                // rather than "." still asks for them, even though Connect will not use them.
                if (serverName != ".")
                {
                    if (userName.Length == 0)
                    {
                        Console.WriteLine("You must specify a user name, terminating.");
                        isValid = false;
                    }   // end if

                    if (isValid == true)
                    {
                        if (userPassword.Length == 0)
                        {
                            Console.WriteLine("You must specify a password, terminating.");
                            isValid = false;
                        }   // end if
                    }   // end if
                }   // end if
            }   // end if

            return isValid;
        }   // end ValidInputData
    }   // end class
}   // end namespace
