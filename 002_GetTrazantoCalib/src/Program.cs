/*
 * Finds connected USB devices whose Plug and Play ID contains VID_07B3 and PID_1439, and takes
 * each device's serial from that ID. For each serial it downloads "<serial>_calibration_file.txt"
 * from a base URL into the bionova folder under common application data. The download goes to a
 * temporary name first and then replaces the local file. A failure for one serial is printed and
 * the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Management;

namespace Get_Trazanto_Calib
{
    class Program
    {
        /// <summary>
        /// Comes from the incubatorsPath app setting, with a default if it is missing; the file
        /// name is appended directly, so the value needs a trailing slash.
        /// </summary>
        private static string incubatorsPath = System.Configuration.ConfigurationManager.AppSettings["incubatorsPath"] ?? "https://calibration.example/trazanto/";
        /// <summary>
        /// The code does not create this folder, so each download fails unless it already exists.
        /// </summary>
        private static string bionovaPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\bionova\";
        static void Main(string[] args)
        {
            foreach (string serialTrazanto in GetSerialsTrazantosConected())
            {
                string fileName = serialTrazanto + "_calibration_file.txt";
                try {
                    using (WebClient wc = new WebClient()) {
                        // Downloading to a temporary name means a failed download leaves the
                        // existing calibration file untouched.
                        wc.DownloadFile(incubatorsPath + fileName, bionovaPath + fileName + "temp");
                    }

                    // File.Move throws when the destination exists, so the old file is deleted
                    // first.
                    if (File.Exists(bionovaPath + fileName)) {
                        File.Delete(bionovaPath + fileName);
                    }
                    File.Move(bionovaPath + fileName + "temp", bionovaPath + fileName);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Capaz el archivo no existe: " + e.Message);
                }
            }
        }
        private static List<string> GetSerialsTrazantosConected() {
            List<string> serialTrazantosConected = new List<string>();

            string[] queries = new string[] { @"Select * From Win32_PNPEntity WHERE (((PNPDeviceID LIKE '%VID_07B3%' AND PNPDeviceID LIKE '%PID_1439%'))) " };
            foreach (string query in queries) {
                using (var searcher = new ManagementObjectSearcher(query)) {
                    var devices = searcher.Get();
                    foreach (var device in devices) {
                        try
                        {
                            var deviceData = device.GetPropertyValue("PNPDeviceID").ToString();
                            // For "USB\VID_07B3&PID_1439\ABC123" this yields "ABC123"; an ID
                            // without the delimiter throws at [1], and the empty catch skips that
                            // device.
                            deviceData = deviceData.Split(new string[] { "PID_1439\\" }, StringSplitOptions.None)[1]; // separo por el delimitador PID_1439\\ ya que es unico en la url del port
                            serialTrazantosConected.Add(deviceData);
                        } catch (Exception e) {
                        }
                    }
                }
            }
            return serialTrazantosConected;
        }
    }
}
