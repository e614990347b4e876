/*
 * Drives a serial-connected incubator controller through firmware flashing, clock setting,
 * identity configuration, calibration and diagnostic commands. Each public operation builds a
 * fresh TexasDFU, whose _serialPort every helper shares. It then checks that the device answers on
 * the COM port, sends text or byte commands, and closes the port in a finally block through
 * CerrarPuerto. A firmware update runs in a fixed order: an optional wireless-board flash through
 * an external process, then a text command that puts the device into its boot loader. After that
 * come a DFU open matched to the model, a flash erase, the image download and a close with reset.
 * The model chosen in the constructor selects the prompt text, the DFU open parameters and the
 * firmware file names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using BioUpdate.Enums;
using BioUpdate.Utils;

namespace BioUpdate
{
    #region Class IncubadoraTexas
    /// <summary>
    /// Holds the target port and model for one incubator; miModelo and hasComunicationBoard are
    /// fixed in the constructor, while TexasDFU is replaced at the start of each operation and
    /// every helper reads the serial port from that current instance.
    /// </summary>
    public class IncubadoraTexas : IncubadoraCommon, IncubadoraBase
    {

        /// <summary>
        /// Models this class handles; the constructor maps display strings to these members, and
        /// the switches in TryOpenLMDFU, GetIncubatorPromt and GetIncubatorFirmwareNameToDownload
        /// branch on them.
        /// </summary>
        public enum IncubadorasTexas
        {
            IC1020FRLC,
            MINIBIO,
            MINIPRO,
            NANOBIO,
            NANOPRO,
            PHOTON,
            HYPER,
            CAVITEST
        }
        /// <summary>
        /// Port string from the caller; UpdateFirm treats a name containing "COM" as a serial port
        /// and a name containing "DFU" as a DFU device whose index is the character at position 3,
        /// so "DFU2" gives index 2.
        /// </summary>
        private string puertoUSB;

        private IncubadorasTexas miModelo;
        /// <summary>
        /// Milliseconds PrepareDFU sleeps; it sets 5000 before the first boot-loader connect and
        /// 2000 between retries, so the initial 3000 is overwritten before it is used there.
        /// </summary>
        public int WaitToUpdate = 3000;
        /// <summary>
        /// Created anew by every operation; its _serialPort carries all text and byte commands, and
        /// its handle, device info and parameter fields carry DFU state from open through erase and
        /// download to close.
        /// </summary>
        public TexasDFU TexasDFU;
        /// <summary>
        /// Local firmware path set through setFirmFile; in develop mode a non-empty value makes
        /// UpdateFirm flash this file instead of downloading one, and it also skips the wireless
        /// step.
        /// </summary>
        public string filenameTemp;
        /// <summary>
        /// Local wireless-board image set through setEsp32File; in develop mode a non-empty value
        /// forces the wireless flash using this file instead of a downloaded one.
        /// </summary>
        public string esp32filenameTemp;
        /// <summary>
        /// Result of the main-image download, or true when a custom file is used; UpdateFirm
        /// branches on it to either flash the device or close it and return 2.
        /// </summary>
        private bool downloadFlag;

        /// <summary>
        /// True only for the four models with a wireless board; it enables the wireless flash step
        /// in UpdateFirm, selects ModbusAuth over the password command in ConfigMode, and gates
        /// PrintTicketsCommand.
        /// </summary>
        private readonly bool hasComunicationBoard;




        #region Constructor

        /// <summary>
        /// Always throws, so an instance can only be built through the constructor that takes a
        /// model string and a port.
        /// </summary>
        public IncubadoraTexas()
        {
            throw new System.Exception("Constructor incorrecto, hace falta un puerto objetivo");
        }

        /// <summary>
        /// Maps the model string to miModelo by exact, case-sensitive match; an unmatched string
        /// leaves miModelo at its default value, the first enum member, and hasComunicationBoard
        /// false.
        /// </summary>
        public IncubadoraTexas(string modelo, string puerto)
        {
            hasComunicationBoard = false;
            switch (modelo)
            {
                case "MiniBio":
                    miModelo = IncubadorasTexas.MINIBIO;
                    break;
                case "MiniPro":
                    miModelo = IncubadorasTexas.MINIPRO;
                    break;
                case "lC1020FR":
                    miModelo = IncubadorasTexas.IC1020FRLC;
                    break;
                case "NanoBio":
                    miModelo = IncubadorasTexas.NANOBIO;
                    hasComunicationBoard = true;
                    break;
                case "NanoPro":
                    miModelo = IncubadorasTexas.NANOPRO;
                    hasComunicationBoard = true;
                    break;
                case "Photon":
                    miModelo = IncubadorasTexas.PHOTON;
                    hasComunicationBoard = true;
                    break;
                case "Hyper":
                    miModelo = IncubadorasTexas.HYPER;
                    hasComunicationBoard = true;
                    break;
                case "CaviTest":
                    miModelo = IncubadorasTexas.CAVITEST;
                    break;
            }
            puertoUSB = puerto;
        }

        #endregion
        /// <summary>
        /// Chains three inherited steps, each feeding its result to the next: the descriptor name
        /// is resolved to a firmware bin name, that bin is downloaded, and the encrypted download
        /// is decrypted to "decry.dat", the name UpdateFirm and the wireless flash look for in the
        /// temp folder. Only the decryption result is returned.
        /// </summary>
        public bool DownloadFirm(string filenameDat)
        {
            string firmBinName = DownloadAndReadDat(filenameDat);

            string encFirmBinName = DownloadFirmBin(firmBinName);

            bool Flag = DecryptFirmwareBin(encFirmBinName, "decry.dat");


            // Runs on success and failure alike, so the encrypted copy never outlives this call;
            // the Exists check avoids an exception when the download left no file.
            if (File.Exists(encFirmBinName))
            {
                File.Delete(encFirmBinName);
            }

            return Flag;
        }

        public void setFirmFile(string FirmFile)
        {
            filenameTemp = FirmFile;
        }
        public void setEsp32File(string FirmFile)
        {
            esp32filenameTemp = FirmFile;
        }

        /// <summary>
        /// Runs the full update on a background worker and reports progress at fixed steps from 5
        /// to 100. Returns 0 on success, -13 when the COM device gives no reply, the wireless
        /// step's 45, the PrepareDFU code (20, 79 or 80), 50, 51 or 53 for a failed erase, write or
        /// verify, 99 when the final close with reset fails, 100 for other flash failures and 2
        /// when the firmware download failed.
        /// </summary>
        public int UpdateFirm(System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
        {
            bool developFlag = false;
            // Develop mode with a custom main image skips both the wireless step and the download,
            // and flashes filenameTemp directly.
            if (BioUpdateF.developMode && filenameTemp != null && filenameTemp != "")
            {
                developFlag = true;
            }

            worker.ReportProgress(5);

            //Prepare and Serial Port
            TexasDFU = new TexasDFU();

            if (puertoUSB.Contains("COM"))
            {
                if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                {
                    Program.Logger("TRY TEXASCOMFINDANDCONECT");
                }

                // Opens the named port, leaves modbus mode and waits for any reply; a non-zero
                // result stops the update before anything is flashed.
                if (this.doTexasCOMFindAndConnect() != 0)
                {
                    return -13;
                }

                if (!developFlag)
                {
                    if (hasComunicationBoard)
                    {
                        // 0 continues to the main flash; 45 aborts with that code; 47 means a
                        // custom wireless image was flashed in develop mode, and the update ends
                        // there reporting success without touching the main board.
                        int updateWirelessBoardResult = UpdateWirelessBoardIfNeeded(worker);
                        switch (updateWirelessBoardResult)
                        {
                            case 0: { } break;
                            case 45: return updateWirelessBoardResult;
                            case 47: return 0;
                        }
                    }
                }

                if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                {
                    Program.Logger("TRY PREPAREDFUs");
                }

                // Asks the running firmware to enter its boot loader and opens the DFU device; any
                // non-zero code stops the update with that same code.
                int prepareDFUresult = PrepareDFU();
                if (prepareDFUresult != 0)
                {
                    return prepareDFUresult;
                }
            }
            else if (puertoUSB.Contains("DFU"))
            {

                TexasDFU = null;
                // The device index is the single character after "DFU", so "DFU3" yields 3;
                // "DFU12" uses only the 1, and a non-digit there makes Int32.Parse throw.
                TexasDFU = new TexasDFU(Int32.Parse(puertoUSB[3].ToString()));

                // No PrepareDFU text exchange happens on this path; doTexasDFUConnect initialises
                // the DFU layer and opens the device directly.
                this.doTexasDFUConnect();
            }

            worker.ReportProgress(25);
            //Descargar el archivo y escribir en el puerto
            string downloadedFirmwareFilename = Path.GetTempPath() + "decry.dat";

            if (developFlag)
            {
                downloadedFirmwareFilename = filenameTemp;
                // verString is what GetNewFirmVer returns; in develop mode it becomes the custom
                // file path instead of a version.
                verString = downloadedFirmwareFilename;
                downloadFlag = true;
            }
            else
            {
                downloadFlag = DownloadFirm(GetIncubatorFirmwareNameToDownload());
            }

            if (downloadFlag)
            {
                Program.Logger("Firm download OK");
                if (BioUpdateF.developMode)
                {
                    Program.Logger("Starting firmware upgrade");
                }
                BioUpdateF.ShowInfoMessage("Download OK. Updating...");

                worker.ReportProgress(30);

                // Only devices reporting the extensions flag in psDevInfo get the parameter read,
                // erase, download and close sequence; any other device falls to the generic close
                // without reset and code 100.
                if (this.TexasDFU.psDevInfo.bSupportsStellarisExtensions)
                {
                    // Fills pDFU with the device's DFU parameters, which ClearFlash and
                    // DownloadImage then use; if this read fails, control falls through to the
                    // close without reset and code 100.
                    GlobalError dfuReadResult = (GlobalError)this.TexasDFU.__LMDFUParamsGet(this.TexasDFU.lmdfuHandle, ref this.TexasDFU.pDFU);
                    if (dfuReadResult == GlobalError.DFU_OK)
                    {
                        //Clear Flash
                        dfuReadResult = this.TexasDFU.ClearFlash(this.TexasDFU.lmdfuHandle, ref this.TexasDFU.pDFU);
                        worker.ReportProgress(40);
                        if (dfuReadResult != GlobalError.DFU_OK)
                        {
                            // A failed erase, download or verify closes the device without reset,
                            // so it stays in its boot loader for the next attempt.
                            this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, false);
                            return 50; //No pudo limpiar la flash
                        }

                        // DownloadImage reads the image from the file name passed by ref; write
                        // and verification failures come back as distinct codes and are told apart
                        // below.
                        dfuReadResult = this.TexasDFU.DownloadImage(this.TexasDFU.lmdfuHandle, ref this.TexasDFU.pDFU, ref downloadedFirmwareFilename);
                        worker.ReportProgress(50);
                        if (dfuReadResult == GlobalError.DFU_OK)
                        {
                            worker.ReportProgress(75);
                            // Closing with true resets the device so it boots the new image; a
                            // close result other than DFU_OK still leaves the flash written but
                            // returns 99.
                            dfuReadResult = (GlobalError)this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, true);

                            Program.ConsoleDebug("AAAA " + dfuReadResult.ToString());

                            if (dfuReadResult == GlobalError.DFU_OK)
                            {
                                Program.Logger("Rebooting Incubator...");
                                worker.ReportProgress(100);
                                return 0;
                            }
                            else
                            {
                                return 99; //No pudo Cerrar puerto
                            }
                        }
                        else if (dfuReadResult == GlobalError.FLASH_MEMORY_WRITE_ERROR)
                        {
                            this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, false);
                            return 51; //No se pudo descargar
                        }
                        else if (dfuReadResult == GlobalError.FLASH_MEMORY_VERIFICATION_FAIL)
                        {
                            this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, false);
                            return 53; //No se pudo verificar la descarga
                        }
                    }
                }
                else
                {
                    Program.Logger("Stellaris not supported error");
                }

                //ERROR
                this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, false);
                return 100; //DownloadFirmBin Error

            }
            else
            {
                // When no image could be obtained, the DFU device is closed with reset; this
                // includes a device that PrepareDFU already switched into its boot loader.
                if (this.TexasDFU != null)
                {
                    this.TexasDFU.__LMDFUDeviceClose(this.TexasDFU.lmdfuHandle, true);
                    Program.Logger("Rebooting Incubator...");
                }
            }

            return 2; //Firm download error
        }

        /// <summary>
        /// Decides whether the wireless board needs flashing and, if so, writes the image through
        /// an external updater process on the same port. Returns 0 when no update is needed or it
        /// succeeded, 45 when the download, the process or its success check fails, and 47 after a
        /// successful flash of a custom develop image.
        /// </summary>
        private int UpdateWirelessBoardIfNeeded(System.ComponentModel.BackgroundWorker worker)
        {
            bool developFlag = false;
            if (BioUpdateF.developMode && esp32filenameTemp != null && esp32filenameTemp != "")
            {
                developFlag = true;
            }

            // A firmware path containing "Testing" forces the update, as do productivoMode and a
            // custom develop image.
            bool testingFlag = Program.firmPath.Contains("Testing");

            
            string wirelessFirmwareFilename = "firmwarewireless.dat";


            if (BioUpdateF.oemMode == Oem.Asp)
            {
                wirelessFirmwareFilename = "firmwarewirelessASP.dat";
            }




            // Called before the version check even when an update is forced; the name it returns
            // is what IsUpdateNecessary parses the file version from.
            string downloadedWirelessFirmwareFilename = this.DownloadAndReadDat(wirelessFirmwareFilename);


            // The | operators evaluate all three flags, but || stops before IsUpdateNecessary when
            // any of them is set, so the device is queried for its version only when no update is
            // forced.
            if (developFlag | BioUpdateF.productivoMode | testingFlag || IsUpdateNecessary(downloadedWirelessFirmwareFilename))
            {
                BioUpdateF.ShowInfoMessage("Updating Firmware (1/2)");
                worker.ReportProgress(15);
                Program.Logger("Wireless update is necessary. Starting Wireless Update");

                bool downloadedFlag = false;
                if (developFlag)
                {
                    BioUpdateF.ShowInfoMessage("Preparing custom firmware");
                    if (BioUpdateF.developMode || BioUpdateF.productivoMode)
                    {
                        Program.Logger("Preparing custom firmware");
                    }
                    downloadedFlag = true;
                }
                else
                {
                    // Downloads and decrypts the wireless image to the temp "decry.dat";
                    // UpdateFirm later decrypts the main image to the same name, so the two
                    // downloads must stay in this order.
                    downloadedFlag = DownloadFirm(wirelessFirmwareFilename);
                }

                if (BioUpdateF.productivoMode)
                {
                    BioUpdateF.ShowInfoMessage("Producción - Forzada actualización");
                    Program.Logger("Producción - Forzada actualización");
                }

                if (downloadedFlag)
                {
                    // Busy-waits one second before starting the updater; earlier steps closed the
                    // serial port in their finally blocks, leaving it free for the external
                    // process.
                    DateTime time = DateTime.Now.AddSeconds(1);
                    do { } while (time > System.DateTime.Now);

                    BioUpdateF.ShowInfoMessage("Download OK, Updating...");
                    Program.Logger("Download OK , Updating...");
                    worker.ReportProgress(20);

                    ProcessStartInfo psi = new ProcessStartInfo();

                    // The updater executable is resolved from this program's own folder, with a
                    // trailing backslash appended to the directory.
                    psi.WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
                    if (BioUpdateF.developMode || BioUpdateF.productivoMode)
                    {
                        Program.Logger("Working Directory: " + psi.WorkingDirectory);
                    }

                    psi.FileName = "wupdater.exe";

                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                    psi.CreateNoWindow = true;

                    string fileToPath;
                    if (developFlag)
                    {
                        // Only the closing quote is appended here because the argument string
                        // below opens the quote before the path, so paths with spaces stay one
                        // argument.
                        fileToPath = esp32filenameTemp + "\"";
                    }
                    else
                    {
                        fileToPath = Path.GetTempPath() + "decry.dat\"";
                    }

                    // Example for port COM5 and a downloaded image: --port COM5 --baud 115200
                    // write_flash 0x20000 "<temp folder>decry.dat".
                    psi.Arguments =

                        " --port " + puertoUSB +
                        " --baud 115200 write_flash 0x20000 \"" + fileToPath;

                    if (BioUpdateF.developMode || BioUpdateF.productivoMode)
                    {
                        Program.Logger("Arguments: " + psi.Arguments);
                    }

                    // Standard output is redirected so each line can be logged and collected;
                    // UseShellExecute must be false for redirection to work.
                    psi.RedirectStandardOutput = true;

                    psi.UseShellExecute = false;
                    string filesystemupdateresult = "";

                    if (BioUpdateF.developMode || BioUpdateF.productivoMode)
                    {
                        Program.Logger("Mostrando output del wupdater:");
                    }

                    try
                    {
                        using (Process wupdaterExe = Process.Start(psi))
                        {
                            // Reads until the process closes its output, then waits for exit;
                            // success is judged from the collected text afterwards, not from the
                            // exit code.
                            while (!wupdaterExe.StandardOutput.EndOfStream)
                            {
                                string line = wupdaterExe.StandardOutput.ReadLine();
                                Program.Logger(line);
                                filesystemupdateresult += line;
                            }
                            wupdaterExe.WaitForExit();
                        }

                        Program.Logger("Wireless update is OK");
                        BioUpdateF.ShowInfoMessage("Updated OK");
                        worker.ReportProgress(22);


                        // Success is decided only by the text "SUCCESS" somewhere in the output;
                        // its absence is thrown as an exception so the catch logs it and returns
                        // 45.
                        if (!filesystemupdateresult.Contains("SUCCESS"))
                        {
                            Program.Logger("Not Success");
                            throw new Exception();
                        }

                        // Busy-waits five seconds after a successful flash before the caller
                        // continues with the main board.
                        time = DateTime.Now.AddSeconds(5);
                        do { } while (time > System.DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Program.Logger("Error en actualizar Wiresless. Excepción: " + ex.Message);
                        return 45;
                    }

                    // A custom develop image returns 47 so UpdateFirm stops after the wireless
                    // flash instead of going on to the main board.
                    if(developFlag)
                    {
                        return 47;
                    }

                    return 0;
                }
                else
                {
                    Program.Logger("Parece que hubo un problema al descargar o descomprimir el archivo");
                    return 45;
                }
            }

            return 0;
        }





        /// <summary>
        /// Returns the first run of three digits, optionally followed by a dot and three more
        /// digits. For "fw_102.007_x" it returns "102.007", for "v1234" it returns "123", and text
        /// with no three-digit run gives an empty string.
        /// </summary>
        string ExtractFwVersion(string strFrom)
        {
            Match m = Regex.Match(strFrom, @"([0-9]{3})([.][0-9]{3})?");
            if (m.Success)
            {
                return m.Value;
            }
            return "";
        }
        /// <summary>
        /// Asks the main board for the wireless firmware version, up to three times, and returns
        /// the version found in the reply. Each try clears the input, sends the query, waits 100 ms
        /// and reads until the prompt appears or 300 ms pass with no new byte. On an exception the
        /// partial reply gathered so far is still parsed, and the port is closed in every case.
        /// </summary>
        string GetEspFWVersion()
        {
            int getVersionTries = 0;
            string readFirmVersion = "";
            try
            {
                while (getVersionTries < 3)
                {
                    getVersionTries++;
                    if (!TexasDFU._serialPort.IsOpen)
                    {
                        TexasDFU._serialPort.Open();
                    }
                    TexasDFU._serialPort.DiscardInBuffer();
                    Program.ConsoleDebug("GET FIRMWIFI VERSION\n");
                    TexasDFU._serialPort.WriteLine("GET FIRMWIFI VERSION\n");

                    System.Threading.Thread.Sleep(100);
                    DateTime time = DateTime.Now.AddMilliseconds(300);
                    readFirmVersion = "";

                    do
                    {
                        while (TexasDFU._serialPort.BytesToRead > 0)
                        {
                            readFirmVersion += ((char)TexasDFU._serialPort.ReadByte()).ToString();
                            // Each byte pushes the deadline 300 ms further, so a steady stream
                            // keeps the read going and the loop ends only after a quiet gap or
                            // once the prompt text is in the buffer.
                            time = DateTime.Now.AddMilliseconds(300);
                        } ;
                    } while (time > DateTime.Now && !readFirmVersion.Contains(GetIncubatorPromt()));

                    if (readFirmVersion.Contains(GetIncubatorPromt()))
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Ex send " + "GET FIRMWIFI VERSION\n" + ". " + ex.Message);
                return ExtractFwVersion(readFirmVersion);
            }
            finally
            {
                TexasDFU._serialPort.Close();
            }
            return ExtractFwVersion(readFirmVersion);
        }

        /// <summary>
        /// Compares the device's wireless version with the version embedded in fwFilename as
        /// numbers; either one that fails to parse counts as 0, and any difference, newer or older,
        /// returns true. Example: device "102.007" against a name holding "102.010" compares
        /// 102.007 with 102.01, so an update is needed; with no version on either side, 0 equals 0
        /// and none runs.
        /// </summary>
        public bool IsUpdateNecessary(string fwFilename)
        {

            double espFirmVersion;

            if (!double.TryParse(GetEspFWVersion(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out espFirmVersion))
            {
                espFirmVersion = 0;
            }


            double downloadedWirelessFirmwareFileVersion;
            if (!double.TryParse(ExtractFwVersion(fwFilename), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out downloadedWirelessFirmwareFileVersion))
            {
                downloadedWirelessFirmwareFileVersion = 0;
            }


            if (downloadedWirelessFirmwareFileVersion != espFirmVersion)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switches a running device into its boot loader and opens it over DFU. Returns 79 or 80
        /// when the reply reports a download already in progress, 0 once the boot loader opens, and
        /// 20 when the start marker never arrives, every DFU connect fails or an exception occurs.
        /// The serial port is closed on every exit.
        /// </summary>
        public int PrepareDFU()
        {
            int prepTries, doTexasDFUConnectResult;
            string readWhileOpening;
            string textToSend = "FIRMWARE DOWNLOAD";
            string keyToSend = "FIRMWARE UPDATE STARTED";
            string strBuffer = "";

            try
            {
                if (!TexasDFU._serialPort.IsOpen)
                {
                    TexasDFU._serialPort.Open();
                }

                // The blank line wakes the command line; whatever it prints is dropped by the
                // DiscardInBuffer after the pause, so only the reply to the download request is
                // read.
                TexasDFU._serialPort.WriteLine("");

                System.Threading.Thread.Sleep(100);
                TexasDFU._serialPort.DiscardInBuffer();
                TexasDFU._serialPort.WriteLine(textToSend);
                readWhileOpening = strBuffer;

                DateTime time;
                time = default(DateTime);
                time = DateTime.Now;
                do
                {
                    while (TexasDFU._serialPort.BytesToRead > 0)
                    {
                        readWhileOpening += ((char)TexasDFU._serialPort.ReadByte()).ToString();
                        time = DateTime.Now;
                    }
                    ;
                } while (time.AddMilliseconds(300) > System.DateTime.Now);

                if (readWhileOpening.Contains("IB IN PROGRESS"))
                {
                    return 79; //Firmware download in process in other instance of this program
                }

                if (readWhileOpening.Contains("PRO IN PROGRESS"))
                {
                    return 80; //Firmware download in process in other instance of this program
                }

                // Only this marker leads on to the DFU connect; any other reply, including
                // silence, returns 20.
                if (readWhileOpening.Contains(keyToSend))
                {
                    // The serial port is closed before waiting, since every later step talks to
                    // the device through DFU rather than this port.
                    if (TexasDFU._serialPort.IsOpen)
                    {
                        TexasDFU._serialPort.DiscardInBuffer();
                        TexasDFU._serialPort.Close();
                    }

                    WaitToUpdate = 5000;
                    Program.ConsoleDebug("Firmware download will start automatically in " + (WaitToUpdate / 1000).ToString() + " seconds");
                    System.Threading.Thread.Sleep(WaitToUpdate);

                    Program.ConsoleDebug("");

                    // prepTries-- is tested before it is decremented, so starting at 5 the loop
                    // makes up to six connect attempts with five 2-second pauses: failures find 5,
                    // 4, 3, 2 and 1, and the sixth failure finds 0 and breaks.
                    prepTries = 5;

                    while ((doTexasDFUConnectResult = this.doTexasDFUConnect()) != 0)
                    {
                        if (prepTries-- == 0)
                        {
                            break;
                        }
                        WaitToUpdate = 2000;
                        Program.ConsoleDebug("This is taking longer, please wait...");
                        System.Threading.Thread.Sleep(WaitToUpdate);
                    }

                    // doTexasDFUConnectResult holds the last attempt's code, so 0 here means one
                    // of the attempts opened the device.
                    if (doTexasDFUConnectResult == 0)
                    {
                        Program.Logger("Bootloader started");
                        Program.ConsoleDebug("Bootloader started");
                        return 0;
                    }
                    else
                    {
                        Program.Logger("Couldn't start Bootloader");
                        Program.ConsoleDebug("Can't start Bootloader");
                        return 20; //Prepare DFU Error
                    }
                }
                else
                {
                    return 20; //Prepare DFU Error
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Exception PrepareDFU: " + ex.Message);
                return 20; //Prepare DFU Error
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        #region Actions

        /// <summary>
        /// Opens the configured COM port, clears leftover input, sends EXITMODBUS to leave modbus
        /// mode and returns CheckForPromt's result: 0 when any reply arrives, 1 on silence. An
        /// exception while opening or talking returns 10, and the port is closed by the finally in
        /// every case, so callers reopen it on their next command. The outer handler returns 97 for
        /// an exception that escapes the inner catch and finally.
        /// </summary>
        private int doTexasCOMFindAndConnect()
        {
            int miResultado;
            //COM
            try
            {
                try
                {
                    // PortName can only be changed while the port is closed; each caller builds a
                    // new TexasDFU just before this, so the port has not been opened yet.
                    this.TexasDFU._serialPort.PortName = this.puertoUSB;

                    if (!this.TexasDFU._serialPort.IsOpen) //por si ya lo abrío para revisar el prompt
                    {
                        this.TexasDFU._serialPort.Open();
                    }

                    Thread.Sleep(100);
                    this.TexasDFU._serialPort.DiscardInBuffer(); //a veces queda basura


                    Program.ConsoleDebug("doTexasCOMFindAndConnect: Sacamos el modo modbus");
                    this.TexasDFU._serialPort.WriteLine("EXITMODBUS");
                    miResultado = this.CheckForPromt();
                    return miResultado;

                }
                catch (Exception ex)
                {
                    Program.Logger("Exception doTexasCOMFindAndConnect: " + ex.Message);
                    Program.ConsoleDebug("Problem to conect ." + this.miModelo.ToString());
                }
                finally
                {
                    this.CerrarPuerto();
                }


                return 10; //Connection Error
            }
            catch (Exception ex)
            {
                Program.Logger("Exception doTexasCOMFindAndConnect: " + ex.Message);
                Program.ConsoleDebug("Problem to find the port names");
            }


            return 97; //GetPort Error

        }

        /// <summary>
        /// Initialises the DFU layer and then tries up to three times to open the device with the
        /// model's parameters. Returns 20 when initialisation fails for any reason, 10 when all
        /// three opens fail, and 0 once one succeeds. In testing or develop mode the init status is
        /// logged even when it is OK.
        /// </summary>
        private int doTexasDFUConnect()
        {
            int iStat;

            if (BioUpdateF.TestingFR || BioUpdateF.developMode)
            {
                Program.Logger("Trying to INIT");
            }

            iStat = (int)TexasDFU.__LMDFUInit();

            if (BioUpdateF.TestingFR || BioUpdateF.developMode)
            {
                Program.Logger("INIT ERROR " + ((GlobalError)iStat).ToString());
            }

            if (iStat != (int)GlobalError.DFU_OK)
            {
                if (iStat == (int)GlobalError.DFU_ERR_NOT_FOUND)
                {
                    if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                    {
                        Program.Logger("DFU ERR NOT FOUND");
                    }
                }
                else if (iStat == (int)GlobalError.DFU_ERR_INVALID_ADDR)
                {
                    if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                    {
                        Program.Logger("INVALID ADDR");
                    }
                }
                else
                {
                    if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                    {
                        Program.Logger("ALGO MAS");
                    }
                }

                return 20; //Prepare DFU Error
            }
            //Ok, abrimos en DFU

            bool flagOp = false;

            int openTries = 0;
            while (openTries < 3)
            {
                if (BioUpdateF.TestingFR || BioUpdateF.developMode)
                {
                    Program.Logger("TRY OPEN CUSTOM");
                }

                iStat = this.TryOpenLMDFU();
                openTries++;
                if (iStat == (int)GlobalError.DFU_OK)
                {
                    flagOp = true;
                    break;
                }
            }

            // openTries reaches 3 also when the third try succeeds, so flagOp is what tells
            // success from failure here.
            if (openTries == 3 && flagOp == false)
            {
                return 10; //Conection Error
            }
            return 0;
        }

        /// <summary>
        /// Writes the current date and time to the device as TIME:hh.mm.dd.MM.yy, using local time
        /// normally and UTC in productivoMode, where ModbusAuth runs first and the flow continues
        /// whatever it returns. Returns the connect code on connect failure, 61 when the reply
        /// lacks the expected text, 1 on exception and 0 on success.
        /// </summary>
        public int ClockSync()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return result;
            }


            if (BioUpdateF.productivoMode)
            {
                ModbusAuth();
            }

            //Los datos a establecer
            DateTime datetime;
            datetime = default(DateTime);
            if (!BioUpdateF.productivoMode)
            {
                datetime = DateTime.Now;
            }
            else
            {
                datetime = DateTime.UtcNow;
            }


            Program.Logger("Incubator clock will be set to " + datetime.ToString());




            try
            {
                int iHour, iMinute, iDay, iMonth, iYear;
                iHour = datetime.Hour;
                iMinute = datetime.Minute;
                iDay = datetime.Day;
                iMonth = datetime.Month;
                iYear = datetime.Year;

                while (iYear > 100) iYear = iYear - 100; //the texas support only two digits

                // Example: 09:05 on 3 March 2024 gives TIME:09.05.03.03.24, since the year is
                // reduced by 100 while it exceeds 100, turning 2024 into 24.
                string timeString = "TIME:" + iHour.ToString("D2") + ".";
                timeString = timeString + iMinute.ToString("D2") + ".";
                timeString = timeString + iDay.ToString("D2") + ".";
                timeString = timeString + iMonth.ToString("D2") + ".";
                timeString = timeString + iYear.ToString("D2");

                string logString = "";

                logString = "Clock setting: ";
                logString = logString + iDay.ToString("D2") + "/" + iMonth.ToString("D2") + "/" + iYear.ToString("D2") + " - ";
                logString = logString + iHour.ToString("D2") + ":" + iMinute.ToString("D2");

                // Success requires the reply to contain logString, the readable form such as
                // "Clock setting: 03/03/24 - 09:05", so the device's answer must include that
                // exact text within three tries.
                if (!this.SendGetStringCommand(timeString, logString))
                {
                    Program.Logger("Time setting failed. Press any key to exit and try again.");
                    return 61;
                }
                else
                {
                    Program.Logger("Time setting successfully :" + logString);
                    Program.ConsoleDebug("Time setting successfully." + logString);

                }


                return 0;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception ClockSync: " + ex.Message);
                return 1; //Clock Sync Exception
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Writes the first N bytes of buffer to the current port; any exception, such as a closed
        /// port or N larger than the buffer, returns false.
        /// </summary>
        public bool TerminalSend(ref byte[] buffer, uint N)
        {
            try
            {
                TexasDFU._serialPort.Write(buffer, 0, (int)N);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads up to N bytes into buffer and returns the count read; an exception is logged and
        /// reported as 0, the same value a read of nothing would give.
        /// </summary>
        public int TerminalRead(byte[] buffer, uint N)
        {
            try
            {
                return TexasDFU._serialPort.Read(buffer, 0, (int)N);
            }
            catch (Exception ex)
            {
                Program.Logger("Exception serialPort.read: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Authenticates, then writes the serial number and the lot number in that order, each
        /// confirmed by a reply text. Boards with the wireless module use ModbusAuth, others the
        /// password command. Returns the connect code, 101 for failed authentication, 7 for the
        /// serial, 6 for the lot, 1 on exception and 0 on success; newMAC is not read.
        /// </summary>
        public int ConfigMode(string lote, string serie, string newMAC = "")
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return result;
            }


            try
            {
                if (hasComunicationBoard)
                {
                    if (ModbusAuth() != 0)
                    {
                        return 101; //Auth Error
                    }
                }
                else
                {
                    if (!SendGetStringCommand("pass:development", "PASS OK"))
                    {
                        Program.Logger("Auth error. ");
                        return 101; //Auth Error
                    }
                    else
                    {
                        Program.Logger("Auth OK. ");
                    }
                }


                // Example: serie "A123" sends serial:A123 and needs "Serial Number" somewhere in
                // the reply within three tries.
                if (!SendGetStringCommand("serial:" + serie, "Serial Number"))
                {
                    Program.Logger("Serial error. ");
                    return 7;//Serial ERROR
                }
                Program.Logger("Serial number set OK. ");


                if (!SendGetStringCommand("lot:" + lote, "Lot Number"))
                {
                    Program.Logger("Lote Error.");
                    return 6;//LOTE ERROR
                }

                Program.Logger("Lot number set OK.");


                if (TexasDFU._serialPort.IsOpen)
                {
                    TexasDFU._serialPort.Close();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception ConfigMode: " + ex.Message);
                return 1;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Sends "verif report", or "verif:&lt;temp&gt;" when temp is given, and returns whatever
        /// text arrives. Each of three read passes ends on the prompt or on a 10-second quiet gap,
        /// so a silent device holds this call for about 30 seconds. Connect failure returns "DFU
        /// ERROR", and an exception returns its message.
        /// </summary>
        public string Calib(string temp)
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "DFU ERROR";
            }

            try
            {
                string temperature = "verif report";

                if (!string.IsNullOrEmpty(temp))
                {
                    temperature = "verif:" + temp;
                }



                string calibResult = SendGetStringCommandCustom(temperature, GetIncubatorPromt(), 10000, 3);

                Program.Logger("Debugger calib: " + calibResult);
                return calibResult;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception Calib: " + ex.Message);
                return "Exception Calib: " + ex.Message;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Returns verString, which UpdateFirm sets to the custom file path in develop mode.
        /// </summary>
        public string GetNewFirmVer()
        {
            return verString;
        }


        /// <summary>
        /// Runs LED calibration in up to two rounds, the first authenticated by password and the
        /// second by ModbusAuth, appending each round's reply to one result. It returns as soon as
        /// the lowered text contains "realizada" or "no es necesario calibrar"; otherwise both
        /// replies are returned joined. A failed password skips round one's command, while a failed
        /// ModbusAuth is only logged and round two still sends it.
        /// </summary>
        public string LedCalib()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "Error al conectarse a la incubadora. Revisar log";
            }

            string miResultado = "";

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Program.Logger("Vuelta N° " + (i + 1).ToString());
                    if (i == 1)
                    {
                        if (ModbusAuth() != 0)
                        {
                            Program.Logger("Auth error en ledcalib ronda 2");
                        }
                    }
                    else
                    {
                        if (!SendGetStringCommand("pass:development", "PASS OK"))
                        {
                            Program.Logger("Auth error ronda 1. ");
                            continue;
                        }
                        else
                        {
                            Program.Logger("Auth OK ronda 1 ");
                        }
                    }



                    miResultado = miResultado + SendGetStringCommandCustom("led calib", GetIncubatorPromt(), 5000, 3);

                    if (miResultado.ToLowerInvariant().Contains("realizada"))
                    {
                        return miResultado;
                    }

                    if (miResultado.ToLowerInvariant().Contains("no es necesario calibrar"))
                    {
                        return miResultado;
                    }

                    Program.Logger("Debugger ledcalib: " + miResultado);

                    continue;
                }
                catch (Exception ex)
                {
                    Program.Logger("Exception LedCalib: " + ex.Message);
                    return "Exception LedCalib: " + ex.Message;
                }
                finally
                {
                    // Closes the port after each round, including the continue paths; the next
                    // round's commands open it again when needed.
                    this.CerrarPuerto();
                }
            }


            return miResultado;


        }


        /// <summary>
        /// Authenticates, sends "OEM" and returns the text between "OEM:" and the next CRLF,
        /// trimmed. Connect failure returns "ERROR" and failed authentication "Auth error". A reply
        /// without "OEM:" makes the index [1] throw, and the catch returns a fixed fallback name.
        /// </summary>
        public string GetOEM()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "ERROR";
            }


            try
            {
                if (ModbusAuth() != 0)
                {
                    return "Auth error";
                }

                // Each pass stops as soon as "OEM:" is in the buffer; later passes drain any bytes
                // already waiting, which may complete the value line.
                string getOEMres = SendGetStringCommandCustom("OEM", "OEM:", 500, 3);

                string[] separators = new[] { "OEM:" };
                string miMarca = getOEMres.Split(separators, StringSplitOptions.None)[1];
                string[] separators2 = new[] { "\r\n" };

                Program.Logger("Debugger OEM: " + getOEMres);

                // Example: after the first split, " X1\r\nMINIBIO >" is cut at the CRLF and
                // trimmed to "X1".
                return miMarca.Split(separators2, StringSplitOptions.None)[0].Trim();

            }
            catch (Exception ex)
            {
                Program.Logger("Exception get marca: " + ex.Message);
                return "SELTATOR";
            }
            finally
            {
                this.CerrarPuerto();
            }
        }


        /// <summary>
        /// Opens the DFU device for the configured model: the first model uses the standard open,
        /// and the others a customised open with a pair of numeric ids and an identifier string per
        /// model. psDevInfo and lmdfuHandle are passed by ref so the open can fill them for later
        /// DFU calls. A model with no case returns 1 without touching the device.
        /// </summary>
        private int TryOpenLMDFU()
        {
            switch (miModelo)
            {
                case IncubadorasTexas.IC1020FRLC:
                    return this.TexasDFU.__LMDFUDeviceOpen(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle);
                case IncubadorasTexas.MINIBIO:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 7358, 601, "3B080801-50F6-478E-A6EB-0C25875C7F70");
                case IncubadorasTexas.MINIPRO:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 7358, 599, "E850E2D6-006E-4957-921D-3420B80B911B");
                case IncubadorasTexas.NANOBIO:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 7358, 672, "3A947008-D405-4CEE-BD9D-66AA2BCCC21B");
                case IncubadorasTexas.PHOTON:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 7358, 674, "8FF34D0B-58CD-4E98-ACDB-8695389E1E25");
                case IncubadorasTexas.HYPER:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 7358, 716, "43DE8236-5969-4528-8973-E8D8AF748211");
                case IncubadorasTexas.CAVITEST:
                    return this.TexasDFU.__LMDFUDeviceOpenCustomized(TexasDFU.iDevIndex, ref TexasDFU.psDevInfo, ref TexasDFU.lmdfuHandle, 1105, 781, "C5FC2C66-4800-424F-9956-F51F05441E5E");
                default:
                    return 1;

            }


        }



        /// <summary>
        /// Maps the model to a short bundle name; only IC1020FRLC differs from its enum name,
        /// mapping to "FR2", and an unmatched model gives an empty string.
        /// </summary>
        private string GetIncubatorBundleName()
        {
            switch (miModelo)
            {
                case IncubadorasTexas.IC1020FRLC:
                    return "FR2";
                case IncubadorasTexas.MINIBIO:
                    return "MINIBIO";
                case IncubadorasTexas.MINIPRO:
                    return "MINIPRO";
                case IncubadorasTexas.NANOBIO:
                    return "NANOBIO";
                case IncubadorasTexas.NANOPRO:
                    return "NANOPRO";
                case IncubadorasTexas.PHOTON:
                    return "PHOTON";
                case IncubadorasTexas.HYPER:
                    return "HYPER";
                case IncubadorasTexas.CAVITEST:
                    return "CAVITEST";
                default:
                    return "";

            }


        }

        /// <summary>
        /// Returns the text the device prints when ready, the model name followed by " &gt;"; the
        /// command helpers use it to stop reading early. An unmatched model gives an empty string,
        /// which in SendGetStringCommandCustom turns the early stop off.
        /// </summary>
        private string GetIncubatorPromt()
        {
            switch (miModelo)
            {
                case IncubadorasTexas.IC1020FRLC:
                    return "IC1020FR >";
                case IncubadorasTexas.MINIBIO:
                    return "MINIBIO >";
                case IncubadorasTexas.MINIPRO:
                    return "MINIPRO >";
                case IncubadorasTexas.NANOBIO:
                    return "NANOBIO >";
                case IncubadorasTexas.NANOPRO:
                    return "NANOPRO >";
                case IncubadorasTexas.PHOTON:
                    return "PHOTON >";
                case IncubadorasTexas.HYPER:
                    return "HYPER >";
                case IncubadorasTexas.CAVITEST:
                    return "CAVITEST >";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Chooses the descriptor file name for the main image from the model and the global OEM
        /// mode; some models have OEM-specific variants and use their plain name for any other
        /// mode. An unmatched model gives an empty name.
        /// </summary>
        private string GetIncubatorFirmwareNameToDownload()
        {

            switch (miModelo)
            {
                case IncubadorasTexas.IC1020FRLC:
                    return "firmwarelc.dat";
                case IncubadorasTexas.MINIBIO:
                    if (BioUpdateF.oemMode == Oem.Asp)
                    {
                        return "firmwareASPbio.dat";
                    }
                    else if (BioUpdateF.oemMode == Oem.Minenia)
                    {
                        return "firmwareMINENIAbio.dat";
                    }
                    else if (BioUpdateF.oemMode == Oem.Solmemex)
                    {
                        return "firmwareSOLMEMEXbio.dat";
                    }
                    else
                    {
                        return "firmwarebio.dat";
                    }
                    
                   
                case IncubadorasTexas.MINIPRO:
                    if (BioUpdateF.oemMode == Oem.Asp)
                    {
                        return "firmwareASPpro.dat";
                    }
                    if (BioUpdateF.oemMode == Oem.Bellebex)
                    {
                        return "firmwareHONJOpro.dat";
                    }
    
                    return "firmwarepro.dat";
                case IncubadorasTexas.NANOBIO:
                    return "firmwarenanobio.dat";
                case IncubadorasTexas.NANOPRO:
                    return "firmwarenanopro.dat";
                case IncubadorasTexas.PHOTON:
                    if (BioUpdateF.oemMode == Oem.Asp)
                    {
                        return "firmwareASPphoton.dat";
                    }
                    return "firmwarephoton.dat";
                case IncubadorasTexas.HYPER:
                    if (BioUpdateF.oemMode == Oem.Asp)
                    {
                        return "firmwareASPhyper.dat";
                    }
                    else
                    {
                        return "firmwarehyper.dat";
                    }

                case IncubadorasTexas.CAVITEST:
                    return "firmwarecavitest.dat";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sends raw bytes and returns whatever arrived after a fixed 500 ms busy wait, taken in a
        /// single read; unlike the text helpers, this wait does not restart when data comes in. The
        /// port is opened if needed and closed afterwards, so each call is one
        /// open-write-read-close cycle. Any exception returns an empty array, as does a reply of
        /// nothing.
        /// </summary>
        public byte[] SendByteCommand(byte[] bytesToSend)
        {
            try
            {
                SerialPort _serialPort = this.TexasDFU._serialPort;
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }
                _serialPort.DiscardInBuffer();
                _serialPort.Write(bytesToSend, 0, bytesToSend.Length);
                byte[] miRespuestaBytes = new byte[0];
                DateTime time;
                time = default(DateTime);
                time = DateTime.Now;
                do { } while (time.AddMilliseconds(500) > System.DateTime.Now);

                if (_serialPort.BytesToRead > 0)
                {
                    miRespuestaBytes = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(miRespuestaBytes, 0, miRespuestaBytes.Length);
                }

                _serialPort.Close();

                return miRespuestaBytes;
            }
            catch (Exception ex)
            {
                Program.ConsoleDebug("Excepcion");
                Program.ConsoleDebug(ex.Message);
                return new byte[0];
            }
            finally
            {
                if (this.TexasDFU._serialPort.IsOpen)
                {
                    this.TexasDFU._serialPort.Close();
                }
            }
        }

        /// <summary>
        /// Authenticates over the binary channel with an elliptic-curve key exchange. It enters
        /// modbus mode, sends a fresh session public key and takes the device's public key from the
        /// reply. It then derives a session key and sends one fixed request secured with it.
        /// Returns 0 when the reply's first byte is 0x40 and 101 otherwise, including any
        /// exception. EXITMODBUS is sent from the finally block on every path, and also from the
        /// catch.
        /// </summary>
        public int ModbusAuth()
        {
            try
            {
                byte[] miRespuestaArray;
                byte[] miRespuestaBase64;
                ECPrivateKeyParameters miClavePrivadaPersonal;
                byte[] myClavePublicaTX;

                Program.ConsoleDebug("Enviar MODBUS");

                miRespuestaArray = this.SendByteCommand(Encoding.ASCII.GetBytes("MODBUS\n\r"));
                Program.ConsoleDebug(Encoding.ASCII.GetString(miRespuestaArray));

                // GetNewSessionBytes returns the bytes to send and, through out parameters, the
                // private key kept for the key derivation and a second value later passed to
                // securedMODBUS.
                myClavePublicaTX = Crypto.GetNewSessionBytes(out miClavePrivadaPersonal, out miRespuestaBase64);
                Program.ConsoleDebug("Enviado (nueva clave):");
                Program.ConsoleDebug(Crypto.ByteToHex(myClavePublicaTX));
                Program.ConsoleDebug("Response (nueva clave):");
                miRespuestaArray = this.SendByteCommand(myClavePublicaTX);
                Program.ConsoleDebug(Crypto.ByteToHex(miRespuestaArray));

                // The device's key is the reply minus its first byte and last four bytes. Example:
                // a 70-byte reply copies bytes 1 to 65 into the 65-byte buffer; a shorter reply
                // leaves trailing zeros, and a longer one runs past the buffer and throws, ending
                // in 101.
                byte[] clavePublicaDescifrada = new byte[65];
                for (int i = 0; i < (miRespuestaArray.Length - 1 - 4); i++)
                {
                    clavePublicaDescifrada[i] = miRespuestaArray[i + 1];
                }

                Program.ConsoleDebug("Clave pública Extraida es");
                Program.ConsoleDebug(Crypto.ByteToHex(clavePublicaDescifrada));

                byte[] miClaveDescifrada = Crypto.CalculateSessionKey(miClavePrivadaPersonal, clavePublicaDescifrada);

                // Busy-waits three seconds between deriving the session key and sending the
                // secured request.
                DateTime time = DateTime.Now;
                do { } while (time.AddSeconds(3) > System.DateTime.Now);

                byte[] pedido = new byte[] { 0x01, 0x06, 0x00, 0x1D, 0x00, 0xAD, 0xD8, 0x71 };
                // The fixed request bytes are wrapped with the session key and the extra value
                // from GetNewSessionBytes before sending.
                pedido = Crypto.securedMODBUS(miClaveDescifrada, pedido, miRespuestaBase64);

                Program.ConsoleDebug("");
                Program.ConsoleDebug("The raw response is:");

                //Aquí enviar comandos
                byte[] secureResponse = this.SendByteCommand(pedido);
                System.Threading.Thread.Sleep(200);
                Program.ConsoleDebug(Crypto.ByteToHex(secureResponse));

                Program.ConsoleDebug("");

                // An empty reply, which SendByteCommand returns when nothing was received, makes
                // secureResponse[0] throw, and the catch turns that into 101.
                if (secureResponse != null && secureResponse[0] == 0x40)
                {
                    Program.Logger("Auth ok");
                    return 0;
                }
                else
                {
                    return 101;
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Hubo un problema al Auth: " + ex.Message);
                this.SendByteCommand(Encoding.ASCII.GetBytes("EXITMODBUS\n\r"));
                return 101;
            }
            finally
            {
                this.SendByteCommand(Encoding.ASCII.GetBytes("EXITMODBUS\n\r"));
            }
        }

        /// <summary>
        /// Sends a blank line and, after 100 ms, reads until 300 ms pass without a new byte. Any
        /// reply counts as a prompt: 0 when at least one byte arrived and 1 on silence. The port is
        /// left open for the caller.
        /// </summary>
        public int CheckForPromt()
        {

            if (!this.TexasDFU._serialPort.IsOpen)
            {
                this.TexasDFU._serialPort.Open();
            }
            TexasDFU._serialPort.WriteLine("");

            System.Threading.Thread.Sleep(100);

            string readWhileOpening = "";
            DateTime time = DateTime.Now;

            while (time.AddMilliseconds(300) > System.DateTime.Now)
            {

                while (TexasDFU._serialPort.BytesToRead > 0)
                {
                    readWhileOpening += ((char)TexasDFU._serialPort.ReadByte()).ToString();
                    time = DateTime.Now;
                }
            }

            if (readWhileOpening.Length == 0)
            {
                Program.Logger("No promt recieved");
                return 1;
            }

            Program.Logger("Promt OK");
            return 0;
        }


        /// <summary>
        /// Sends command up to three times until the reply contains expectedContent. Each try
        /// clears the input, writes the line, waits 100 ms and reads until 500 ms pass with no new
        /// byte, so a device that keeps sending extends the read. Returns true on the first
        /// matching reply; the last reply is logged either way, and the port is left open.
        /// </summary>
        public bool SendGetStringCommand(string command, string expectedContent)
        {
            bool returnResult = false;
            string readWhileOpening = "";

            if (!this.TexasDFU._serialPort.IsOpen)
            {
                this.TexasDFU._serialPort.Open();
            }

            int responseRetries = 0;
            while (responseRetries < 3)
            {
                readWhileOpening = "";
                responseRetries++;
                TexasDFU._serialPort.DiscardInBuffer();


                TexasDFU._serialPort.WriteLine(command);

                System.Threading.Thread.Sleep(100);
                DateTime time = DateTime.Now;

                do
                {
                    while (TexasDFU._serialPort.BytesToRead > 0)
                    {
                        readWhileOpening += ((char)TexasDFU._serialPort.ReadByte()).ToString();
                        time = DateTime.Now;
                    }
                    ;

                } while (time.AddMilliseconds(500) > System.DateTime.Now);


                if (readWhileOpening.Contains(expectedContent))
                {
                    returnResult = true;
                    break;
                }
                else
                {
                    Program.Logger("Error N° " + responseRetries.ToString() + " Response is: " + readWhileOpening + ". Expected is: " + expectedContent);
                    System.Threading.Thread.Sleep(100);
                }

            }

            Program.Logger("SendGetStringCommand Response is: " + readWhileOpening + ". Expected is: " + expectedContent);

            return returnResult;
        }

        /// <summary>
        /// Sends command once, then reads in maxTries passes, appending all text to one result. A
        /// pass ends after msTimeout ms with no new byte, or once the accumulated text contains
        /// breakOnRecieved; after that, later passes only drain bytes already waiting and end at
        /// once, each followed by a 100 ms pause. Example, 500 ms and 3 tries on a silent device:
        /// about 1.8 seconds, returning an empty string.
        /// </summary>
        public string SendGetStringCommandCustom(string command, string breakOnRecieved = "", int msTimeout = 500, int maxTries = 3)
        {

            string result = "";

            if (!this.TexasDFU._serialPort.IsOpen)
            {
                this.TexasDFU._serialPort.Open();
            }
            TexasDFU._serialPort.DiscardInBuffer();

            TexasDFU._serialPort.WriteLine(command);

            int myTries = 0;
            while (myTries < maxTries)
            {
                myTries++;
                DateTime time = DateTime.Now;

                do
                {
                    while (TexasDFU._serialPort.BytesToRead > 0)
                    {
                        result += ((char)TexasDFU._serialPort.ReadByte()).ToString();
                        time = DateTime.Now;
                    }

                    if (!string.IsNullOrEmpty(breakOnRecieved))
                    {
                        if (result.Contains(breakOnRecieved))
                        {
                            break;
                        }
                    }

                } while (time.AddMilliseconds(msTimeout) > System.DateTime.Now);



                Program.Logger("Error N° " + myTries.ToString() + " Response is: " + result + ". Command was: " + command);
                System.Threading.Thread.Sleep(100);
            }

            return result;
        }


        /// <summary>
        /// After ModbusAuth, sends FACTORY_RESET and returns its reply when that holds the
        /// reset-done text; otherwise it also sends DELETE_TICKETS and returns both replies joined.
        /// Connect and authentication failures return fixed messages, and an exception returns its
        /// message.
        /// </summary>
        public string DeleteTickets()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "Error al conectarse a la incubadora. Revisar log";
            }


            try
            {
                if (ModbusAuth() != 0)
                {
                    return "AUTH ERROR";
                }
                string firstResult = "";
                Program.Logger("Send Factory Reset");

                // Each command's read ends on the prompt or after 2 seconds without a new byte,
                // over three passes.
                firstResult = SendGetStringCommandCustom("FACTORY_RESET", GetIncubatorPromt(), 2000, 3);

                Program.Logger("Debugger factory_reset: " + firstResult);

                if (firstResult.Contains("RESET DE FABRICA REALIZADO"))
                {
                    return firstResult;
                }

                string secondResult = SendGetStringCommandCustom("DELETE_TICKETS", GetIncubatorPromt(), 2000, 3);

                Program.Logger("Debugger FACTORY_RESET+DeleteTickets: " + secondResult);

                return firstResult + secondResult;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception deleteTicket: " + ex.Message);
                return "Exception DeleteTickets: " + ex.Message;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Authenticates and sends PPRODBLOCK, returning the raw reply read with a 2-second quiet
        /// timeout over three passes.
        /// </summary>
        public string PprodBlock()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "Error al conectarse a la incubadora. Revisar log";
            }


            try
            {
                if (ModbusAuth() != 0)
                {
                    return "AUTH ERROR";
                }

                string myResult = "";

                myResult = SendGetStringCommandCustom("PPRODBLOCK", GetIncubatorPromt(), 2000, 3);

                Program.Logger("Debugger PPRODBLOCK: " + myResult);

                return myResult;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception pprodblock: " + ex.Message);
                return "Exception pprodblock: " + ex.Message;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }


        /// <summary>
        /// Closes the current port if open; every public operation calls it from its finally block.
        /// A failure, including a TexasDFU that was never created, is caught and only logged.
        /// </summary>
        public void CerrarPuerto()
        {
            try
            {
                if (this.TexasDFU._serialPort.IsOpen)
                {
                    this.TexasDFU._serialPort.Close();
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Exception CerrarPuerto: " + ex.Message);
            }
        }



        /// <summary>
        /// Sends STATUS and returns the raw reply with the prompt included, or "ERROR" when the
        /// connect check fails.
        /// </summary>
        public string GetStatus()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "ERROR";
            }


            try
            {
                // doTexasCOMFindAndConnect closed the port in its finally, so it is reopened here
                // before the command.
                if (!this.TexasDFU._serialPort.IsOpen)
                {
                    this.TexasDFU._serialPort.Open();
                }

                string getStatus = SendGetStringCommandCustom("STATUS", GetIncubatorPromt(), 500, 3);

                return getStatus;


            }
            catch (Exception ex)
            {
                Program.Logger("Exception get status: " + ex.Message);
                return "Exception: " + ex.Message;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Shared body for the three test commands: connect check, one command, and a reply read
        /// until the prompt or msTimeout ms of silence over three passes. No authentication is
        /// performed.
        /// </summary>
        private string InternalTest(string command, int msTimeout = 2000)
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "Error al conectarse a la incubadora. Revisar log";
            }


            try
            {
                string myResult = "";


                myResult = SendGetStringCommandCustom(command, GetIncubatorPromt(), msTimeout, 3);

                return myResult;
            }
            catch (Exception ex)
            {
                string myMessage = "Exception " + command + ": " + ex.Message;
                Program.Logger(myMessage);
                return myMessage;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        public string IntTest()
        {
            return InternalTest("INTTEST", 2000);
        }

        public string BiTest()
        {
            return InternalTest("BITEST", 2000);
        }

        /// <summary>
        /// PPTEST gets a 15-second quiet timeout, against 2 seconds for the other two tests.
        /// </summary>
        public string PpTest()
        {
            return InternalTest("PPTEST", 15000);
        }


        /// <summary>
        /// On models without the wireless board, returns an empty string without touching the port;
        /// otherwise sends PRINT TICKETS and returns the reply.
        /// </summary>
        public string PrintTicketsCommand()
        {
            if (!hasComunicationBoard)
            {
                return "";
            }

            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                return "Error al conectarse a la incubadora. Revisar log";
            }


            try
            {
                string getStatus = SendGetStringCommandCustom("PRINT TICKETS", GetIncubatorPromt(), 2000, 3);

                Program.Logger("Debugger BITEST: " + getStatus);

                return getStatus;


            }
            catch (Exception ex)
            {
                Program.Logger("Exception bitest: " + ex.Message);
                return "Exception bitest: " + ex.Message;
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Returns the device's reply to TICK_COUNT; an empty string signals a failed connect or an
        /// exception, which Do_Atomic_Check reports as an incubator read error.
        /// </summary>
        public string Get_Tick_Count_Command()
        {
            TexasDFU = new TexasDFU();

            int result = this.doTexasCOMFindAndConnect();
            if (result != 0)
            {
                Program.Logger("Incubadora no encontrada. doTexasCOMFindAndConnect");
                return "";
            }


            try
            {
                if (!this.TexasDFU._serialPort.IsOpen)
                {
                    this.TexasDFU._serialPort.Open();
                }

                string getStatus = SendGetStringCommandCustom("TICK_COUNT", GetIncubatorPromt(), 500, 3);
                // Removes every occurrence of the prompt, so "123456\r\nNANOBIO >" becomes
                // "123456\r\n" with the line ending kept.
                return getStatus.Replace(GetIncubatorPromt(), "");
            }
            catch (Exception ex)
            {
                Program.Logger("Exception Get_Tick_Count_Command: " + ex.Message);
                return "";
            }
            finally
            {
                this.CerrarPuerto();
            }
        }

        /// <summary>
        /// Compares the device's tick counts with a time source read through AtomicClockUtils. Both
        /// reads are timed with stopwatches, and their round-trip times are logged with both
        /// values. The reply must yield exactly two differences; the first checks the tick counter
        /// and the second the real-time clock, and each fails when it reaches the fixed limit. Any
        /// exception during either read returns GET_ATOMIC_TICKS_ERROR.
        /// </summary>
        public AtomicErrors Do_Atomic_Check()
        {

            string atomicTicksFromIncubator = "";
            long atomicTicks;
            Stopwatch atomicRoundTrip = new Stopwatch();
            Stopwatch incubatorRoundTrip = new Stopwatch();

            try
            {
                atomicRoundTrip.Start();
                atomicTicks = AtomicClockUtils.Get_Atomic_Time_Ticks();
                atomicRoundTrip.Stop();

                // A zero from the time source counts as a failed read.
                if (atomicTicks == 0)
                {
                    return AtomicErrors.GET_ATOMIC_TICKS_ERROR;
                }

                incubatorRoundTrip.Start();
                atomicTicksFromIncubator = Get_Tick_Count_Command();
                incubatorRoundTrip.Stop();

                if (string.IsNullOrEmpty(atomicTicksFromIncubator))
                {
                    return AtomicErrors.GET_INCUBATOR_TICKS_ERROR;
                }
            }
            catch (Exception)
            {
                Program.Logger("Hubo un error al agarrar el reloj atómico. Reintentar");
                return AtomicErrors.GET_ATOMIC_TICKS_ERROR;
            }

            // Logging happens with the raw reply and both elapsed times before any value is
            // checked.
            AtomicClockUtils.Log_Atomic_Timestamp(atomicTicksFromIncubator, atomicTicks, incubatorRoundTrip.Elapsed, atomicRoundTrip.Elapsed);
            List<long> differences = AtomicClockUtils.Process_Atomic_Clock_Differences(atomicTicksFromIncubator);

            // Fewer or more than two values means the reply could not serve both checks, so
            // neither limit is tested.
            if (differences.Count != 2)
            {
                return AtomicErrors.PROCESS_TIME_DIFFERENCES_ERROR;
            }

            if (differences[0] >= 6000000000000000L)
            {
                return AtomicErrors.INCUBATOR_TICKS_DIFFERENCE_ERROR;
            }

            if (differences[1] >= 6000000000000000L)
            {
                return AtomicErrors.ICUBATOR_RTC_DIFFERENCE_ERROR;
            }

            return AtomicErrors.OK;
        }

        #endregion

    }
    #endregion
}
