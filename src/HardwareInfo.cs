/*
 * Builds a hardware fingerprint of the current machine from WMI. The constructor queries all
 * Win32_Processor and Win32_BIOS instances, then narrows Win32_DiskDrive and Win32_LogicalDisk to
 * the disk holding the system folder. Each wanted property is stored in the shared values list
 * under a key of the form "Table:Property". Four IDs are then read back out of that list, and
 * their concatenation is hashed with MD5 into hardwareHash. A failed query is reported in a
 * message box and leaves its keys absent, so the matching fields become null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;

namespace TelroLix {

	public class HardwareInfo : IHardwareInfo {

	    private string windowsDirectory;

		SortedList<string, string> tableValueName= new SortedList<string, string>();
		/// <summary>
		/// Also holds "Table:&lt;Name&gt;" for each instance's Name or Caption. When a table
		/// returns several matching instances, later ones overwrite earlier keys, so the last
		/// instance wins.
		/// </summary>
		SortedList<string, string> values= new SortedList<string, string>();
		
	    public string computerName;
	    public string processorID;
	    public string biosID;
	    public string harddiskID;
	    public string logicalDiskID;
	    public string hardwareHash;


        // Konstruktor
        public HardwareInfo()
        {
            // This has to run before the disk queries, because getWindowsDrive reads
            // windowsDirectory to find the drive letter.
            windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);

            // Eine Table anlegen sowie ein Array an valueName übergeben, welche diese Table
            // auslesen soll.
            string manageObjParam = "Win32_Processor";
            AddValues(manageObjParam, new string[] { "Caption", "ProcessorId"});

            manageObjParam = "Win32_BIOS";
            AddValues(manageObjParam, new string[] { "Caption", "Version", "SerialNumber" });

            // Vorerst Name des Physischen Datenträgers abfragen
            manageObjParam = "Win32_DiskDrive";
            // getDeviceID maps the system drive, for example "C:", to its physical disk's
            // DeviceID. If no disk is found it returns null, the three-argument AddValues skips
            // the table, and no Win32_DiskDrive keys exist.
            AddValues(manageObjParam, new string[] { "Caption", "SerialNumber" }, getDeviceID(getWindowsDrive()));

            // Die Große Logische Platte abrufen, sofern sie als Drive im ABfrage Objekt enthalten ist
            manageObjParam = "Win32_LogicalDisk";
            AddValues(manageObjParam, new string[] { "Caption", "VolumeSerialNumber" }, getWindowsDrive());

            // Nun einzelne Werte zuordnen
            computerName = Environment.GetEnvironmentVariable("ComputerName");
            processorID = getValue("Win32_Processor:ProcessorId");
            biosID = getValue("Win32_BIOS:SerialNumber");
            harddiskID = getValue("Win32_DiskDrive:SerialNumber");
            // String concatenation in the hash input treats null as empty. With processorID "P1",
            // biosID "B2" and both disk IDs null, the hash is taken over "P1B2".
            logicalDiskID = getValue("Win32_LogicalDisk:VolumeSerialNumber");


            // Nun den Hash ermitteln
            hardwareHash = ComputeMD5Hash(processorID + biosID + harddiskID + logicalDiskID);
        }

        public string getHardwareHash()
        {
            return hardwareHash;
        }

        // Liefert die einzelnen Werte als Values zurück wird hauptsächlich zu Tests verwendet
        public SortedList<string, string> getValues()
        {
            return values;
        }

        // Einen Value mit einem bestimmten Namen hinzufügen,
        // vollständiger Name wird zusammengesetzt aus Tabellenname und Wert
        private void AddValue(string table, string valueName, string value)
        {
            // Table "Win32_BIOS" with valueName "SerialNumber" gives the key
            // "Win32_BIOS:SerialNumber", while a null or empty valueName leaves just the table
            // name. Assigning through the indexer replaces an existing key instead of throwing.
            string valueFullName = table;

            if (!String.IsNullOrEmpty(valueName))
                valueFullName += ":" + valueName;

            values[valueFullName] = value;
        }

        private void AddValues(string table, string[] keys)
        {
            AddValuesWithName(table, keys, null);
        }
        private void AddValues(string table, string[] keys, string name)
        {
            // A null name means the disk or drive lookup failed, so the table is skipped entirely
            // rather than read without a filter.
            if (name == null) return; // name does not match means drive not found!
            AddValuesWithName(table, keys, name);
        }

        private void AddValuesWithName(string table, string[] keys, string name = null)
        {
            ManagementObjectSearcher searcher;
            // The WHERE clause is added only for Win32_LogicalDisk with a name; other tables are
            // fetched whole and filtered by name in the loop below.
            if (name != null && table.Equals("Win32_LogicalDisk"))
                searcher = new ManagementObjectSearcher("SELECT * FROM " + table + " WHERE (DriveType=3 or DriveType=6)");
            else
                searcher = new ManagementObjectSearcher("SELECT * FROM " + table);

            try
            {
                foreach (ManagementObject result in searcher.Get())
                {
                    string caption = null;
                    // Name is tried before Caption. Reading an absent property or calling ToString
                    // on a null value throws; that exception is swallowed and the next candidate
                    // is tried.
                    foreach (string item in new string[] { "Name", "Caption" })
                    {
                        try
                        {
                            caption = result[item].ToString();
                        }
                        catch (Exception) {}
                        if(caption!=null) break;
                    }
                    if(caption==null) caption = "<unknown>";

                    // wenn wir uns auf ein bestimmtes LogicalDisk Element festgelegt habe um die Hardware zu messen 
                    // und der Name stimmt nicht überein, so überspringen wir das Element
                    if (name != null && !caption.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    AddValue(table, "<Name>", caption);

                    foreach (PropertyData pd in result.Properties)
                    {
                        // Keys are matched case-insensitively, but the stored key uses WMI's own
                        // spelling of the property, and getValue must look up that spelling
                        // exactly.
                        if (!Contains(keys, pd.Name)) continue;

                        // Properties with a null value are not stored, so getValue returns null
                        // for them.
                        if (pd.Value != null) AddValue(table, pd.Name, pd.Value.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole table, but values already stored from earlier
                // instances are kept.
                MessageBox.Show("error retrieving Hardware Information\n  " + table + "\nMessage:\n" + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private bool Contains(Array stringArray, string key)
        {
            foreach (string element in stringArray)
            {
                if (element.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        private string getDeviceID(String logicalDrive)
        {
            String deviceID = null;
            // Walks two WMI associations: from the logical disk to its partitions, then from each
            // partition to its physical disk drive.
            String wmiQuery = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + logicalDrive + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(wmiQuery);
            ManagementObjectCollection dCollection = oSearcher.Get();


            // With several partitions or drives, deviceID keeps the last one seen, and with none
            // it stays null. Exceptions from these queries are not caught here and propagate out
            // of the constructor.
            foreach (ManagementObject result in dCollection)
            {

                wmiQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + result["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                oSearcher = new ManagementObjectSearcher(wmiQuery);
                ManagementObjectCollection pCollection = oSearcher.Get();

                foreach (ManagementObject result2 in pCollection)
                {
                    deviceID = result2["DeviceID"].ToString();
                }

            }
            return deviceID;
        }

        private string getValue(string key)
        {
            // Returns null for a missing key, such as "Win32_DiskDrive:SerialNumber" when the disk
            // table was skipped.
            if (values.Keys.Contains(key))
                return values[key];

            return null;
        }


        private string getWindowsDrive()
        {
            // "C:\Windows\system32" gives "C:"; a path without a drive letter, such as "", gives "C:".
            if(windowsDirectory.Length > 1 && windowsDirectory[1]==':')
                return windowsDirectory.Substring(0, 2);

            return "C:";
        }

        private static string ComputeSHA256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so byte 10 gives "0a" and the
                    // 32-byte digest gives 64 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        private static string ComputeMD5Hash(string rawData)
        {
            // Create an MD5   
            using (MD5 md5 = MD5.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // MD5 yields 16 bytes, so the result is always 32 lowercase hex characters,
                    // which is the format of hardwareHash.
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
	}
}
