using System;
using System.Management;

using System.Collections;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace SecRMMToSCCMStatusMessages
{
    // =================================================
    // =================================================
    // =================================================
    // AddSecRMMStatusMessages
    // =================================================
    // =================================================
    // =================================================
    class AddSecRMMStatusMessages : SecRMMStatusMessages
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
            // SmsException is logged and rethrown so the caller sees the failure; exceptions of
            // other types pass through without the log line.
            try
            {
                // Get SCCM WMI class SMS_SCI_ClientConfig
                IResultObject iresultobject_SMS_SCI_ClientConfig_SITE_Key = m_WqlConnectionManager.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_SCI_ClientConfig WHERE ClientConfigName = 'Status Modules' AND SiteCode = '" + m_stringSiteCode + "'");

                // This exact name is also written as the KeyPath of the "Components" entry in
                // phase 2, so both must stay in step.
                string stringPropertyListName = "Status Module: " + m_stringSecRMM;

                // Loop through the SMS_SCI_ClientConfig instances
                foreach (IResultObject iresultobject in iresultobject_SMS_SCI_ClientConfig_SITE_Key)
                {
                    // Phase 1 works through the SDK result objects; phase 2 rereads the same
                    // instances through raw WMI.
                    Console.WriteLine("Got SCCM WMI class SMS_SCI_ClientConfig (Phase 1)...");

                    // Ensure that the embedded property list for secRMM doesn't already exist
                    ArrayList arraylistEmbeddedPropertyListEntries;
                    // The property list is written only when absent, so a rerun keeps an existing
                    // list and does not overwrite its values.
                    if (GetScfEmbeddedPropertyList(iresultobject, stringPropertyListName, out arraylistEmbeddedPropertyListEntries) == false)
                    {
                        Console.WriteLine("Adding secRMM to embedded property list " + stringPropertyListName + "...");

                        ArrayList arraylistEmbeddedPropertyListValues = new ArrayList();
                        // Registry-style values use a "(REG_SZ)Name=Value" form; the message file
                        // name comes from the base class field.
                        arraylistEmbeddedPropertyListValues.Add("(REG_SZ)Message File=" + m_stringSecRMMDllName);
                        arraylistEmbeddedPropertyListValues.Add("(REG_SZ)Attribute IDs=400-403");
                        // This call also puts the instance, so the property list is saved before
                        // the multi-string list is checked below.
                        WriteScfEmbeddedPropertyList(iresultobject, stringPropertyListName, arraylistEmbeddedPropertyListValues);
                    }   // end if
                    else
                    {
                        // An existing list is left as it is even if its values differ from the
                        // ones written above.
                        Console.WriteLine(stringPropertyListName + " already exists.");
                    }   // end else

                    // Now add secRMM to the 'Status Modules' multi-string list
                    if (GetScfEmbeddedPropertyList(iresultobject, stringPropertyListName, out arraylistEmbeddedPropertyListEntries) == true)
                    {
                        // Get the current multi-string list value
                        ArrayList arraylistRegMultiStringStatusModulesListValues;
                        string stringMultiStringListValueName_StatusModules = "Status Modules";
                        // The list is looked up by the value name "Status Modules"; a false result
                        // means the lookup failed or found nothing, and no change is made.
                        if (GetScfRegMultiStringList(iresultobject, stringMultiStringListValueName_StatusModules, out arraylistRegMultiStringStatusModulesListValues) == true)
                        {
                            // Ensure secRMM doesn't already exist
                            if (arraylistRegMultiStringStatusModulesListValues.Contains(m_stringSecRMM) == false)
                            {
                                // The edit goes through raw WMI so every RegMultiStringLists entry
                                // on the instance can be read and then written back as a whole.
                                CallWMIDirectToAddSecRMMToRegMultiStringListStatusModules(iresultobject, m_stringSecRMM);
                            }   // end if
                            else
                            {
                                Console.WriteLine(m_stringSecRMM + " already exists.");
                            }   // end else
                        }   // end if
                        else
                        {
                            // Nothing is written in this case, so the property list can be saved
                            // while the module name is not added.
                            Console.WriteLine("Could not retrieve RegMultiStringList for " + stringMultiStringListValueName_StatusModules);
                        }   // end else
                    }   // end if
                    else
                    {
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

        // CallWMIDirectToAddSecRMMToRegMultiStringListStatusModules
        int CallWMIDirectToAddSecRMMToRegMultiStringListStatusModules(IResultObject resource, string stringNameToAdd_in)
        {
            // Counts every RegMultiStringLists entry seen across all matching instances; it is the
            // return value and is not reset per instance.
            int intWMIItem = 0;

            // Uses the typed server name; in the local case Program passes the host name, not ".".
            ManagementScope managementscopeSMS = new ManagementScope("\\\\" + m_stringServerName + "\\root\\SMS\\Site_" + m_stringSiteCode, CreateConnectionOptions());
            // Same filter as phase 1 so both phases see the same instances. The site code was
            // checked to be three letters or digits before it reaches this string.
            SelectQuery selectqueryCOMPONENTS = new SelectQuery("SELECT * FROM SMS_SCI_ClientConfig WHERE ClientConfigName = 'Status Modules' AND SiteCode = '" + m_stringSiteCode + "'");
            try
            {
                using (ManagementObjectSearcher managementobjectsearchersCOMPONENTS = new ManagementObjectSearcher(managementscopeSMS, selectqueryCOMPONENTS))
                {
                    // Loop through the SMS_SCI_ClientConfig instances
                    foreach (ManagementObject managementobjectSMS_SCI_ClientConfig in managementobjectsearchersCOMPONENTS.Get())
                    {
                        Console.WriteLine("Got SCCM WMI class SMS_SCI_ClientConfig (Phase 2)...");

                        // This cast throws if the instance has no RegMultiStringLists.
                        ManagementBaseObject[] managementbaseobjectsRegMultiStringLists = (ManagementBaseObject[])managementobjectSMS_SCI_ClientConfig["RegMultiStringLists"];
                        // Only this flag leads to a write, so an instance that already lists the
                        // module is not rewritten.
                        bool blnAddSecRMM = false;
                        foreach (ManagementBaseObject managementbaseobjectRegMultiStringList in managementbaseobjectsRegMultiStringLists)
                        {
                            // Every entry is copied into a new SDK object and kept, because the
                            // write below replaces the whole collection with this list.
                            Console.WriteLine("Got RegMultiStringLists item " + intWMIItem.ToString() + "...");
                            intWMIItem++;

                            // Create an SMS_Client_Reg_MultiString_List instance
                            IResultObject iresultobjectSMS_Client_Reg_MultiString_List = m_WqlConnectionManager.CreateEmbeddedObjectInstance("SMS_Client_Reg_MultiString_List");

                            // Set the SMS_Client_Reg_MultiString_List instance with the values from the current ManagementBaseObject
                            if (iresultobjectSMS_Client_Reg_MultiString_List != null)
                            {
                                // A null entry is skipped and is therefore missing from the list
                                // that gets written back.
                                if (managementbaseobjectRegMultiStringList != null)
                                {
                                    if (managementbaseobjectRegMultiStringList["ItemType"] != null)
                                    {
                                        // ItemType is copied only when present; a null ValueName
                                        // or KeyPath is copied as null.
                                        iresultobjectSMS_Client_Reg_MultiString_List["ItemType"].StringValue = managementbaseobjectRegMultiStringList["ItemType"].ToString();
                                    }   // end if
                                    iresultobjectSMS_Client_Reg_MultiString_List["ValueName"].StringValue = managementbaseobjectRegMultiStringList["ValueName"] as string;
                                    iresultobjectSMS_Client_Reg_MultiString_List["KeyPath"].StringValue = managementbaseobjectRegMultiStringList["KeyPath"] as string;
                                    iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue = (string[])managementbaseobjectRegMultiStringList["ValueStrings"];

                                    // The top-level "Status Modules" list has an empty or missing
                                    // KeyPath; entries under a module key have a KeyPath such as
                                    // "Status Module: x".
                                    if (string.IsNullOrWhiteSpace(iresultobjectSMS_Client_Reg_MultiString_List["KeyPath"].StringValue) && iresultobjectSMS_Client_Reg_MultiString_List["ValueName"].StringValue == "Status Modules")
                                    {
                                        Console.WriteLine("Processing RegMultiStringLists item with ValueName of 'Status Modules'...");

                                        bool blnSecRMMAlreadyExists = false;
                                        string[] stringArrayCurrentValueStrings = iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue;
                                        // The comparison is exact and case-sensitive.
                                        foreach (string stringValueString in stringArrayCurrentValueStrings)
                                        {
                                            Console.WriteLine(stringValueString);
                                            if (stringValueString == stringNameToAdd_in)
                                            {
                                                blnSecRMMAlreadyExists = true;
                                                break;
                                            }   // end if
                                        }   // end foreach

                                        // Ensure secRMM doesn't already exist
                                        if (blnSecRMMAlreadyExists == false)
                                        {
                                            blnAddSecRMM = true;

                                            Console.WriteLine("Adding " + stringNameToAdd_in);
                                            // Example: {"A","B"} becomes {"A","B","secRMM"}, with
                                            // the new name appended last.
                                            Array.Resize<String>(ref stringArrayCurrentValueStrings, stringArrayCurrentValueStrings.Length + 1);
                                            stringArrayCurrentValueStrings[stringArrayCurrentValueStrings.Length - 1] = stringNameToAdd_in;

                                            // Debug
                                            iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue = stringArrayCurrentValueStrings;
                                            foreach (string stringValueString in iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue)
                                            {
                                                Console.WriteLine("   " + stringValueString);
                                            }   // end foreach
                                        }   // end if
                                        else
                                        {
                                            Console.WriteLine(stringNameToAdd_in + " already exists.");
                                        }   // end else
                                    }   // end if

                                    // The copy is kept whether or not it changed, so the written
                                    // collection keeps every other entry.
                                    m_ListIResultObjectSMS_Client_Reg_MultiString_List.Add(iresultobjectSMS_Client_Reg_MultiString_List);
                                }   // end if (managementbaseobjectRegMultiStringList != null)
                            }   // end if (iresultobjectSMS_Client_Reg_MultiString_List != null)
                        }   // end foreach

                        // Add secRMM to the RegMultiStringLists
                        if (blnAddSecRMM)
                        {
                            // A new entry under the module's key lists the module as its own
                            // component, next to the name added to "Status Modules".
                            IResultObject iresultobjectSMS_Client_Reg_MultiString_List = m_WqlConnectionManager.CreateEmbeddedObjectInstance("SMS_Client_Reg_MultiString_List");
                            // A null ItemType is written for this entry.
                            iresultobjectSMS_Client_Reg_MultiString_List["ItemType"].StringValue = null;
                            iresultobjectSMS_Client_Reg_MultiString_List["ValueName"].StringValue = "Components";
                            iresultobjectSMS_Client_Reg_MultiString_List["KeyPath"].StringValue = "Status Module: " + stringNameToAdd_in;
                            iresultobjectSMS_Client_Reg_MultiString_List["ValueStrings"].StringArrayValue = new string[1] { m_stringSecRMM };

                            // The shared list belongs to this object and is never cleared, so a
                            // second matching instance would also write the entries collected for
                            // the first one.
                            m_ListIResultObjectSMS_Client_Reg_MultiString_List.Add(iresultobjectSMS_Client_Reg_MultiString_List);

                            // This writes to the SDK object from phase 1, not to the WMI object
                            // read here; the two are matched only by the query filter.
                            WriteScfRegMultiStringList2(resource);
                        }   // end if
                    }   // end foreach
                }   // end using
            }
            catch (ManagementException e)
            {
                // Rethrow after logging so a failed query or write is not reported as success.
                Console.WriteLine("A Management Exception occurred in CallWMIDirectToAddSecRMMToRegMultiStringListStatusModules.");
                Console.WriteLine(e.Message);
                throw;
            }   // end catch

            return intWMIItem;
        }   // end CallWMIDirectToAddSecRMMToRegMultiStringListStatusModules
    }   // end class
}   // end namespace
