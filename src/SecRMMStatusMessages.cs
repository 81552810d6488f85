using System;
using System.Management;

using System.Collections;
using System.Collections.Generic;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace SecRMMToSCCMStatusMessages
{
    // =================================================
    // =================================================
    // =================================================
    // SecRMMStatusMessages
    // =================================================
    // =================================================
    // =================================================
    class SecRMMStatusMessages
    {
        /// <summary>
        /// Shared by the add and remove paths. WriteScfRegMultiStringList2 writes every entry
        /// collected here, so whatever is in it becomes the whole RegMultiStringLists collection.
        /// </summary>
        protected List<IResultObject> m_ListIResultObjectSMS_Client_Reg_MultiString_List = new List<IResultObject>();

        /// <summary>
        /// Used as the module name in "Status Modules", in the key "Status Module: secRMM" and in
        /// the remove path's KeyPath substring match.
        /// </summary>
        protected string m_stringSecRMM = "secRMM";
        protected string m_stringSecRMMDllName = "secRMMSCCMMsgs.dll";

        protected WqlConnectionManager m_WqlConnectionManager;
        protected string m_stringSiteCode, m_stringServerName, m_stringUserName, m_stringUserPassword;

        // Connect
        protected WqlConnectionManager Connect(string stringSiteCode_in, string stringServerName_in, string stringUserName_in, string stringUserPassword_in)
        {
            m_stringSiteCode = stringSiteCode_in;
            m_stringServerName = stringServerName_in;
            m_stringUserName = stringUserName_in;
            m_stringUserPassword = stringUserPassword_in;

            try
            {
                // Create the connection manager
                SmsNamedValuesDictionary smsnamedvaluesdictionaryConnectionOptions = new SmsNamedValuesDictionary();
                // The field is set before connecting, so it is not null after a failed Connect.
                m_WqlConnectionManager = new WqlConnectionManager(smsnamedvaluesdictionaryConnectionOptions);

                // Connect to the site's SMS Provider
                if (System.Net.Dns.GetHostName().ToUpper() == stringServerName_in.ToUpper())
                {
                    // Connect to the local SMS Provider
                    m_WqlConnectionManager.Connect(stringServerName_in);
                }   // end if
                else
                {
                    // Connect to the remote SMS Provider using the specified credentials
                    m_WqlConnectionManager.Connect(stringServerName_in, stringUserName_in, stringUserPassword_in);
                }   // end else

                return m_WqlConnectionManager;
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("Failed to Connect. Error: " + e.Message);
                // Returns null, so callers go on only when the connection succeeded.
                return null;
            }   // end catch
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Failed to authenticate. Error:" + e.Message);
                return null;
            }   // end catch
        }   // end Connect

        // CreateConnectionOptions
        protected ConnectionOptions CreateConnectionOptions()
        {
            // As in Connect, the given credentials are used only for a remote server.
            ConnectionOptions connectionoptionsSMS = new ConnectionOptions();
            if (System.Net.Dns.GetHostName().ToUpper() != m_stringServerName.ToUpper())
            {
                connectionoptionsSMS.Username = m_stringUserName;
                connectionoptionsSMS.Password = m_stringUserPassword;
            }   // end if

            return connectionoptionsSMS;
        }   // end CreateConnectionOptions

        // GetScfEmbeddedPropertyList
        protected bool GetScfEmbeddedPropertyList(IResultObject IResultObject_in, string stringPropertyListName_in, out ArrayList ArrayList_out)
        {
            bool blnPropertyListFound = false;
            ArrayList_out = new ArrayList();

            try
            {
                if (IResultObject_in.EmbeddedPropertyLists.ContainsKey(stringPropertyListName_in) == true)
                {
                    // Only a list's "Values" strings are copied; on an SmsException the method
                    // returns false with an empty list.
                    ArrayList_out.AddRange(IResultObject_in.EmbeddedPropertyLists[stringPropertyListName_in]["Values"].StringArrayValue);
                    blnPropertyListFound = true;
                }   // end if
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("Couldn't get the embedded property list: " + e.Message);
            }   // end catch

            return blnPropertyListFound;
        }   // end GetScfEmbeddedPropertyList

        // WriteScfEmbeddedPropertyList
        protected void WriteScfEmbeddedPropertyList(IResultObject resource, string propertyListName, ArrayList values)
        {
            try
            {
                // Add a new property list
                Dictionary<string, IResultObject> embeddedLists = resource.EmbeddedPropertyLists;
                IResultObject embeddedList;

                // If the list already exists it is updated in place rather than added again, which
                // would throw on the duplicate key.
                if (embeddedLists.ContainsKey(propertyListName))
                {
                    // Update the existing embedded list
                    embeddedList = embeddedLists[propertyListName];
                }   // end if
                else
                {
                    // Create the new embedded list
                    embeddedList = resource.ConnectionManager.CreateEmbeddedObjectInstance("SMS_EmbeddedPropertyList");
                    embeddedLists.Add(propertyListName, embeddedList);
                }   // end else

                // Add the values to the embedded list
                embeddedList["PropertyListName"].StringValue = propertyListName;
                // Every element must be a string, or ToArray throws.
                embeddedList["Values"].StringArrayValue = values.ToArray(typeof(string)) as string[];

                // Set the EmbeddedPropertyLists
                resource.EmbeddedPropertyLists = embeddedLists;

                // Write the resource
                resource.Put();
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("Failed to write property list: " + e.Message);
                throw;
            }   // end catch
        }   // end WriteScfEmbeddedPropertyList

        // GetScfRegMultiStringList
        protected bool GetScfRegMultiStringList(IResultObject IResultObject_in, string stringValueName_in, out ArrayList ArrayList_out)
        {
            bool blnListFound = false;
            ArrayList_out = new ArrayList();

            try
            {
                if (IResultObject_in.RegMultiStringLists.ContainsKey(stringValueName_in) == true)
                {
                    ArrayList_out.AddRange(IResultObject_in.RegMultiStringLists[stringValueName_in]["ValueStrings"].StringArrayValue);
                    blnListFound = true;
                }   // end if
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("Couldn't get multi-string list: " + e.Message);
            }   // end catch

            return blnListFound;
        }   // end GetScfRegMultiStringList

        // WriteScfRegMultiStringList2
        protected void WriteScfRegMultiStringList2(IResultObject IResultObject_in)
        {
            try
            {
                Console.WriteLine("Finalizing update of RegMultiStringLists...");

                // A new dictionary with keys "0", "1", ... replaces the existing collection, and
                // the keys follow the order of the shared list.
                Dictionary<string, IResultObject> RegMultiStringLists = new Dictionary<string, IResultObject>();
                int intItem = 0;
                foreach (IResultObject iresultobject in m_ListIResultObjectSMS_Client_Reg_MultiString_List)
                {
                    // Three collected entries give the keys "0", "1" and "2".
                    RegMultiStringLists.Add(intItem.ToString(), iresultobject);
                    intItem++;
                }   // end foreach

                // Set the RegMultiStringLists with the values from the current
                // RegMultiStringLists
                IResultObject_in.RegMultiStringLists = RegMultiStringLists;

                // Write the embedded property
                IResultObject_in.Put();

                Console.WriteLine("Finalized update of RegMultiStringLists.");
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("A SmsException occurred in WriteScfRegMultiStringList2.");
                Console.WriteLine(e.Message);
                throw;
            }   // end catch
        }   // end WriteScfRegMultiStringList2

        // ReturnPassword
        public static string ReturnPassword()
        {
            string stringPassword = "";
            // Keys are not echoed. Backspace removes the last character and does nothing when the
            // text is empty.
            ConsoleKeyInfo key = Console.ReadKey(true);
            while (key.Key != ConsoleKey.Enter)
            {
                if (key.Key != ConsoleKey.Backspace)
                {
                    // Every other key, including control keys, adds its KeyChar to the text.
                    stringPassword += key.KeyChar.ToString();
                    key = Console.ReadKey(true);
                }   // end if
                else
                {
                    if (key.Key == ConsoleKey.Backspace)
                    {
                        if (!string.IsNullOrEmpty(stringPassword))
                        {
                            stringPassword = stringPassword.Substring(0, stringPassword.Length - 1);
                        }   // end if
                        key = Console.ReadKey(true);
                    }   // end if
                }   // end else
            }   // end while
            // One asterisk per character is shown after Enter, so the length is visible.
            for (int i = 0; i < stringPassword.Length; i++)
            {
                Console.Write("*");
            }   // end for

            return stringPassword;
        }   // end ReturnPassword
    }   // end class
}   // end namespace
