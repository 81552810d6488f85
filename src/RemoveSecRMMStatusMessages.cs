using System;
using System.Management;

using System.Collections;
using System.Collections.Generic;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Linq;

namespace SecRMMToSCCMStatusMessages
{
    // =================================================
    // =================================================
    // =================================================
    // RemoveSecRMMStatusMessages
    // =================================================
    // =================================================
    // =================================================
    class RemoveSecRMMStatusMessages : SecRMMStatusMessages
    {
        // Process
        public void Process(string stringSiteCode_in, string stringServerName_in, string stringUserName_in, string stringUserPassword_in)
        {
            // Connect, and ensure connection
            if (Connect(stringSiteCode_in, stringServerName_in, stringUserName_in, stringUserPassword_in) != null)
            {
                // Only runs when Connect succeeded; Connect returns null on a failure.
                ProcessSecRMMStatusMessage();
            }   // end if
        }   // end Process

        // ProcessSecRMMStatusMessage
        public void ProcessSecRMMStatusMessage()
        {
            // SmsException is logged and rethrown; exceptions of other types pass through without
            // the log line.
            try
            {
                // Get SCCM WMI class SMS_SCI_ClientConfig
                IResultObject iresultobject_SMS_SCI_ClientConfig_SITE_Key = m_WqlConnectionManager.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_SCI_ClientConfig WHERE ClientConfigName = 'Status Modules' AND SiteCode = '" + m_stringSiteCode + "'");

                // The same key name the add path writes, so only that list is removed.
                string stringPropertyListName = "Status Module: " + m_stringSecRMM;

                // Loop through the SMS_SCI_ClientConfig instances
                foreach (IResultObject iresultobject in iresultobject_SMS_SCI_ClientConfig_SITE_Key)
                {
                    // Phase 1 works through the SDK result objects; phase 2 rereads the same
                    // instances through raw WMI.
                    Console.WriteLine("Got SCCM WMI class SMS_SCI_ClientConfig (Phase 1)...");

                    // Remove the embedded property list for secRMM if it exists
                    ArrayList arraylistEmbeddedPropertyListEntries;
                    // The removal puts the instance right away, before the multi-string list is
                    // changed.
                    if (GetScfEmbeddedPropertyList(iresultobject, stringPropertyListName, out arraylistEmbeddedPropertyListEntries) == true)
                    {
                        Console.WriteLine("Removing secRMM from embedded property list " + stringPropertyListName + "...");
                        // RemoveScfEmbeddedPropertyList ignores exceptions other than
                        // SmsException, so the list can still be present afterwards.
                        RemoveScfEmbeddedPropertyList(iresultobject, stringPropertyListName);
                    }   // end if
                    else
                    {
                        // Going on is still useful here: the name may be left in "Status Modules"
                        // from an earlier partial run.
                        Console.WriteLine(stringPropertyListName + " does not exist.");
                    }   // end else

                    // Now remove secRMM from the 'Status Modules' multi-string list, if it exists
                    if (GetScfEmbeddedPropertyList(iresultobject, stringPropertyListName, out arraylistEmbeddedPropertyListEntries) == false)
                    {
                        // Get the current multi-string list value
                        ArrayList arraylistRegMultiStringStatusModulesListValues;
                        string stringMultiStringListValueName_StatusModules = "Status Modules";
                        // A false result means the lookup failed or the list is missing, and
                        // nothing is written.
                        if (GetScfRegMultiStringList(iresultobject, stringMultiStringListValueName_StatusModules, out arraylistRegMultiStringStatusModulesListValues) == true)
                        {
                            // Ensure secRMM does exist
                            if (arraylistRegMultiStringStatusModulesListValues.Contains(m_stringSecRMM) == true)
                            {
                                // Removal rebuilds the whole RegMultiStringLists collection
                                // through raw WMI, as the add path does.
                                CallWMIDirectToRemoveSecRMMToRegMultiStringListStatusModules(iresultobject, m_stringSecRMM);
                            }   // end if
                            else
                            {
                                Console.WriteLine(m_stringSecRMM + " does not exist.");
                            }   // end else
                        }   // end if
                        else
                        {
                            // In this case the property list may already be gone while the module
                            // name stays listed.
                            Console.WriteLine("Could not retrieve RegMultiStringList for " + stringMultiStringListValueName_StatusModules);
                        }   // end else
                    }   // end if
                    else
                    {
                        // Reached when the list is still present after the removal attempt, not
                        // when it never existed.
                        Console.WriteLine(string.Format("Property List {0} does not exist.", stringPropertyListName));
                    }   // end else

                }   // end foreach
            }   // end try
            catch (SmsException e)
            {
                Console.WriteLine("A SmsException occurred in ProcessSecRMMStatusMessage.");
                Console.WriteLine(e.Message);
                // Rethrow after logging so a failed put is not reported as success.
                throw;
            }   // end catch
        }   // end ProcessSecRMMStatusMessage

