using System;
using System.IO;
using System.Net;
using BioUpdate.Enums;
using BioUpdate.Utils;
using Ionic.Zip;

namespace BioUpdate
{
    /// <summary>
    /// Base de IncubadoraTexas e IncubadoraFRT: descarga y descifrado del firmware, y los miembros
    /// de IncubadoraBase que un modelo no tiene.
    /// </summary>
    public class IncubadoraCommon
    {
        public string verString = "";

        /// <summary>
        /// Downloads Program.firmPath + datName and returns its first line, the name of the firmware
        /// file (which carries the version). Returns "" on a failure, which is logged.
        /// </summary>
        public string DownloadAndReadDat(string datName)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string firmName = new StringReader(client.DownloadString(Program.firmPath + datName)).ReadLine().Trim();
                    verString = firmName;
                    return firmName;
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Error al descargar " + datName + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Downloads Program.firmPath + binName into the temp folder and returns that path; "" on a
        /// failure.
        /// </summary>
        public string DownloadFirmBin(string binName)
        {
            try
            {
                string localPath = Path.GetTempPath() + binName;
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(Program.firmPath + binName, localPath);
                }
                return localPath;
            }
            catch (Exception ex)
            {
                Program.Logger("Error al descargar " + binName + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// A firmware file is a password-protected zip with one entry; the password is
        /// Utilities.HashPascal of the file name. The entry is written to the temp folder as outName.
        /// </summary>
        public bool DecryptFirmwareBin(string encPath, string outName)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(encPath))
                {
                    ZipEntry entry = zip[0];
                    entry.Password = Utilities.HashPascal(Path.GetFileName(encPath));
                    using (FileStream output = File.Create(Path.GetTempPath() + outName))
                    {
                        entry.Extract(output);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Program.Logger("Error al descifrar " + encPath + ": " + ex.Message);
                return false;
            }
        }

        // Lo que el modelo no tiene: como en los comandos de terminal de IncubadoraFRT, que ya no
        // se usan, no hay nada que enviar.
        public bool Connect()
        {
            return true;
        }

        public int SendCommand(string command)
        {
            return 1;
        }

        public int CheckComand(byte[] received_byte, string expected_response, string msj)
        {
            return 1;
        }

        public bool Set_RTC_Error()
        {
            return false;
        }

        public string IntTest()
        {
            return "";
        }

        public string BiTest()
        {
            return "";
        }

        public string PpTest()
        {
            return "";
        }

        public string PprodBlock()
        {
            return "";
        }

        public string GetStatus()
        {
            return "";
        }

        public string DeleteTickets()
        {
            return "";
        }

        public string Get_Tick_Count_Command()
        {
            return "";
        }

        public int ModbusAuth()
        {
            return (int)GlobalError.INCUBATOR_NOT_SUPPORTED;
        }

        public byte[] SendByteCommand(byte[] bytesToSend)
        {
            return new byte[0];
        }

        public AtomicErrors Do_Atomic_Check()
        {
            return AtomicErrors.GET_INCUBATOR_TICKS_ERROR;
        }
    }
}