        // RemoveScfEmbeddedPropertyList
        private void RemoveScfEmbeddedPropertyList(IResultObject resource, string propertyListName)
        {
            try
            {
                // The dictionary is changed and then assigned back, because the change only takes
                // effect once the property is set and Put is called.
                Dictionary<string, IResultObject> embeddedLists = resource.EmbeddedPropertyLists;
                if (embeddedLists.ContainsKey(propertyListName))
                {
                    embeddedLists.Remove(propertyListName);
                    resource.EmbeddedPropertyLists = embeddedLists;
                    // Put writes the whole instance at once.
                    resource.Put();
                }   // end if
                else
                {
                    Console.WriteLine(string.Format("property list {0} not found", propertyListName));
                }   // end else
            }   // end try
            catch (SmsException e)
            {
                // SmsException is logged and rethrown to the caller.
                Console.WriteLine("Failed to remove property list: " + e.Message);
                throw;
            }   // end catch
            catch (Exception)
            {
            }
        }   // end RemoveScfEmbeddedPropertyList

        // CallWMIDirectToRemoveSecRMMToRegMultiStringListStatusModules
        int CallWMIDirectToRemoveSecRMMToRegMultiStringListStatusModules(IResultObject resource, string stringNameToRemove_in)
        {
            // Counts every entry seen across all matching instances, including skipped ones; it is
            // the return value.
            int intWMIItem = 0;

            // Same scope and credentials as the add path.
            ManagementScope managementscopeSMS = new ManagementScope(@"\\" + m_stringServerName + @"\root\SMS\Site_" + m_stringSiteCode, CreateConnectionOptions());
            // The site code was checked to be three letters or digits before it reaches this
            // string.
            SelectQuery selectqueryCOMPONENTS = new SelectQuery(@"SELECT * FROM SMS_SCI_ClientConfig WHERE ClientConfigName = 'Status Modules' AND SiteCode = '" + m_stringSiteCode + "'");
            try
            {
                using (ManagementObjectSearcher managementobjectsearchersCOMPONENTS = new ManagementObjectSearcher(managementscopeSMS, selectqueryCOMPONENTS))
                {
                    // Loop through the SMS_SCI_ClientConfig instances
                    foreach (ManagementObject managementobjectSMS_SCI_ClientConfig in managementobjectsearchersCOMPONENTS.Get())
                    {
                        Console.WriteLine("Got SCCM WMI class SMS_SCI_ClientConfig (Phase 2)...");

                        ManagementBaseObject[] managementbaseobjectsRegMultiStringLists = (ManagementBaseObject[])managementobjectSMS_SCI_ClientConfig["RegMultiStringLists"];
                        bool blnRemoveSecRMM = false;
                        // Entries not skipped are kept, so the list written back is the full
                        // collection minus the module's own keys.
                        foreach (ManagementBaseObject managementbaseobjectRegMultiStringList in managementbaseobjectsRegMultiStringLists)
                        {
                            Console.WriteLine("Got RegMultiStringLists item " + intWMIItem.ToString() + "...");
                            intWMIItem++;

                            string stringKeyPath = null;
                            bool blnSkipAdding = false;
                            // A missing KeyPath counts as top level and is never skipped.
                            if (managementbaseobjectRegMultiStringList["KeyPath"] != null)
                            {
                                stringKeyPath = managementbaseobjectRegMultiStringList["KeyPath"].ToString();
                            }   // end if

                            // Check for secRMM key path
                            if (stringKeyPath != null && stringKeyPath.Length > 0)
                            {
                                // This is a substring match, so any KeyPath containing "secRMM",
                                // such as "Status Module: secRMM", is dropped.
                                if (stringKeyPath.Contains(m_stringSecRMM) == true)
                                {
                                    // A skipped entry by itself does not set blnRemoveSecRMM; it
                                    // is dropped only if a write happens for another reason.
                                    blnSkipAdding = true;
                                }   // end if
                            }   // end if

                            if (blnSkipAdding == false)
                            {
                                // Create an SMS_Client_Reg_MultiString_List instance
                                IResultObject iresultobjectSMS_Client_Reg_MultiString_List = m_WqlConnectionManager.CreateEmbeddedObjectInstance("SMS_Client_Reg_MultiString_List");

                                // Set the SMS_Client_Reg_MultiString_List instance with the values from the current ManagementBaseObject
                                if (iresultobjectSMS_Client_Reg_MultiString_List != null)
                                {
                                    // A null entry is skipped and is missing from the list that
                                    // gets written back.
                                    if (managementbaseobjectRegMultiStringList != null)
                                    {
                                        if (managementbaseobjectRegMultiStringList["ItemType"] != null)
                                        {
                                            iresultobjectSMS_Client_Reg_MultiString_List["ItemType"].StringValue = managementbaseobjectRegMultiStringList["ItemType"].ToString();
                                        }   // end if
                                        // A null ValueName or KeyPath is copied as null.
                                        iresultobjectSMS_Client_Reg_MultiString_List["ValueName"].StringValue = managementbaseobjectRegMultiStringList["ValueName"] as string;
                                        iresultobjectSMS_Client_Reg_MultiString_List["KeyPath"].StringValue = managementbaseobjectRegMultiStringList["KeyPath"] as string;
                                        iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue = (string[])managementbaseobjectRegMultiStringList["ValueStrings"];

                                        // Find secRMM values
                                        if (string.IsNullOrWhiteSpace(iresultobjectSMS_Client_Reg_MultiString_List["KeyPath"].StringValue) && iresultobjectSMS_Client_Reg_MultiString_List["ValueName"].StringValue == "Status Modules")
                                        {
                                            Console.WriteLine("Processing RegMultiStringLists item with ValueName of 'Status Modules'...");

                                            bool blnSecRMMExists = false;
                                            string[] stringArrayCurrentValueStrings = iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue;
                                            foreach (string stringValueString in stringArrayCurrentValueStrings)
                                            {
                                                Console.WriteLine(stringValueString);
                                                // The comparison is exact and case-sensitive.
                                                if (stringValueString == stringNameToRemove_in)
                                                {
                                                    blnSecRMMExists = true;
                                                    break;
                                                }   // end if
                                            }   // end foreach

                                            // Remove entry
                                            if (blnSecRMMExists == true)
                                            {
                                                blnRemoveSecRMM = true;
                                                Console.WriteLine("Removing " + stringNameToRemove_in);
                                                // Removes every copy of the name. Example:
                                                // {"A","secRMM","B","secRMM"} becomes {"A","B"}.
                                                stringArrayCurrentValueStrings = stringArrayCurrentValueStrings.Where(x => x != stringNameToRemove_in).ToArray();

                                            }   // end if
                                            else
                                            {
                                                Console.WriteLine(stringNameToRemove_in + " not found.");
                                            }   // end else

                                            // Debug
                                            iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue = stringArrayCurrentValueStrings;
                                            foreach (string stringValueString in iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue)
                                            {
                                                Console.WriteLine("   " + stringValueString);
                                            }   // end foreach
                                        }   // end if

                                        // The copy is kept whether or not it changed, because the
                                        // write below replaces the whole collection.
                                        m_ListIResultObjectSMS_Client_Reg_MultiString_List.Add(iresultobjectSMS_Client_Reg_MultiString_List);
                                    }   // end if (managementbaseobjectRegMultiStringList != null)
                                }   // end if (iresultobjectSMS_Client_Reg_MultiString_List != null)
                            }   // end if
                        }   // end foreach

                        // Write the updated RegMultiStringLists
                        if (blnRemoveSecRMM == true)
                        {
                            // Writes only when the name was found, so the skipped module keys are
                            // removed only then.
                            WriteScfRegMultiStringList2(resource);
                        }   // end if
                    }   // end foreach
                }   // end using
            }
            catch (ManagementException e)
            {
                // Rethrow after logging so a failed query or write is not reported as success.
                Console.WriteLine("A Management Exception occurred in CallWMIDirectToRemoveSecRMMToRegMultiStringListStatusModules.");
                Console.WriteLine(e.Message);
                throw;
            }   // end catch

            return intWMIItem;
        }   // end CallWMIDirectToRemoveSecRMMToRegMultiStringListStatusModules
    }   // end class
}   // end namespace
