/*
 * Drives a device reachable over TCP: firmware updates, a screen-file update, clock setting,
 * factory configuration and calibration commands. GetLocalIPAddress must run first to fill
 * myIPList. UpdateFirm then tries UpdateFirmSub for each local IPv4 address in turn until one
 * returns 0; each attempt starts a bootloader through BootpCSharp or picks a nearby device
 * address, gets firmware from DownloadFirm or a develop-mode file, and pushes it with
 * StartBOOTPUpdate. UpdateScreen asks the console on port 23 to start a screen download, then uses
 * binary requests on port 26, built by GetCommand and exchanged by TryToSend, to clear the card,
 * keep the pending-file list UPDTR.DAT and upload each extracted file through UploadFile.
 * ClockSync, GetFirmVersion, ConfigMode, Calib and LedCalib send plain text lines to the console
 * on port 23, and the methods share waitTime, contadorErrores, contadorEnvios and fileHandle,
 * which each call may overwrite.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BioUpdate.Enums;
using Ionic.Zip;

namespace BioUpdate
{
    /// <summary>
    /// Each instance works against one device address; the parameterless constructor throws, so an
    /// address is always supplied through one of the other two.
    /// </summary>
    class IncubadoraFRT : IncubadoraCommon, IncubadoraBase
    {
        public string RemoteIP = "";
        /// <summary>
        /// MAC as 12 hex digits without separators. UpdateFirmSub reads characters 0 to 11 in
        /// pairs, so a shorter value throws IndexOutOfRangeException and a non-hex pair throws
        /// FormatException once the upload step is reached.
        /// </summary>
        public string RemoteMAC = "";
        public int WaitToUpdate = 3000;
        /// <summary>
        /// Base milliseconds for the busy-waits after the generic firmware download in
        /// UpdateFirmSub; each wait lasts downloadTimeOut × (retry + 1).
        /// </summary>
        private int downloadTimeOut = 5000;
        /// <summary>
        /// Local firmware file set by setFirmFile. It replaces the download only in develop mode,
        /// and only when it is non-empty.
        /// </summary>
        public string filenameTemp;
        /// <summary>
        /// Local IPv4 addresses filled by GetLocalIPAddress. It stays null until that method runs,
        /// and both UpdateFirm and GetAnIpFromList index it.
        /// </summary>
        private String[] myIPList;
        /// <summary>
        /// Position in myIPList of the local address in use. UpdateFirm advances it between
        /// attempts and GetAnIpFromList reads it.
        /// </summary>
        private int ipIndex;
        bool downloadFlag = false;
        /// <summary>
        /// When true, UpdateFirmSub treats the update as necessary and UpdateScreen clears the card
        /// before uploading. UpdateScreen also sets it itself when it finds more than one .af file
        /// on the card.
        /// </summary>
        public bool wipeOutSD = false;
        /// <summary>
        /// Two-byte handle taken from the latest open reply (reply bytes 1 and 2). UpdateScreen,
        /// UploadFile and RellenoUpdtr all overwrite it, so a caller must read it again after any
        /// of them runs.
        /// </summary>
        byte[] fileHandle;
        /// <summary>
        /// Running count of requests sent, raised by TryToSend and by the direct send for .gci
        /// deletes; it is only written to the log.
        /// </summary>
        private int contadorEnvios = 0;
        /// <summary>
        /// Adaptive error count. Each unit adds 10 ms to every TryToSend wait, and each good
        /// transfer in UploadFile lowers it by one. Seek retry loops give up once it passes 30, and
        /// UpdateFirmSub resets it for each attempt.
        /// </summary>
        private int contadorErrores = 0;
        /// <summary>
        /// Base milliseconds TryToSend waits before its first check for a reply. UpdateFirmSub sets
        /// 300 or 150 by OS version, GetFirmVersion and ConfigMode set 300, and Calib and LedCalib
        /// set 400; each setting stays in force for later calls on the same instance.
        /// </summary>
        private int waitTime = 0;
        /// <summary>
        /// Result of IsUpdateNecessary, or true when wipeOutSD forces it; set at the start of each
        /// UpdateFirmSub attempt.
        /// </summary>
        public bool necessaryUpdate;
        /// <summary>
        /// Refuses construction without an address, so RemoteIP always comes from one of the other
        /// constructors.
        /// </summary>
        public IncubadoraFRT()
        {
            throw new Exception("El constructor necesita una IP");
        }
        /// <summary>
        /// Sets both the address and the MAC that UpdateFirmSub needs for its upload step.
        /// </summary>
        public IncubadoraFRT(string targetAddress, string targetMac)
        {
            RemoteIP = targetAddress;
            RemoteMAC = targetMac;
        }

        /// <summary>
        /// Leaves RemoteMAC empty. That is enough for the console commands, but not for the upload
        /// step in UpdateFirmSub, where indexing the empty MAC throws.
        /// </summary>
        public IncubadoraFRT(string targetAddress)
        {
            RemoteIP = targetAddress;
        }

        /// <summary>
        /// Returns true without opening anything; each operation below opens and closes its own
        /// socket.
        /// </summary>
        public bool Connect()
        {
            //no se necesita conectar
            return true;
        }

        /// <summary>
        /// Stores the path that UpdateFirmSub uses in develop mode in place of the downloaded
        /// firmware.
        /// </summary>
        public void setFirmFile(string FirmFile)
        {
            filenameTemp = FirmFile;
        }

        /// <summary>
        /// Chains three helpers. The .dat name yields a file name, that name yields the firmware
        /// file, and that file goes with the name "decry.dat" to DecryptFirmwareBin; UpdateFirmSub
        /// and UpdateScreen then expect decry.dat in the temp folder. The firmware file is deleted
        /// whatever the decryption result, and only that result is returned.
        /// </summary>
        public bool DownloadFirm(String filenameDat)
        {
            String datFileName = DownloadAndReadDat(filenameDat);
            String firmFileName = DownloadFirmBin(datFileName);
            bool b = DecryptFirmwareBin(firmFileName, "decry.dat");
            if (File.Exists(firmFileName))
            {
                File.Delete(firmFileName);
            }
            return b;
        }

        /// <summary>
        /// Does nothing; the parent form is not kept.
        /// </summary>
        public void setParent(BioUpdateF parent)
        {
            //ya fue, no es necesario el parent
        }

        /// <summary>
        /// Tries UpdateFirmSub once per local IPv4 address, in myIPList order, and stops at the
        /// first result of 0. It returns the last attempt's code, or -1 when the list is empty.
        /// GetLocalIPAddress must run first, or myIPList is null and the loop throws. Example: with
        /// three addresses whose first two attempts return 2 and the third returns 0, runs 0, 1 and
        /// 2 are logged and 0 is returned.
        /// </summary>
        public int UpdateFirm(System.ComponentModel.BackgroundWorker worker, DoWorkEventArgs e)
        {
            int n = -1;
            // ipIndex must start at 0 here because GetAnIpFromList, called inside UpdateFirmSub,
            // reads it to choose the local address.
            ipIndex = 0;
            while (ipIndex < myIPList.Length)
            {

                n = UpdateFirmSub(worker, e);

                Program.Logger("Corrida N°" + ipIndex.ToString() + " Resultado: " + n.ToString());

                if (n == 0)
                {
                    break;
                }

                ipIndex++;
            }
            return n;
        }

        /// <summary>
        /// Runs one update attempt with myIPList[ipIndex] as the local address. It returns 0 after
        /// the updater reports 0, 2 when no firmware file was obtained, the bootloader start's code
        /// when that is nonzero, or the updater's last code when neither try gives 0. Progress is
        /// reported as 5, 20, 65 and 99.
        /// </summary>
        public int UpdateFirmSub(BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Cleared for each attempt so that errors counted on an earlier address do not
            // lengthen TryToSend waits on this one.
            contadorErrores = 0;
            worker.ReportProgress(5);
            Program.Logger("MAC de incubadora: " + RemoteMAC);
            if (wipeOutSD == false)
            {
                necessaryUpdate = IsUpdateNecessary();
            }
            else
            {
                necessaryUpdate = true;
            }

            // OS version 6.1 gets a 300 ms base wait for TryToSend; any other version gets 150 ms.
            OperatingSystem os = Environment.OSVersion;
            if (os.Version.Major == 6 && os.Version.Minor == 1)
            {
                waitTime = 300;
            }
            else
            {
                waitTime = 150;
            }

            BootpCSharp bootp = new BootpCSharp();
            int retry = 0;
            //chequeo si necesito bootear
            if (RemoteIP != "0.0.0.0") //si tengo una ip valida, siguiente paso: bootp
            {
                int retCode = 1;
                // Up to four passes. A retCode of 79, 80 or 81 ends the attempt at once; these are
                // the codes UpdateScreen returns when the screen reports work in progress or is
                // not on its information screen. Any other nonzero code adds 100 ms to waitTime
                // and busy-waits 15 seconds before the next pass.
                for (retry = 0; retry < 4; retry++)
                {
                    retCode = 0;
                    Program.Logger("POR AHORA NO ACTUALIZO NUNCA PANTALLA");
                    Program.Logger("Pantalla finish con código: " + retCode);
                    if (retCode == 0)
                    {
                        //la pantalla no requirió actualizar o se actualizó con éxito
                        break;
                    }
                    else
                    {
                        if (retCode == 79 || retCode == 80 || retCode == 81)
                        {
                            return retCode;
                        }
                        else
                        {
                            waitTime += 100;

                            Program.Logger("Retry " + (retry + 1) + " en 15 segundos con " + waitTime + "ms");
                            //delay
                            DateTime demoradorO = System.DateTime.Now;
                            // Busy-wait that blocks this thread for 15 seconds; no Sleep is used.
                            do
                            {
                            } while (demoradorO.AddMilliseconds(15000) > System.DateTime.Now);
                        }


                    }
                }
                // retry reaches 4 only when no pass broke out, so the last screen code becomes the
                // attempt's result.
                if (retry == 4)
                {
                    //la pantalla se pasó de intentos de seguir actualizando, salgo
                    return retCode;
                }
                Thread.Sleep(100);
                // Starts the bootloader on the device at RemoteIP; any nonzero code ends the
                // attempt with that code.
                retCode = bootp.StartBootL(RemoteIP);
                if (retCode == 0)
                {
                    Program.Logger("Bootloader Started");
                }
                else
                {
                    Program.Logger("Problem while starting bootloader,error " + retCode);
                    return retCode;
                }
            }
            else
            {
                //si ipaddress == 0.0.0.0, bajar firmware.dat y asignar ip con final random
                double reciprocal = (new Random().NextDouble() * 30) + 180;
                // NextDouble lies in [0, 1), so the value lies in [180, 210) and truncation leaves
                // 180 to 209. A draw of 0.5 gives 195.
                reciprocal = Math.Truncate(reciprocal);

                String myIP = GetAnIpFromList();
                // Keeps the first three octets of the chosen local address and replaces the last
                // one with the random octet, so a.b.c.d becomes a.b.c.195 for the draw above.
                RemoteIP = myIP.Split('.')[0] + "." + myIP.Split('.')[1] + "." + myIP.Split('.')[2] + "." + reciprocal.ToString();
                Program.Logger("Ip assigned: " + RemoteIP);
            }

            // Clears any decry.dat left in the temp folder by an earlier run before this attempt's
            // download writes a new one.
            if (File.Exists(Path.GetTempPath() + "decry.dat"))
            {
                File.Delete(Path.GetTempPath() + "decry.dat");
            }

            // Path passed to StartBOOTPUpdate as the firmware file, unless develop mode
            // substitutes filenameTemp.
            String fameProhibido = Path.GetTempPath() + "decry.dat";

            // In develop mode, a non-empty filenameTemp skips the download entirely. verString
            // takes the file path so GetNewFirmVer reports it, and downloadFlag is set to true
            // without checking that the file exists.
            if (BioUpdateF.developMode && filenameTemp != null && filenameTemp != "")
            {

                //si tengo un archivo, en developMode, cargo el nombre de ese archivo en la var temporal
                fameProhibido = filenameTemp;
                verString = fameProhibido;
                downloadFlag = true;
            }
            else
            {
                //el archivo .dat viene de la descarga generica (en produccion, o en develop sin parámetro)
                downloadFlag = DownloadFirm("firmwareFRT.dat");
                DateTime demoradorO = System.DateTime.Now;
                do
                {
                } while (demoradorO.AddMilliseconds(downloadTimeOut * (retry + 1)) > System.DateTime.Now);

                demoradorO = System.DateTime.Now;
                // A failed download gets one more wait of the same length. downloadFlag is not
                // computed again, so the attempt still returns 2 afterwards.
                if (downloadFlag == false)
                {
                    Program.Logger("Esperando un rato más para bajar firm FRT");
                    do
                    {
                    } while (demoradorO.AddMilliseconds(downloadTimeOut * (retry + 1)) > System.DateTime.Now);
                }
            }

            if (downloadFlag)
            {
                Program.Logger("Firmware downloaded OK");
                BioUpdateF.ShowInfoMessage("Download OK. Updating firmware...");
                Program.Logger("Starting firmware upgrade");
                worker.ReportProgress(20);
                // Turns the 12-character MAC into six bytes. Characters are paired, joined with
                // ':' and split again, and each pair is parsed as hex, so pairs 0A and 1B become
                // 0x0A and 0x1B.
                byte[] ether = ((RemoteMAC[0].ToString() + RemoteMAC[1].ToString()) + ":" + (RemoteMAC[2].ToString() + RemoteMAC[3].ToString()) + ":" + (RemoteMAC[4].ToString() + RemoteMAC[5].ToString()) + ":" + (RemoteMAC[6].ToString() + RemoteMAC[7].ToString()) + ":" + (RemoteMAC[8].ToString() + RemoteMAC[9].ToString()) + ":" + (RemoteMAC[10].ToString() + RemoteMAC[11].ToString())).Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
                worker.ReportProgress(65);
                // 82 is only a starting value; the loop below always runs and replaces it.
                uint response = 82;
                // Two update tries, each passing the MAC bytes, this attempt's local address, the
                // device address and the firmware path. The first 0 stops the loop, and a nonzero
                // code after the second try is returned.
                for (int i = 0; i < 2; i++)
                {
                    response = bootp.StartBOOTPUpdate(ether, GetAnIpFromList(), RemoteIP, fameProhibido);
                    Program.Logger("Updater finish errorcode: " + response);
                    if (response == 0)
                    {
                        break;
                    }
                }
                if (response != 0)
                {
                    return (int)response;
                }
                worker.ReportProgress(99);
            }
            else
            {
                // 2 marks that no firmware file was obtained.
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Sets the device clock through its console on port 23. It sends Enter until the prompt
        /// appears, sends the UTC offset and checks the echo, then sends the time and checks that
        /// echo. It returns 8 on success, 11 when the prompt never appears, and 61 for a wrong echo
        /// or any exception, including a receive timeout.
        /// </summary>
        public int ClockSync()
        {
            bool done = false;
            string resp = "";

            try
            {
                DateTime localDate = new DateTime();
                TimeZoneInfo timeZone;
                // Productivo mode sends UTC time together with the UTC zone, so the offset sent is
                // 0; otherwise local time and the local zone are used.
                if (!BioUpdateF.productivoMode)
                {
                    //Fetch the current time
                    timeZone = TimeZoneInfo.Local;
                    localDate = DateTime.Now;
                }
                else
                {
                    timeZone = TimeZoneInfo.Utc;
                    localDate = DateTime.UtcNow;
                }

                // Only byte 0, the carriage return, is ever sent from this array.
                byte[] time_synccmd = new byte[100];
                byte[] buffer = new byte[1];
                time_synccmd[0] = 13; // enter

                // Disposed in the finally block below, so every return path inside the try also
                // releases it.
                Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

                try {
                    soquete.Connect(new IPEndPoint(IPAddress.Parse(RemoteIP), 23));
                    buffer[0] = time_synccmd[0];

                    //Send Command
                    soquete.Send(buffer);
                    Program.ConsoleDebug("Sending Command\n");
                    // mando primero enter, espero respuesta

                    byte[] bytesReceived = new byte[255];
                    DateTime demoradorO = System.DateTime.Now;
                    // Two seconds are allowed for the prompt after the first Enter; only what
                    // has arrived by then is read.
                    do
                    {
                    } while (demoradorO.AddMilliseconds(2000) > System.DateTime.Now);
                    // Reads only if bytes have arrived. Otherwise bytesReceived stays all zeros,
                    // and only the reads inside the loop below can supply the prompt.
                    if (soquete.Available > 0) soquete.Receive(bytesReceived);


                    // Applies to the blocking Receive calls after the prompt. If the device stays
                    // silent for 5 seconds, Receive throws and the outer catch returns 61.
                    soquete.ReceiveTimeout = 5000;
                    resp = "";


                    resp = Encoding.UTF8.GetString(bytesReceived);
                    int count = 0;
                    bool prompt = false;

                    // Every 500 ms the buffer is searched for the prompt. When the prompt is
                    // missing, Enter is sent again and any waiting bytes are read. Once five
                    // resends have been made, the loop ends with prompt false and the method
                    // returns 11.
                    demoradorO = System.DateTime.Now;
                    do
                    {
                        resp = Encoding.UTF8.GetString(bytesReceived);
                        if (demoradorO.AddMilliseconds(500) < System.DateTime.Now)
                        {
                            if (resp.Contains("IC1020FRT >"))
                            {
                                done = true;
                                prompt = true;
                            }
                            else
                            {
                                soquete.Send(buffer);
                                resp = "";

                                if (soquete.Available > 0) soquete.Receive(bytesReceived);

                                count++;
                                demoradorO = System.DateTime.Now;
                            }

                        }
                        if (count == 5)
                        {
                            done = true;
                        }


                    } while (!done);

                    if (prompt)
                    {
                        // Offset in whole minutes, taken from the zone's base offset, which
                        // ignores daylight saving. UTC−3 gives "TIMEZONE:-180" and UTC gives
                        // "TIMEZONE:0".
                        String timeZoneCmd = "TIMEZONE:" + timeZone.BaseUtcOffset.TotalMinutes.ToString();
                        String timezonestring = timeZoneCmd;
                        byte[] timezonebytes = new byte[timezonestring.Length + 1];


                        timezonebytes = Encoding.UTF8.GetBytes(timezonestring + "\r");
                        soquete.Send(timezonebytes);
                        // Two blocking reads, because the echo can arrive in two pieces. The first
                        // piece is trimmed of NULs so the texts join, and each read overwrites the
                        // buffer from its start.
                        soquete.Receive(bytesReceived);
                        String resp1 = Encoding.UTF8.GetString(bytesReceived).Trim('\0');

                        soquete.Receive(bytesReceived);
                        String resp2 = resp1 + Encoding.UTF8.GetString(bytesReceived);

                        // The expected echo pads the hour with a zero only for 0 to 9 and prints
                        // the minutes unpadded. −3:00 expects "Time zone: -3:0", +5:30 expects
                        // "Time zone: 05:30", and UTC expects "Time zone: 00:0"; any other text
                        // returns 61.
                        if (!resp2.Contains("Time zone: " + ((timeZone.BaseUtcOffset.Hours > -1 && timeZone.BaseUtcOffset.Hours < 10) ? "0" : "") + timeZone.BaseUtcOffset.Hours + ":" + Math.Abs(timeZone.BaseUtcOffset.Minutes)))
                        {
                            Program.ConsoleDebug("");
                            Program.Logger("Timezone error");
                            return 61;
                        }

                        //::Format clock
                        int hour = localDate.Hour;
                        int min = localDate.Minute;
                        int day = localDate.Day;
                        int month = localDate.Month;

                        int year = localDate.Year;
                        // Strips whole centuries until the year is 100 or less, so the command
                        // carries two digits.
                        while (year > 100)
                        {
                            year -= 100; // 2013 -> 13
                        }

                         // Builds "TIME:hh.mm.DD.MM.YY" with each field as two digits; a carriage
                         // return is added below when the bytes are made.
                         resp = "TIME:" + hour.ToString("D2") +".";
                        resp = resp + min.ToString("D2") + ".";
                        resp = resp + day.ToString("D2") + "." ;
                        resp = resp + month.ToString("D2") + ".";
                        resp = resp + year.ToString("D2") ;
                        byte[] respB = new byte[resp.Length + 1];

                        respB = Encoding.UTF8.GetBytes(resp + "\r");

                        soquete.Send(respB);
                        soquete.Receive(bytesReceived);

                        demoradorO = System.DateTime.Now;

                        resp1 = Encoding.UTF8.GetString(bytesReceived).Trim('\0');
                        soquete.Receive(bytesReceived);
                        resp1 = resp1 + Encoding.UTF8.GetString(bytesReceived);


                        // The echo must contain "Clock setting: DD/MM/20YY - hh:mm" with the same
                        // values, so the device has to print the century as 20; otherwise 61 is
                        // returned.
                        resp2 = "Clock setting: ";
                        resp2 = resp2 + day.ToString("D2") + "/" + month.ToString("D2") + "/20" + year.ToString("D2") + " - ";
                        resp2 = resp2 + hour.ToString("D2") + ":" + min.ToString("D2");
                        if (!resp1.Contains(resp2))
                        {
                            Program.ConsoleDebug("");
                            Program.ConsoleDebug("Time setting failed. Press any key to exit and try again");
                            return 61;
                        }
                        Program.Logger(resp1);
                        // 8 is this method's success code.
                        return 8;
                    }
                    else
                    {
                        // 11 means the prompt was not seen within the five resends.
                        return 11;
                    }
                }
                finally {
                    if (soquete != null) ((IDisposable)soquete).Dispose();
                }
            }
            catch (Exception ex)
            {
                // Connection errors, a RemoteIP that cannot be parsed and receive timeouts all end
                // here as 61.
                Program.Logger("Exception: " + ex.Message);
                return 61;
            }
        }

        /// <summary>
        /// Resolves this host's own name and keeps only the IPv4 addresses, in the order DNS
        /// returns them. The array replaces myIPList and sets the order in which UpdateFirm tries
        /// local addresses.
        /// </summary>
        public void GetLocalIPAddress()
        {
            List<string> IPList = new List<string>();
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    IPList.Add(ip.ToString());
                }
            }
            myIPList = IPList.ToArray();
        }

        /// <summary>
        /// Returns the local address at ipIndex. It throws IndexOutOfRangeException when ipIndex is
        /// past the list, and NullReferenceException when GetLocalIPAddress never ran.
        /// </summary>
        public string GetAnIpFromList()
        {
            string s = myIPList[ipIndex];
            return s;
        }

        /// <summary>
        /// These four terminal methods do no I/O: TerminalSend returns true, and TerminalRead,
        /// SendCommand and CheckComand return 1.
        /// </summary>
        public bool TerminalSend(ref byte[] buffer, uint N)
        {
            //tengo comandos nuevos que ya no usan termnial
            return true;
        }

        public int TerminalRead(byte[] buffer, uint N)
        {
            //tengo comandos nuevos que ya no usa terminal
            return 1;
        }

        public int SendCommand(String command)
        {
            //tengo comandos nuevos que ya no usa terminal
            return 1;
        }

        public int CheckComand(byte[] received_byte, string expected_response, string msj)
        {
            //tengo comandos nuevos que ya no usa terminal
            return 1;
        }

        /// <summary>
        /// Updates the screen files on the card of the device at IP. The console on port 23 is
        /// asked to start the download. A second connection on port 26 then carries binary
        /// requests: each request starts with two or four opcode bytes, and each reply has byte 0
        /// equal to 6 when acknowledged, a handle or count in bytes 1 and 2, and data from byte 3.
        /// The card's .af version is compared with the downloaded one; when an update is needed,
        /// the card is cleared as required, UPDTR.DAT receives the names to upload, and each file
        /// is uploaded and then blanked in that list.
        /// </summary>
        public int UpdateScreen(String IP, BackgroundWorker worker)
        {
            // Data connection on port 26, used after the console accepts the download request.
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            // Console connection on port 23 for the text command.
            Socket soqueteScreen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                try
                {
                    soqueteScreen.Connect(new IPEndPoint(IPAddress.Parse(IP), 23));
                    Program.ConsoleDebug("Sending Command\n");
                    string respuesta = "";
                    byte[] bytesReceived = new byte[255];
                    // Send and receive timeouts of 5 seconds for the console exchange.
                    soqueteScreen.ReceiveTimeout = 500*10;
                    soqueteScreen.SendTimeout = 500 * 10;

                    //Enviar comando
                    soqueteScreen.Send(Encoding.ASCII.GetBytes("LCD DOWNLOAD \r\n"));
                    // Sleeps 5 seconds after the command and reads once. With nothing received the
                    // buffer is all zeros, none of the texts below match, and 72 is returned.
                    Thread.Sleep(5000);
                    if (soqueteScreen.Available > 0)
                    {
                        soqueteScreen.Receive(bytesReceived);
                    }
                    respuesta = Encoding.UTF8.GetString(bytesReceived);
                    // 79, 80 and 81 report states in which the screen refuses the download;
                    // UpdateFirmSub passes these codes straight back when it gets them.
                    if (respuesta.Contains("IB IN PROGRESS"))
                    {
                        return 79; //error generico 70 + 9
                    }
                    if (respuesta.Contains("PRO IN PROGRESS"))
                    {
                        return 80; //error generico 70 + 10
                    }
                    if (respuesta.Contains("NOT IN INFORMATION SCREEN"))
                    {
                        return 81; //error generico 70 + 11
                    }
                    if (!respuesta.Contains("STARTED"))
                    {
                        Program.Logger("LCD DOWNLOAD NOT STARTED");
                        return 72; //error generico 70 + 2
                    }

                }
                catch (Exception ex)
                {
                    // Any failure in the console step, including a refused connection or an
                    // address that cannot be parsed, closes the console socket and returns 72.
                    Program.Logger("Exception: " + ex.Message);
                    soqueteScreen.Close();
                    return 72;
                }

                try {

                    // Short pauses around the connect give the device time after the console
                    // command before the data port is used.
                    Thread.Sleep(100);

                    // Port 26 carries the binary requests for the rest of this method. Its
                    // 5-second receive timeout makes the blocking reads below throw if the device
                    // stops answering.
                    soquete.Connect(new IPEndPoint(IPAddress.Parse(IP), 26));
                    soquete.ReceiveTimeout = 500 * 10;

                    worker.ReportProgress(15);

                    Thread.Sleep(100);

                    //Montar Sistema de Archivo LFN
                    byte[] txBuffer = new byte[2] { 0xfe, 0x3b };
                    byte[] returnData = TryToSend(txBuffer, soquete);

                    // Only the second reply is checked: no acknowledgement, or zero in both bytes
                    // 1 and 2, returns 73.
                    txBuffer = new byte[2] { 0xfe, 0x3c };
                    returnData = TryToSend(txBuffer, soquete);

                    if (returnData[0] != 6 || returnData[1] + returnData[2] == 0)
                    {
                        Program.Logger("Mount error");
                        return 73;
                    }

                    // These two replies are not checked.
                    txBuffer = new byte[2] { 0xff, 0x82 };
                    returnData = TryToSend(txBuffer, soquete);

                    txBuffer = new byte[4] { 0xff, 0x42, 0x00, 0x00 };
                    returnData = TryToSend(txBuffer, soquete);

                    // 0x00,0x18 carries a text line for the screen and is used here and below for
                    // progress messages; its reply is not checked.
                    txBuffer = GetCommand(new byte[] { 0x00, 0x18 }, "  Checking screen version...\r\n", new byte[1]);
                    returnData = TryToSend(txBuffer, soquete);

                    // 0x00,0x01 with a pattern serves as a count of matching files, read from
                    // reply byte 2.
                    txBuffer = GetCommand(new byte[] { 0x00, 0x01 }, "*.af", new byte[1]);
                    returnData = TryToSend(txBuffer, soquete);

                    Int32 n1;
                    // More than one .af file on the card sets wipeOutSD, so the card is cleared
                    // before uploading.
                    if ((returnData[0] == 6) && (returnData[2] != 0))
                    {
                        if (returnData[2] > 1)
                        {
                            Program.Logger(returnData[2] + " .af detectados, iniciando formateo.");
                            wipeOutSD = true;
                        }
                        String afSubir = "";

                        // 0x00,0x24 returns the first matching name from byte 3 on; 74 is returned
                        // if the reply is not acknowledged.
                        txBuffer = GetCommand(new byte[] { 0x00, 0x24 }, "*.af", new byte[1]);
                        returnData = TryToSend(txBuffer, soquete);
                        if (returnData[0] != 6)
                        {
                            return 74;
                        }
                        // Trimming removes NULs only at the ends, so the first three characters
                        // are still the reply header.
                        afSubir = Encoding.UTF8.GetString(returnData).Trim('\0');
                        Program.Logger("DEBUG 1: " + afSubir);
                        // A name that does not yet contain ".af" is completed with further reads.
                        // Each blocking Receive may throw after the 5-second timeout, which makes
                        // the method return 77.
                        while (!afSubir.ToLowerInvariant().Contains(".af"))
                        {
                            Thread.Sleep(100);
                            soquete.Receive(returnData);
                            afSubir = afSubir + Encoding.UTF8.GetString(returnData).Trim('\0');
                            Program.Logger("Completando...: " + afSubir);

                        }
                        try {
                            // Skips the three header characters and keeps ten name characters;
                            // characters 5 and 6 of these are the card's version. For the ten
                            // characters ABCDE07XYZ the version is 7. Non-digits give 0 from
                            // TryParse, and a name that is too short throws, which returns 74.
                            afSubir = afSubir.Substring(3, 10);

                            Program.Logger("IC AF File: " + afSubir);

                            Int32.TryParse(afSubir.Substring(5, 2), out n1);
                            Program.Logger("Actual IC screen version: " + n1);
                        } catch (Exception ex)
                        {
                            Program.Logger("Exception: " + ex.Message);
                            return 74;
                        }

                    }
                    else
                    {
                        // With no .af file on the card its version counts as 0, so any downloaded
                        // version other than 0 forces the update.
                        n1 = 0;
                        Program.Logger("El .af no fue encontrado");
                    }
                    Thread.Sleep(500);
                    //DESCARGAR FW SCREEN
                    Int32 n0 = 0;

                    // Removes the extraction folder and both temp files, so the files extracted
                    // below can only come from this download.
                    Program.Logger("Borrando temporales viejos...");
                    string directorioTemporal = Path.GetTempPath() + "extract";
                    if (Directory.Exists(directorioTemporal))
                    {
                        Directory.Delete(directorioTemporal, true);
                    }
                    if (File.Exists(Path.GetTempPath() + "decry.zip"))
                    {
                        File.Delete(Path.GetTempPath() + "decry.zip");
                    }
                    if (File.Exists(Path.GetTempPath() + "decry.dat"))
                    {
                        File.Delete(Path.GetTempPath() + "decry.dat");
                    }
                    Thread.Sleep(500);
                    Program.Logger("Descargando archivos pantalla...");


                    String firm = "firmwarepantalla.dat";
                    // The Asp OEM mode downloads a different screen package.
                    if (BioUpdateF.oemMode == Oem.Asp) firm = "firmwareASPpantalla.dat";
                    bool downFlag = DownloadFirm(firm);
                    
                    // The message and the progress are shown whether or not the download
                    // succeeded.
                    BioUpdateF.ShowInfoMessage("Download OK. Updating screen...");
                    worker.ReportProgress(25);

                    // 15-second busy-wait after the download, and another 15 seconds when it
                    // failed. The result is not checked again: if decry.dat is missing, File.Move
                    // throws and the method returns 77.
                    DateTime demorador = System.DateTime.Now;
                    do
                    {
                    } while (demorador.AddMilliseconds(15000) > System.DateTime.Now);

                    demorador = System.DateTime.Now;
                    if (downFlag == false)
                    {
                        Program.Logger("Esperando un rato más para descargar");
                        do
                        {
                        } while (demorador.AddMilliseconds(15000) > System.DateTime.Now);
                    }
                    Thread.Sleep(1500);
                    bool downloadFlag2 = true;
                    Program.Logger("Extrayendo.");
                    // The decrypted package is a zip archive. It is renamed so ZipFile can open
                    // it, and ExtractIntoFolder checks every entry path before extracting
                    // anything.
                    File.Move(Path.GetTempPath() + "decry.dat", Path.GetTempPath() + "decry.zip");
                    var zip = new ZipFile(Path.GetTempPath() + "decry.zip");
                    ExtractIntoFolder(zip, directorioTemporal);


                    demorador = System.DateTime.Now;
                    // Busy-waits 5 seconds after extraction.
                    do
                    {
                    } while (demorador.AddMilliseconds(5000) > System.DateTime.Now);

                    // Only the first subdirectory is used, here for its version and later as the
                    // folder of files to upload; the zip is disposed after the listing.
                    String[] subdirectories = System.IO.Directory.GetDirectories(directorioTemporal);
                    Program.Logger("Subdir lenght: " + subdirectories.Length);
                    zip.Dispose();
                    if (subdirectories.Length != 0)

                    {
                        downloadFlag2 = true;
                        try {
                            // Characters 5 and 6 of the folder name give the downloaded version,
                            // taken the same way as the card's. A name that is too short throws,
                            // which returns 74.
                            subdirectories[0] = Path.GetFileName(subdirectories[0]);
                             Program.Logger("Net AF File: " + subdirectories[0]);

                            Int32.TryParse(subdirectories[0].Substring(5, 2), out n0);
                            Program.Logger("Actual net screen version: " + n0);
                        } catch (Exception ex)
                        {
                            Program.Logger("Exception: " + ex.Message);
                            Program.Logger("No se pudo leer bien la ultima version firm");
                            return 74;
                        }
                    }
                    else
                    {
                        downloadFlag2 = false;
                    }

                    // 2 means the package held no folder.
                    if (downloadFlag2 == false)
                    {
                        return 2;
                    }
                    else
                    {


                        bool updtrGood = false;

                        // 0x00,0x05 with a name asks whether that file exists. A reply byte 2 of 1
                        // marks it present, and UploadFile reads the reply the same way.
                        txBuffer = GetCommand(new byte[] { 0x00, 0x05 }, "UPDTR.DAT", new byte[1]);
                        returnData = TryToSend(txBuffer, soquete);
                        if (returnData[0] != 6)
                        {
                            return 74;
                        }
                        if (returnData[2] == 1)
                        {
                            updtrGood = true;
                        }

                            // The upload runs when the versions differ, when an UPDTR.DAT list is
                            // already on the card, or when wipeOutSD is set. Example: card version
                            // 7 and downloaded version 8 run it. Equal versions with no list and
                            // no wipe skip straight to closing and a return of 0.
                            if (((n0 != n1) | updtrGood) || wipeOutSD == true)
                            {

                                String updtr = "UPDTR.DAT";
                                String recResp = "";
                                // With a wipe and an existing list, the list is deleted first with
                                // 0x00,0x03; the reply is not checked.
                                if (wipeOutSD && updtrGood)
                                {
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, updtr, new byte[1]);
                                    returnData = TryToSend(txBuffer, soquete);
                                }
                                // Without a list, UPDTR.DAT is opened with mode byte 0x77 and
                                // closed at once with 0xfe,0x51, which the log describes as
                                // loading an empty list. Either failure returns 74.
                                if (updtrGood == false)
                                {
                                    Program.Logger("Cargando Updtr vacío");
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x77 });
                                    returnData = TryToSend(txBuffer, soquete);
                                    if (returnData[0] != 6)
                                    {
                                        return 74;
                                    }
                                    txBuffer = GetCommand(new byte[] { 0xfe, 0x51 }, "", new byte[] { returnData[1], returnData[2] });
                                    returnData = TryToSend(txBuffer, soquete);
                                    if (returnData[0] != 6)
                                    {
                                        return 74;
                                    }
                                }
                                else
                                {
                                    Program.Logger("Releyendo Updtr");
                                }

                                // Opens UPDTR.DAT with mode byte 0x72. The following 0x00,0x0c
                                // carries a big-endian length of 0x0200, so it reads 512 bytes,
                                // whose text starts after the three header bytes.
                                txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x72 });
                                returnData = TryToSend(txBuffer, soquete);
                                if (returnData[0] != 6)
                                {
                                    return 74;
                                }
                                // This read handle is kept in fileHandle and is the one whose
                                // first 512 bytes are read next.
                                fileHandle = new byte[] { returnData[1], returnData[2] };
                                txBuffer = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                                returnData = TryToSend(txBuffer, soquete);
                                // Drops the three header bytes and trims trailing NULs, so an
                                // empty list gives "".
                                recResp = Encoding.UTF8.GetString(returnData).Substring(3);
                                recResp = recResp.Trim('\0');
                                //SI ESTÁ VACÍO
                                if (recResp == "" || wipeOutSD)
                                {
                                    // An empty list or a wipe clears every file on the card except
                                    // UPDTR.DAT, then rebuilds the list and reads it again.
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x18 }, "  Preparing update files. \r\n ", new byte[1]);
                                    returnData = TryToSend(txBuffer, soquete);
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x01 }, "*.*", new byte[1]);
                                    returnData = TryToSend(txBuffer, soquete);
                                    if (returnData[0] != 6)
                                    {
                                        return 74;
                                    }
                                    // Count of all files, UPDTR.DAT included, so the loop stops
                                    // when only that one remains.
                                    int archivosLocales = returnData[2];
                                    Program.Logger("Updtr vacío, formateando..." + archivosLocales + " restantes");
                                    // Each pass finds the first file and deletes it if it is not
                                    // UPDTR.DAT; otherwise it finds the next file and deletes that
                                    // one. Reply byte 2 gives the name length. When fewer
                                    // characters arrived, the rest is read and cut to the missing
                                    // count: 12 expected and 9 received adds 3.
                                    while (archivosLocales > 1)
                                    {
                                        bool hizoDelete = false;
                                        String nombre;
                                        txBuffer = GetCommand(new byte[] { 0x00, 0x24 }, "*.*", new byte[1]);
                                        returnData = TryToSend(txBuffer, soquete);
                                        if (returnData[0] != 6)
                                        {
                                            return 74;
                                        }
                                        // Substring(3) drops the reply header before the name.
                                        nombre = Encoding.UTF8.GetString(returnData).Substring(3);

                                        nombre = nombre.Trim('\0');
                                        if (nombre.Length != returnData[2])
                                        {
                                            int faltan = returnData[2] - nombre.Length;
                                            Program.Logger(nombre + " nombre incompleto, faltan char: " + faltan);

                                            soquete.Receive(returnData);

                                            nombre = nombre + Encoding.UTF8.GetString(returnData).Trim('\0').Substring(0, faltan);
                                            Program.Logger(nombre);

                                        }
                                        if (nombre.ToLowerInvariant() != "updtr.dat")
                                        {
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, nombre, new byte[1]);
                                            returnData = TryToSend(txBuffer, soquete);
                                            if (returnData[0] != 6)
                                            {
                                                return 74;
                                            }
                                            // The count falls only after a real deletion, so
                                            // UPDTR.DAT is never counted down.
                                            archivosLocales--;
                                            hizoDelete = true;
                                            Program.Logger(nombre + " borrado.");
                                        }
                                        //FindNext
                                        if (!hizoDelete && archivosLocales > 1)
                                        {
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x25 }, "", new byte[] { });
                                            returnData = TryToSend(txBuffer, soquete);
                                            if (returnData[0] != 6)
                                            {
                                                return 74;
                                            }
                                            nombre = Encoding.UTF8.GetString(returnData).Substring(3);

                                            nombre = nombre.Trim('\0');
                                            if (nombre.Length != returnData[2])
                                            {
                                                int faltan = returnData[2] - nombre.Length;
                                                Program.Logger(nombre);
                                                soquete.Receive(returnData);
                                                nombre = nombre + Encoding.UTF8.GetString(returnData).Trim('\0').Substring(0, faltan);
                                                Program.Logger(nombre);

                                            }
                                            if (nombre.ToLowerInvariant() != "updtr.dat")
                                            {
                                                txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, nombre, new byte[1]);
                                                // .gci files are deleted with a direct send, polled
                                                // five times at 500 ms, instead of through
                                                // TryToSend. With no reply the fresh buffer stays
                                                // zero and 74 is returned.
                                                if (!nombre.ToLowerInvariant().Contains(".gci"))
                                                {
                                                    returnData = TryToSend(txBuffer, soquete);
                                                }
                                                else
                                                {
                                                    contadorEnvios++;

                                                    int h = 0;
                                                    returnData = new byte[516];
                                                    soquete.Send(txBuffer);
                                                    for (; h < 5; h++)
                                                    {
                                                        Thread.Sleep(500);
                                                        if (soquete.Available > 0)
                                                        {
                                                            soquete.Receive(returnData);
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (returnData[0] != 6)
                                                {
                                                    return 74;
                                                }
                                                archivosLocales--;
                                                Program.Logger(nombre + " borrado.");
                                            }
                                        }

                                    }
                                    // After clearing, exactly one file must remain.
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x01 }, "*.*", new byte[1]);
                                    Thread.Sleep(500);
                                    returnData = TryToSend(txBuffer, soquete);
                                    if (returnData[0] != 6)
                                    {
                                        return 74;
                                    }
                                    // 40 reports a file count other than 1 after clearing; the
                                    // count is logged.
                                    if (returnData[2] != 1)
                                    {
                                        Program.Logger("Error al contar archivos. Debería dar 1, y se obtuvo " + returnData[2]);
                                        return 40;
                                    }

                                    // RellenoUpdtr writes the list of extracted names; the list is
                                    // then reopened and its first 512 bytes read again.
                                    fileHandle = RellenoUpdtr(soquete);
                                    worker.ReportProgress(30);
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x72 });
                                    returnData = TryToSend(txBuffer, soquete);
                                    if (returnData[0] != 6)
                                    {
                                        return 74;
                                    }
                                    fileHandle = new byte[] { returnData[1], returnData[2] };
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                                    returnData = TryToSend(txBuffer, soquete);
                                    recResp = Encoding.UTF8.GetString(returnData).Substring(3);
                                    recResp = recResp.Trim('\0');
                                }

                                // A list without the '#' terminator counts as corrupt. It is
                                // deleted and rewritten, then read with the handle RellenoUpdtr
                                // left in fileHandle.
                                if (!recResp.Contains('#'))
                                {
                                    Program.Logger("Updtr corrupto");
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, "UPDTR.DAT", new byte[1]);
                                    returnData = TryToSend(txBuffer, soquete);

                                    RellenoUpdtr(soquete);
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                                    returnData = TryToSend(txBuffer, soquete);
                                    recResp = Encoding.UTF8.GetString(returnData).Substring(3);

                                }

                                worker.ReportProgress(40);

                                // Progress starts at 40 and grows by 3 for each uploaded file.
                                Int32 progress = 40;
                                Int32 totalresta = 0;
                                try {
                                    if (BioUpdateF.developMode)
                                    {
                                        Program.Logger("Empezando lectura y subida");
                                    }
                                    txBuffer = GetCommand(new byte[] { 0x00, 0x18 }, "  Screen version update started. \r\n", new byte[1]);
                                    returnData = TryToSend(txBuffer, soquete);
                                    String[] nombres;
                                    String name;
                                    // Each pass reopens UPDTR.DAT, reads from its start and closes
                                    // it; blanked names read as NULs, so the first remaining name
                                    // is the next file to upload.
                                    while (true)
                                    {
                                        txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x72 });
                                        returnData = TryToSend(txBuffer, soquete);
                                        fileHandle = new byte[] { returnData[1], returnData[2] };
                                        txBuffer = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                                        returnData = TryToSend(txBuffer, soquete);
                                        recResp = Encoding.UTF8.GetString(returnData).Substring(3);

                                        // An empty read is retried until text appears, each
                                        // read going on 512 bytes further (desde). A zero
                                        // handle means the open did not succeed, so the file is
                                        // reopened first and read from its start.
                                        int desde = 0;
                                        while (recResp.TrimEnd('\0') == "")
                                        {
                                            desde += 512;
                                            if (fileHandle[0].ToString() == "0" && fileHandle[1].ToString() == "0")
                                            {
                                                desde = 0;
                                                txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x72 });
                                                returnData = TryToSend(txBuffer, soquete);
                                                Program.Logger("Intento recuperar handler " + returnData[0].ToString() + returnData[1].ToString() + returnData[2].ToString());
                                                fileHandle = new byte[] { returnData[1], returnData[2] };
                                                txBuffer = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                                            }
                                            returnData = TryToSend(txBuffer, soquete);
                                            recResp = Encoding.UTF8.GetString(returnData).Substring(3);
                                            if (BioUpdateF.developMode)
                                            {
                                                Program.Logger("Cuidado " + recResp.TrimEnd('\0') + " mi filehandler es " + fileHandle[0].ToString() + fileHandle[1].ToString());
                                            }

                                        }
                                        // The read handle is closed before the list is changed
                                        // below.
                                        txBuffer = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                                        returnData = TryToSend(txBuffer, soquete);

                                        // Leading and trailing NULs are trimmed, so the first
                                        // character belongs to the first name not yet blanked. A
                                        // '#' there means every name has been blanked; the list is
                                        // then deleted and the upload ends.
                                        if (recResp.Trim('\0')[0] == '#')
                                        {
                                            Program.Logger("Éxito. Actualizando firmware.");
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, "UPDTR.DAT", new byte[1]);
                                            returnData = TryToSend(txBuffer, soquete);
                                            worker.ReportProgress(99);
                                            break;
                                        }
                                        //destruir lo no útil
                                        recResp = recResp.TrimEnd('\0');
                                        // The offset of the first remaining name is where this
                                        // read started plus the count of leading NULs: after the
                                        // last NUL plus one. The earlier TrimEnd removes only
                                        // trailing NULs, so these leading ones remain.
                                        int recRespLenght = desde + (recResp.LastIndexOf('\0') + 1);
                                        if (recRespLenght == -1)
                                        {
                                            recRespLenght = 0;
                                        }

                                        //armar ruta del archivo
                                        nombres = (recResp.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
                                        // The list holds names written back to back and ended by
                                        // '#', with uploaded names blanked to NULs. Splitting
                                        // "FILEA.AFFILEB.GCI#" on '.' gives FILEA, AFFILEB and
                                        // GCI#. The name is the first piece plus two extension
                                        // characters, plus a third unless the extension is .af,
                                        // which gives FILEA.AF here and FILEB.GCI on the next
                                        // pass.
                                        name = nombres[0] + "." + nombres[1][0] + nombres[1][1];
                                        if (!name.ToLowerInvariant().Contains(".af"))
                                        {
                                            name = name + nombres[1][2];
                                        }
                                        // Leading NULs from blanked names sit in the first piece;
                                        // trimming leaves the bare file name.
                                        name = name.Trim('\0');

                                        // Files are taken from the first extracted subdirectory.
                                        String path = Directory.GetDirectories(Path.GetTempPath() + "extract")[0];
                                        // totalresta is fixed on the first pass as the number of
                                        // pieces. With two plain names it is 3, so the first pass
                                        // shows "1 of 3" in the UI and "0 of 3" on the screen.
                                        if (totalresta == 0)
                                        {
                                            totalresta = nombres.Length;
                                        }
                                        // The reply to this request is not checked.
                                        txBuffer = new byte[] { 0xff, 0xf0, 0x00, 0x03, 0x00, 0x01 };
                                        returnData = TryToSend(txBuffer, soquete);
                                        BioUpdateF.ShowInfoMessage("  Uploading files... " + (totalresta + 1 - nombres.Length) + " of " + totalresta);
                                        txBuffer = GetCommand(new byte[] { 0x00, 0x18 }, "  Uploading files... " + (totalresta - nombres.Length) + " of " + totalresta + "  ", new byte[1]);
                                        
                                        returnData = TryToSend(txBuffer, soquete);
                                        
                                        // Uploads the local file of that name. UploadFile returns
                                        // true only after the write, the read-back and the size
                                        // check all pass.
                                        if (UploadFile(path + "\\" + name, soquete))
                                        {
                                            // The cap keeps progress below 100: 40 plus 3 per file
                                            // exceeds 99 at the 20th file and is set to 98.
                                            progress = progress + 3;
                                            if (progress > 99) progress = 98;
                                            worker.ReportProgress(progress);
                                            Program.Logger("SUBIDO BIEN: " + name);
                                            Program.Logger("Envios hechos: " + contadorEnvios);
                                            // Reopens the list with mode byte 0x61, the mode
                                            // UploadFile uses for writing, to blank the name just
                                            // uploaded.
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x0a }, updtr, new byte[] { 00, 0x61 });
                                            returnData = TryToSend(txBuffer, soquete);
                                            //write lo actualizado en updtr y luego avanzar con el close y terminar.
                                            if (returnData[0] != 6)
                                            {
                                                return 74;
                                            }
                                            // This write handle replaces the earlier read handle
                                            // in fileHandle.
                                            fileHandle = new byte[] { returnData[1], returnData[2] };
                                            // Seeks the list to the name just uploaded; the offset
                                            // goes big-endian in four bytes after the handle.
                                            byte[] seek0 = new byte[] { 0x00, 0x00, (byte)(recRespLenght >> 24), (byte)(recRespLenght >> 16), (byte)(recRespLenght >> 8), (byte)recRespLenght };
                                            // Places the handle in the first two bytes, ahead of
                                            // the four offset bytes; an offset of 24 sends 00 00
                                            // 00 18 after the handle.
                                            Buffer.BlockCopy(fileHandle, 0, seek0, 0, fileHandle.Length);
                                            txBuffer = GetCommand(new byte[] { 0xfe, 0x4f },"",seek0);
                                            returnData = TryToSend(txBuffer, soquete);
                                            while (returnData[2] != 1 || returnData[0] != 6)
                                            {
                                                Program.Logger("Respuesta de seek de Updtr: [0]=" + returnData[0] + " [1]=" + returnData[1] + " [2]=" + returnData[2]);
                                                // Repeats the seek until it is acknowledged with
                                                // byte 2 equal to 1; more than 30 errors return 75.
                                                if (++contadorErrores > 30) return 75;
                                                returnData = TryToSend(txBuffer, soquete);
                                            }
                                            // Writes name.Length NUL bytes at that offset with
                                            // 0x00,0x10, the length in its last byte, the data
                                            // first and the handle last. The reply must echo the
                                            // count: FILEA.AF writes 8 NULs and expects 8 back,
                                            // else 75 is returned.
                                            byte[] relleno = new byte[name.Length];
                                            for (int g = 0; g < name.Length; g++)
                                            {
                                                relleno[g] = 0x00;
                                            }
                                            seek0 = new byte[relleno.Length + fileHandle.Length];
                                            Buffer.BlockCopy(relleno, 0, seek0, 0, relleno.Length);
                                            Buffer.BlockCopy(fileHandle, 0, seek0, relleno.Length, fileHandle.Length);
                                            // Convert.ToByte throws OverflowException for a name
                                            // longer than 255, and the handler below then returns
                                            // 76.
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x10, 0x00, Convert.ToByte(relleno.Length) }, "", seek0);
                                            
                                            returnData = TryToSend(txBuffer, soquete);
                                            if (returnData[0] != 6 || returnData[2] != name.Length)
                                            {
                                                Program.Logger("Respuesta de borrar bytes de Updtr: [0]=" + returnData[0] + " [1]=" + returnData[1] + " [2]=" + returnData[2]);
                                                return 75;
                                            }
                                            // Closing the write handle ends the change before the
                                            // next pass opens the list again.
                                            txBuffer = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                                            returnData = TryToSend(txBuffer, soquete);
                                        }
                                        else
                                        {
                                            // On failure, the partly written file is deleted on
                                            // the card and 76 is returned. The name stays in the
                                            // list unless UploadFile blanked it, so a later run
                                            // tries it again.
                                            Program.Logger("SUBIDO MAL: " + name);
                                            Program.Logger("Envios..." + contadorEnvios);
                                            txBuffer = GetCommand(new byte[] { 0x00, 0x03 }, name, new byte[1]);
                                            TryToSend(txBuffer, soquete);
                                            return 76;
                                        }

                                    }
                                } catch (Exception ex)
                                {
                                    // Any exception during the upload loop returns 76.
                                    Program.Logger("Exception: " + ex.Message);
                                    return 76;
                                }
                            }
                            // Reached after a finished upload, or when no update was needed.
                            soquete.Close();
                            Program.ConsoleDebug("Closing screen comunication\n");
                    }
                }
                catch (Exception ex)
                {
                    // Failures on the data connection outside the upload loop return 77.
                    Program.Logger("Exception: " + ex.Message);
                    soqueteScreen.Close();
                    soquete.Close();
                    return 77;
                }
                // Success path: the console connection is closed, the final message is shown, and
                // 0 is returned.
                Program.Logger("FIN");
                soqueteScreen.Close();
                BioUpdateF.ShowInfoMessage("Screen version updated");
                worker.ReportProgress(99);
                return 0; //todo bien :D
            } catch (Exception ex)
            {
                // Only failures outside the inner handlers reach here and return 70.
                Program.Logger("Exception: " + ex.Message);
                return 70;
            } finally {
                // Disposal errors are ignored, so they cannot replace the value being returned.
                try {
                    if (soqueteScreen != null) ((IDisposable)soqueteScreen).Dispose();
                } catch (Exception ex) {
                    
                }
                try {
                    if (soquete != null) ((IDisposable)soquete).Dispose();
                } catch (Exception ex) {
                    
                }
            }


        }

        /// <summary>
        /// Sends the request once, then polls up to five times. Before each poll it waits
        /// myWaitTime plus 10 ms per counted error, and it adds 50 ms after each empty poll.
        /// Example: waitTime 300 with two errors waits 320, 370, 420, 470 and 520 ms, about 2.1
        /// seconds at most.
        /// </summary>
        public byte[] TryToSend(byte[] bytesToSend, Socket soquete)
        {
            // Each call starts from the shared waitTime; only this local copy grows between polls.
            int myWaitTime = waitTime;
            contadorEnvios++;
            int o = 0;
            byte[] returnData = new byte[516];
            soquete.Send(bytesToSend);
            while (o < 5)
            {
                DateTime demoradorO = System.DateTime.Now;
                do
                {
                } while (demoradorO.AddMilliseconds(myWaitTime + (contadorErrores * 10)) > System.DateTime.Now);
                //::Tiempo acumulado ajustable por errores
                
                if (soquete.Available > 0)
                {
                    // A single Receive may hold only part of a reply. The rest stays in the socket
                    // for the next read, which is why some callers read again to complete names.
                    soquete.Receive(returnData);
                    break;
                    
                }
                o++;
                myWaitTime = myWaitTime + 50;
                //::para aumentar el tiempo en cada reintento
                
            }
            // The zero fill after the received bytes is what callers read when a reply is short or
            // missing. With no data at all, byte 0 is not 6 and callers treat the reply as a
            // failure.
            return returnData;
        }

        /// <summary>
        /// Opens the console at IP and sends Enter. When the reply holds the expected device prompt
        /// text, it sends "status" and returns the text between the first "FW:" and the next
        /// newline: "...FW:X\n..." gives "X". It returns "" for another device and "ERROR" for any
        /// exception, including a reply without "FW:".
        /// </summary>
        public string GetFirmVersion(string IP)
        {
            // Also changes the wait of later TryToSend calls on this instance.
            waitTime = 300;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(IP), 23));
                byte[] bytesToSend = new byte[1];
                bytesToSend[0] = 13;// comando para saber si es una incubadora FRT
                byte[] bytesReceived = TryToSend(bytesToSend, soquete);
                // The whole 516-byte buffer is decoded, so NUL padding follows the text; Contains
                // still matches.
                String resp = Encoding.UTF8.GetString(bytesReceived);
                if(resp.Contains("IC1020FRT") == true)
                {
                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("status \r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);
                    resp = resp.Split(new string[] { "FW:" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "\n" }, StringSplitOptions.None)[0];
                }
                else
                {
                    resp = "";
                }
                
                soquete.Close();
                return resp;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception :" + ex.Message);
                return "ERROR";
            } finally {
                try {
                    if (soquete != null) ((IDisposable)soquete).Dispose();
                } catch (Exception ex) {
                    
                }
            }
                
        }

        /// <summary>
        /// Copies a local file to the card under its bare name and verifies it. A file already
        /// present is deleted; the file is then written in 512-byte chunks plus a shorter tail,
        /// closed, read back chunk by chunk and compared, and its size on the card is checked
        /// against the local length. It returns true only when all of this succeeds. When the local
        /// file is missing, its name is blanked in UPDTR.DAT and false is returned. fileHandle is
        /// overwritten.
        /// </summary>
        public bool UploadFile(String filePath, Socket soquete)
        {
            try
            {
                
                using (FileStream fStream = File.Open(filePath, FileMode.Open))
                {
                    // The part after the last backslash is the name used on the card.
                    String path = filePath.Split(new string[] { "\\" }, StringSplitOptions.None)[filePath.Split(new string[] { "\\" }, StringSplitOptions.None).Length - 1];
                    try
                    {
                        bool mal = false;
                        byte[] sendFlag = GetCommand(new byte[] { 0x00, 0x05 }, path, new byte[1]);
                        byte[] returnData;
                        // Up to three presence checks. The first reply with byte 2 equal to 1
                        // marks the file present; otherwise it is taken as absent.
                        for (int j= 0;j<3;j++)
                        {
                            returnData = TryToSend(sendFlag, soquete);
                            if (returnData[2] == 1 && returnData[0] == 6)
                            {
                                //fila abierta
                                mal = true;
                                break;
                            }
                        }
                        // A file already present is deleted before writing; a failed delete
                        // returns false.
                        if (mal)
                        {
                            Program.Logger(path + " MAL SUBIDO, BORRANDO...");
                            sendFlag = GetCommand(new byte[] { 0x00, 0x03 }, path, new byte[1]);
                            returnData = TryToSend(sendFlag, soquete);
                            if (returnData[0] != 6)
                            {
                                Program.Logger("Error al borrar");
                                return false;
                            }
                            Program.Logger("Borrado exitosamente");
                        }
                        else
                        {
                            Program.Logger("SUBIENDO " + path);
                        }
                        byte[] sendData = new byte[512];

                        // Opens the card file with mode byte 0x61; the handle from reply bytes 1
                        // and 2 is appended to each write.
                        sendFlag = GetCommand(new byte[] { 0x00, 0x0a }, path, new byte[] { 00, 0x61 });
                        returnData = TryToSend(sendFlag, soquete);
                        if (returnData[0] != 6)
                        {
                            Program.Logger("Error al crear");
                            return false;
                        }
                        fileHandle = new byte[] { returnData[1], returnData[2] };
                        // Each full chunk is sent as 0x00,0x10,0x02,0x00 followed by 512 data
                        // bytes and the handle. The reply must echo 0x02,0x00 after the
                        // acknowledgement.
                        while (fStream.Length - fStream.Position >= 512)
                        {
                            int k = 0;
                            bool xd = true;
                            fStream.Read(sendData, 0, 512);
                            // Data first and handle last: 512 + 2 bytes follow the four opcode
                            // bytes, 518 bytes in all.
                            byte[] data = new byte[sendData.Length + fileHandle.Length];
                            System.Buffer.BlockCopy(sendData, 0, data, 0, sendData.Length);
                            System.Buffer.BlockCopy(fileHandle, 0, data, sendData.Length, fileHandle.Length);
                            byte[] dataSend = GetCommand(new byte[] { 0x00, 0x10, 0x02, 0x00 },"", data);

                            // Up to six tries per chunk; each failure seeks the card file back to
                            // the chunk's start and resends it.
                            while (k < 6 & xd)
                            {

                                {
                                    returnData = TryToSend(dataSend, soquete);
                                    if (returnData[0] != 6 || returnData[1] != 02 || returnData[2] != 00)
                                    {
                                        contadorErrores++;
                                        Program.Logger("Error al enviar paquete " + ((fStream.Position / 512)) + ".. reenviando.");
                                        k++;
                                        //Seek0
                                        string seek = (fStream.Position - 512).ToString("X8");
                                        // The chunk's start offset goes as eight hex digits split
                                        // into four big-endian bytes. After the third chunk the
                                        // position is 1536, so the chunk starts at 1024, and
                                        // "00000400" gives 00 00 04 00.
                                        byte[] seekv = new byte[4] { Convert.ToByte(seek.Substring(0, 2), 16), Convert.ToByte(seek.Substring(2, 2), 16), Convert.ToByte(seek.Substring(4, 2), 16), Convert.ToByte(seek.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fileHandle[0], fileHandle[1], seekv[0], seekv[1], seekv[2], seekv[3] };
                                        // Offset 0 uses 0xfe,0x41 with only the handle instead of
                                        // a seek to 0.
                                        if (seek == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        // The seek is repeated until acknowledged, each try
                                        // counted as an error; past 30 errors the upload fails.
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                    }
                                    else
                                    {
                                        xd = false;
                                        // A good chunk lowers the error count by one, which
                                        // shortens TryToSend waits again.
                                        if (contadorErrores > 0) contadorErrores--;
                                    }

                                }
                            }
                        }
                        // The tail is shorter than 512 bytes; a file whose length is an exact
                        // multiple of 512 has no tail.
                        sendData = new byte[fStream.Length - fStream.Position];
                        if (sendData.Length != 0)
                        {
                            int k = 0;
                            bool xd = true;
                            fStream.Read(sendData, 0, sendData.Length);
                            byte[] data = new byte[sendData.Length + fileHandle.Length];
                            System.Buffer.BlockCopy(sendData, 0, data, 0, sendData.Length);
                            System.Buffer.BlockCopy(fileHandle, 0, data, sendData.Length, fileHandle.Length);
                            // The tail length goes in two bytes taken from four hex digits. A tail
                            // of 300 gives "012C", so i is 0x01 and y is 0x2C, and the reply must
                            // echo both.
                            string correct = sendData.Length.ToString("X4");
                            byte y = Convert.ToByte(correct.Substring(2), 16);
                            byte i = Convert.ToByte(correct.Substring(0, 2), 16);
                            byte[] dataSend = GetCommand(new byte[] { 0x00, 0x10, i,y }, "", data);

                            while (k < 6 & xd)
                            {

                                {
                                    returnData = TryToSend(dataSend, soquete);
                                    if (returnData[0] != 6 || returnData[1] != i || returnData[2] != y)
                                    {
                                        contadorErrores++;
                                        Program.Logger("Error al enviar paquete " + ((fStream.Position / 512)) + ".. reenviando.");
                                        k++;
                                        //Seek0
                                        correct = (fStream.Position - sendData.Length).ToString("X8");
                                        // The tail starts at the stream position minus its length,
                                        // which gives the seek offset.
                                        byte[] correctv = new byte[4] { Convert.ToByte(correct.Substring(0, 2), 16), Convert.ToByte(correct.Substring(2, 2), 16), Convert.ToByte(correct.Substring(4, 2), 16), Convert.ToByte(correct.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fileHandle[0], fileHandle[1], correctv[0], correctv[1], correctv[2], correctv[3] };
                                        if (correct == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                    }
                                    else
                                    {
                                        xd = false;
                                        if (contadorErrores > 0) contadorErrores--;
                                    }

                                }
                            }
                        }
                        // The close must return byte 2 equal to 1, else false.
                        sendFlag = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                        returnData = TryToSend(sendFlag, soquete);
                        if (returnData[2] != 1)
                        {
                            Program.Logger("Error al cerrar");
                            return false;
                        }
                        
                        Program.Logger("Comenzando lectura y comprobacion de " + path);
                        // Reopens the file with mode byte 0x72 to read it back; fh holds this read
                        // handle, separate from the write handle.
                        sendFlag = GetCommand(new byte[] { 0x00, 0x0a }, path, new byte[] { 00, 0x72 });
                        returnData = TryToSend(sendFlag, soquete);
                        if (returnData[0] != 6)
                        {
                            Program.Logger("Error al empezar lectura");
                            return false;
                        }
                        // fh is the read handle; fileHandle still holds the write handle that was
                        // just closed.
                        byte[] fh = new byte[] { returnData[1], returnData[2] };
                        sendData = new byte[512];
                        // Rewinds the local file so each chunk read back is compared with the same
                        // local bytes.
                        fStream.Position = 0;
                        bool xdd = true;
                        byte[] response = new byte[512];
                        while (fStream.Length - fStream.Position >= 512)
                        {
                            // More than 30 errors reset the count and end the upload with false.
                            if (contadorErrores > 30)
                            {
                                Program.Logger("Excesos de errores, reiniciando...");
                                contadorErrores = 0;
                                return false;
                            }
                            int k = 0;
                            bool xd = true;
                            fStream.Read(sendData, 0, 512);
                            // Each read asks for 512 bytes. The request carries no offset, so the
                            // card's read position decides which chunk comes back.
                            byte[] sendFlag1 = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", new byte[] { fh[0], fh[1] });


                            while (k < 6 & xd)
                            {
                                xdd = true;
                                response = new byte[512];
                                {
                                    returnData = TryToSend(sendFlag1, soquete);
                                    // Reply bytes 3 to 514 are the 512 data bytes compared with
                                    // the local chunk.
                                    System.Buffer.BlockCopy(returnData, 3, response, 0, returnData.Length - 4);

                                    for (int h = 0; h < response.Length; h++)
                                    {
                                        if (response[h] != sendData[h])
                                        {
                                            xdd = false;
                                            break;
                                        }
                                    }
                                    // On a mismatch, the read handle is sought back to the chunk's
                                    // start so the next read returns the same chunk.
                                    if (xdd == false)
                                    {
                                        contadorErrores++;
                                        Program.Logger("Error al comprobar paquete " + ((fStream.Position / 512)) + "/" + ((fStream.Length / 512)) + ".. releyendo.");
                                        k++;
                                        //Seek0
                                        string seek = (fStream.Position - 512).ToString("X8");
                                        byte[] seekv = new byte[4] { Convert.ToByte(seek.Substring(0, 2), 16), Convert.ToByte(seek.Substring(2, 2), 16), Convert.ToByte(seek.Substring(4, 2), 16), Convert.ToByte(seek.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fh[0], fh[1],seekv[0], seekv[1], seekv[2], seekv[3] };
                                        if (seek == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fh[0], fh[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                    }
                                    else
                                    {
                                        xd = false;
                                        if (contadorErrores > 0) contadorErrores--;
                                    }
                                    // After the fifth mismatch the chunk is rewritten: a new write
                                    // handle is opened (with one retry), sought to the chunk's
                                    // start, the chunk is written and checked, and the handle is
                                    // closed. k goes back to 0. Because the read handle was
                                    // already sought back, the next read returns the rewritten
                                    // bytes.
                                    if (k == 5)
                                    {
                                        contadorErrores++;
                                        Program.Logger("Paquete mal escrito, reescribiendo...");
                                        //Write
                                        sendFlag = GetCommand(new byte[] { 0x00, 0x0a }, path, new byte[] { 00, 0x61 });
                                        returnData = TryToSend(sendFlag, soquete);
                                        if (returnData[0] != 6)
                                        {
                                            Program.Logger("Error de abrir modo escritura. ");
                                            returnData = TryToSend(sendFlag, soquete);
                                            if (returnData[0] != 6)
                                            {
                                                return false;
                                            }
                                        }
                                        byte[] fh2 = new byte[] { returnData[1], returnData[2] };
                                        string seek = (fStream.Position - 512).ToString("X8");
                                        byte[] seekv = new byte[4] { Convert.ToByte(seek.Substring(0, 2), 16), Convert.ToByte(seek.Substring(2, 2), 16), Convert.ToByte(seek.Substring(4, 2), 16), Convert.ToByte(seek.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fh2[0], fh2[1], seekv[0], seekv[1], seekv[2], seekv[3] };
                                        if (seek == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fh2[0], fh2[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                        Program.Logger("DEBUG WRITE: FilePos: " + (fStream.Position - 512) + " Hexvalue: " + seek);
                                        byte[] data = new byte[sendData.Length + fh2.Length];
                                        System.Buffer.BlockCopy(sendData, 0, data, 0, sendData.Length);
                                        System.Buffer.BlockCopy(fh2, 0, data, sendData.Length, fh2.Length);
                                        byte[] dataSend = GetCommand(new byte[] { 0x00, 0x10, 0x02, 0x00 }, "", data);
                                        returnData = TryToSend(dataSend, soquete);
                                        if (returnData[0] != 6 || returnData[1] != 02 || returnData[2] != 00)
                                        {
                                            Program.Logger("Error del write: [0]=" + returnData[0] + " [1]=" + returnData[1] + " [2]=" + returnData[2]);
                                            return false;
                                        }
                                        sendFlag = GetCommand(new byte[] { 0xfe, 0x51 }, "", fh2);
                                        returnData = TryToSend(sendFlag, soquete);
                                        k = 0;
                                    }
                                }
                            }
                        }
                        // The same read-back and rewrite steps apply to the tail, with its length
                        // bytes i and y in the read request.
                        sendData = new byte[fStream.Length - fStream.Position];
                        if (sendData.Length != 0)
                        {
                            int k = 0;
                            bool xd = true;
                            fStream.Read(sendData, 0, sendData.Length);
                            string correct = sendData.Length.ToString("X4");
                            byte y = Convert.ToByte(correct.Substring(2), 16);
                            byte i = Convert.ToByte(correct.Substring(0,2),16);
                            byte[] sendFlag2 = GetCommand(new byte[] { 0x00, 0x0c, i, y }, "", new byte[] { fh[0], fh[1] });


                            while (k < 6 & xd)
                            {

                                {
                                    xdd = true;

                                    response = new byte[sendData.Length];
                                    returnData = TryToSend(sendFlag2, soquete);

                                    // Compares only the tail's length of reply data.
                                    System.Buffer.BlockCopy(returnData, 3, response, 0, sendData.Length);
                                    for (int h = 0; h < sendData.Length; h++)
                                    {
                                        if (response[h] != sendData[h])
                                        {
                                            xdd = false;
                                            break;
                                        }
                                    }
                                    if (xdd == false)
                                    {
                                        contadorErrores++;
                                        Program.Logger("Error al comprobar paquete " + ((fStream.Position / 512)) + "/" + ((fStream.Length / 512)) + ".. releyendo.");
                                        k++;
                                        //Seek0
                                        correct = (fStream.Position - sendData.Length).ToString("X8");
                                        byte[] correctv = new byte[4] { Convert.ToByte(correct.Substring(0, 2), 16), Convert.ToByte(correct.Substring(2, 2), 16), Convert.ToByte(correct.Substring(4, 2), 16), Convert.ToByte(correct.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fh[0], fh[1], correctv[0], correctv[1], correctv[2], correctv[3] };
                                        if (correct == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fh[0], fh[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                        Program.Logger("DEBUG WRITE: FilePos: " + (fStream.Position - 512) + " Hexvalue: " + correct);
                                    }
                                    else
                                    {
                                        xd = false;
                                        if (contadorErrores > 0) contadorErrores--;
                                    }
                                    if (k == 5)
                                    {
                                        Program.Logger("Paquete mal escrito, reescribiendo...");
                                        sendFlag = GetCommand(new byte[] { 0x00, 0x0a }, path, new byte[] { 00, 0x61 });
                                        returnData = TryToSend(sendFlag, soquete);
                                        if (returnData[0] != 6)
                                        {
                                            Program.Logger("Error de abrir modo escritura. ");
                                            returnData = TryToSend(sendFlag, soquete);
                                            if (returnData[0] != 6)
                                            {
                                                return false;
                                            }
                                        }
                                        byte[] fh2 = new byte[] { returnData[1], returnData[2] };
                                        correct = (fStream.Position - sendData.Length).ToString("X8");
                                        byte[] correctv = new byte[4] { Convert.ToByte(correct.Substring(0, 2), 16), Convert.ToByte(correct.Substring(2, 2), 16), Convert.ToByte(correct.Substring(4, 2), 16), Convert.ToByte(correct.Substring(6, 2), 16) };
                                        byte[] seek0 = new byte[] { fh2[0], fh2[1], correctv[0], correctv[1], correctv[2], correctv[3] };
                                        if (correct == "00000000")
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fh2[0], fh2[1] });
                                        }
                                        else
                                        {
                                            sendFlag = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                                        }
                                        returnData = TryToSend(sendFlag, soquete);
                                        while (returnData[2] != 1 || returnData[0] != 6)
                                        {
                                            Program.Logger("Error del seek: [0]=" + returnData[0] + " [2]=" + returnData[2]);
                                            if (++contadorErrores > 30) return false;
                                            returnData = TryToSend(sendFlag, soquete);
                                        }
                                        byte[] data = new byte[sendData.Length + fh2.Length];
                                        System.Buffer.BlockCopy(sendData, 0, data, 0, sendData.Length);
                                        System.Buffer.BlockCopy(fh2, 0, data, sendData.Length, fh2.Length);
                                        byte[] dataSend = GetCommand(new byte[] { 0x00, 0x10, i, y }, "", data);
                                        returnData = TryToSend(dataSend, soquete);
                                        if (returnData[0] != 6 || returnData[1] != i || returnData[2] != y)
                                        {
                                            Program.Logger("Error del write: [0]=" + returnData[0] + " [1]=" + returnData[1] + " [2]=" + returnData[2]);
                                            return false;
                                        }
                                        sendFlag = GetCommand(new byte[] { 0xfe, 0x51 }, "", fh2);
                                        returnData = TryToSend(sendFlag, soquete);
                                        k = 0;
                                    }
                                }
                            }
                        }

                        // Sends 0x00,0x0e with the read handle. A reply with byte 0 equal to 6 and
                        // byte 2 equal to 1 carries the card file's size in bytes 3 to 6. A size
                        // that differs from the local length closes the handle and returns false;
                        // any other reply skips the check.
                        sendFlag = GetCommand(new byte[] { 0x00, 0x0e }, "", fh);
                        returnData = TryToSend(sendFlag, soquete);
                        if (returnData[0] == 6 && returnData[2] == 1)
                        {
                            // Shifts combine the four bytes big-endian, so 00 00 04 2C is 1068.
                            int filelenght = ((returnData[3] << 8 | returnData[4]) << 8 | returnData[5]) << 8 | returnData[6];
                            if (fStream.Length != filelenght)
                            {
                                Program.Logger("Las longitudes de archivos no coinciden");
                                Program.Logger("fStream.Length: " + fStream.Length + " vs Filelength: " + filelenght);
                                sendFlag = GetCommand(new byte[] { 0xfe, 0x51 }, "", fh);
                                returnData = TryToSend(sendFlag, soquete);
                                return false;
                            }
                        }

                        // Closes the read handle; this is the only place that returns true.
                        sendFlag = GetCommand(new byte[] { 0xfe, 0x51 }, "", fh);
                        returnData = TryToSend(sendFlag, soquete);
                        return true;

                    }
                    catch (Exception ex)
                    {
                        // Other exceptions during the transfer return false; the using block
                        // closes the local file.
                        Program.Logger("Exception: " + ex.Message);
                    }
                    return false;
                }
            }
            catch (FileNotFoundException ex)
            {
                // Reached when the local file is missing. The list is read, opened for writing,
                // and sought to the position after its last NUL; then as many NUL bytes as the
                // missing file's name has characters are written there, so UpdateScreen takes the
                // next name on its next pass. This path returns false in every case.
                Program.Logger("Exception: " + ex.Message);
                //checkea que la SD no está ok
                byte[] res = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x72 });
                byte[] resr = TryToSend(res, soquete);
                fileHandle = new byte[] { resr[1], resr[2] };
                res = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
                resr = TryToSend(res, soquete);
                String resrstring = Encoding.UTF8.GetString(resr).Substring(3);
                resrstring = resrstring.TrimEnd('\0');
                Program.Logger(resrstring);
                res = GetCommand(new byte[] { 0x00, 0x0a }, "UPDTR.DAT", new byte[] { 00, 0x61 });
                resr = TryToSend(res, soquete);
                if (resr[0] != 6)
                {
                    return false;
                }
                fileHandle = new byte[] { resr[1], resr[2] };
                // The position right after the last NUL in the first 512 bytes read is the start
                // of the first name not yet blanked: eight NULs before FILEB.GCI give 8. Unlike
                // UpdateScreen, no earlier read offset is added.
                int recRespLenght = (resrstring.LastIndexOf('\0') + 1);
                if (recRespLenght == -1)
                {
                    recRespLenght = 0;
                }
                // Same eight-hex-digit offset encoding as in the upload.
                string seek = recRespLenght.ToString("X8");
                byte[] seekv = new byte[4] { Convert.ToByte(seek.Substring(0, 2), 16), Convert.ToByte(seek.Substring(2, 2), 16), Convert.ToByte(seek.Substring(4, 2), 16), Convert.ToByte(seek.Substring(6, 2), 16) };
                byte[] seek0 = new byte[] { fileHandle[0], fileHandle[1], seekv[0], seekv[1], seekv[2], seekv[3] };
                // Offset 0 uses 0xfe,0x41 instead of a seek, as in the upload.
                if (seek == "00000000")
                {
                    res = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                }
                else
                {
                    res = GetCommand(new byte[] { 0xfe, 0x4f }, "", seek0);
                }
                resr = TryToSend(res, soquete);
                if (resr[2] != 1)
                {
                        Program.Logger("Error al hacer seek al updtr");
                    return false;
                }
                String fileName = filePath.Split(new string[] { "\\" }, StringSplitOptions.None)[filePath.Split(new string[] { "\\" }, StringSplitOptions.None).Length - 1];
                byte[] relleno = new byte[fileName.Length];
                for (int i = 0; i < fileName.Length - 1; i++)
                {
                    relleno[i] = 0x00;
                }
                seek0 = new byte[relleno.Length + fileHandle.Length];
                Buffer.BlockCopy(relleno, 0, seek0, 0, relleno.Length);
                Buffer.BlockCopy(fileHandle, 0, seek0, relleno.Length, fileHandle.Length);
                res = GetCommand(new byte[] { 0x00, 0x10, 0x00, Convert.ToByte(relleno.Length) }, "", seek0);
                resr = TryToSend(res, soquete);
                // A reply byte 2 of 0, or no acknowledgement, returns false before closing.
                if (resr[2] == 0 || resr[0] != 6)
                {
                    Program.Logger("Error al intentar corregir el updtr");
                    return false;
                }
                res = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                resr = TryToSend(res, soquete);
                return false;
            }
        }

        /// <summary>
        /// Writes UPDTR.DAT from the files in the first extracted subdirectory. It opens the list,
        /// appends each file name with its length in one byte, adds a '#' terminator and closes it;
        /// two files FILEA.AF and FILEB.GCI give FILEA.AFFILEB.GCI#. It then reopens the list for
        /// reading, reads its first 512 bytes and returns that read handle, which also stays in
        /// fileHandle. No reply is checked.
        /// </summary>
        private byte[] RellenoUpdtr(Socket soquete)
        {
            Program.Logger("Rellenando updtr");
            string[] filesToUpdtrFormat = System.IO.Directory.GetFiles(System.IO.Directory.GetDirectories(Path.GetTempPath() + "extract")[0]);
            for (int i = 0; i < filesToUpdtrFormat.Length; i++)
            {
                filesToUpdtrFormat[i] = Path.GetFileName(filesToUpdtrFormat[i]);
            }
            String updtr = "UPDTR.DAT";
            // Mode byte 0x61, as used for writing in UploadFile.
            byte[] sendCom = GetCommand(new byte[] { 0x00, 0x0a }, updtr, new byte[] { 00, 0x61 });
            byte[] returnData = TryToSend(sendCom, soquete);
            if (BioUpdateF.developMode)
            {
                Program.Logger("Archivo creado");
            }
            fileHandle = new byte[] { returnData[1], returnData[2] };
            for (int i = 0; i < filesToUpdtrFormat.Length; i++)
            {
                // Name bytes go first and the handle last, as in the other writes.
                sendCom = GetCommand(new byte[] { 0x00, 0x10, 0x00, (byte)filesToUpdtrFormat[i].Length }, filesToUpdtrFormat[i], fileHandle);
                returnData = TryToSend(sendCom, soquete);
            }
            if (BioUpdateF.developMode)
            {
                Program.Logger("Rellenado");
            }
            // '#' marks the end of the list; UpdateScreen finishes when it is the first non-NUL
            // character.
            sendCom = GetCommand(new byte[] { 0x00, 0x10, 0x00, 0x01 }, "#", fileHandle);
            returnData = TryToSend(sendCom, soquete);
            sendCom = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
            returnData = TryToSend(sendCom, soquete);
            if (BioUpdateF.developMode)
            {
                Program.Logger("Cerrado");
            }
            // Reopens the list with mode byte 0x72 and reads 512 bytes; the handle returned is
            // this read handle.
            sendCom = GetCommand(new byte[] { 0x00, 0x0a }, updtr, new byte[] { 00, 0x72 });
            returnData = TryToSend(sendCom, soquete);
            fileHandle = new byte[] { returnData[1], returnData[2] };
            sendCom = GetCommand(new byte[] { 0x00, 0x0c, 0x02, 0x00 }, "", fileHandle);
            returnData = TryToSend(sendCom, soquete);
            String recResp = Encoding.UTF8.GetString(returnData).Substring(3);
            if (BioUpdateF.developMode)
            {
                Program.Logger("Finalizado rellenado");
            }
            return fileHandle;

        }

        /// <summary>
        /// Runs the same clean, download, rename and extract steps as UpdateScreen, without its
        /// longer waits, and returns true when extraction produced at least one subdirectory. The
        /// DownloadFirm result is not checked, so a missing decry.dat makes File.Move throw to the
        /// caller.
        /// </summary>
        private bool DownloadAndUnzip()
        {
            Program.Logger("Borrando archivos viejos (si existen)...");
            string directorioTemporal = Path.GetTempPath() + "extract";
            if (Directory.Exists(directorioTemporal))
            {
                Directory.Delete(directorioTemporal, true);
            }
            if (File.Exists(Path.GetTempPath() + "decry.zip"))
            {
                File.Delete(Path.GetTempPath() + "decry.zip");
            }
            if (File.Exists(Path.GetTempPath() + "decry.dat"))
            {
                File.Delete(Path.GetTempPath() + "decry.dat");
            }
            Thread.Sleep(500);
            Program.Logger("Descargando archivos pantalla...");


            String firm = "firmwarepantalla.dat";
            if (BioUpdateF.oemMode == Oem.Asp) firm = "firmwareASPpantalla.dat";
            DownloadFirm(firm);
            Program.Logger("Extrayendo.");
            File.Move(Path.GetTempPath() + "decry.dat", Path.GetTempPath() + "decry.zip");
            var zip = new ZipFile(Path.GetTempPath() + "decry.zip");
            ExtractIntoFolder(zip, directorioTemporal);

            String[] subdirectories = System.IO.Directory.GetDirectories(directorioTemporal);
            if (subdirectories.Length != 0)

            {
                Program.Logger("Extraccion OK");
                return true;
            }
            else
            {
                Program.Logger("Extraccion Fallida");
                return false;
            }

        }

        /// <summary>
        /// Resolves the full path of each entry under baseDir and throws IOException before
        /// anything is written if any path lies outside it; only then does ExtractAll run. root
        /// ends with a separator so that a sibling such as extract2 does not pass the prefix test,
        /// and the comparison ignores case. An entry named ../x resolves beside the folder and
        /// throws.
        /// </summary>
        private static void ExtractIntoFolder(ZipFile zip, string baseDir)
        {
            // GetFullPath resolves .. segments, so the prefix test below sees the real target.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipEntry entry in zip)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FileName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Entrada de zip fuera del directorio de extracción: " + entry.FileName);
                }
            }
            // ExtractAll runs on baseDir only after every entry has passed the check.
            zip.ExtractAll(baseDir);
        }

        /// <summary>
        /// Concatenates the opcode bytes, one byte per character of the text, and the trailing
        /// bytes. Each character contributes the first byte of its UTF-8 form, so ASCII text maps
        /// one to one. Example: {0x00,0x03}, "A.B" and a one-byte zero array give 00 03 41 2E 42
        /// 00; callers passing new byte[1] add that single zero after the text.
        /// </summary>
        private byte[] GetCommand(byte[] comando, string parametro, byte[] parametroByte)
        {

            int i = 0;
            // Sized from the text's character count, which matches the one byte written per
            // character.
            byte[] toReturn = new byte[comando.Length + parametro.Length + parametroByte.Length];
            for (int m = 0; m < comando.Length; m++)
            {
                toReturn[i] = comando[m];
                i++;
            }
            for (int m = 0; m < parametro.Length; m++)
            {
                toReturn[i] = System.Text.Encoding.UTF8.GetBytes(parametro.Substring(m, 1))[0];
                i++;
            }
            for (int m = 0; m < parametroByte.Length; m++)
            {
                toReturn[i] = parametroByte[m];
                i++;
            }
            return toReturn;
        }

        /// <summary>
        /// Writes serial, lot and MAC through the console at RemoteIP. After the prompt it sends
        /// the password line, then serial, lot and the MAC twice, the second time as confirmation,
        /// and checks each single TryToSend reply for its expected text. It returns 3 on success, 1
        /// for a password error or any exception, 7 for serial, 6 for lot, 4 when the MAC is
        /// already set, 5 when the MAC is not accepted, and 10 when the prompt is missing.
        /// </summary>
        public int ConfigMode(String lote, String serie, String newMAC = "")
        {
            waitTime = 300;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(RemoteIP), 23));
                byte[] bytesToSend = new byte[1];
                bytesToSend[0] = 13;// comando para saber si es una incubadora FRT
                byte[] bytesReceived = TryToSend(bytesToSend, soquete);
                String resp = Encoding.UTF8.GetString(bytesReceived);
                // Needs the full prompt text with " >", while GetFirmVersion and Calib accept the
                // name alone.
                if (resp.Contains("IC1020FRT >") == true)
                {
                    // The reply to the password line must contain PASS OK, else 1 is returned.
                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("pass:development" + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);
                    if (resp.Contains("PASS OK") == false)
                    {

                        Program.Logger("Password Error");
                        soquete.Close();
                        return 1;
                    }

                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("serial:" + serie + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);
                    if (resp.Contains("Serial Number") == false)
                    {

                        Program.Logger("Serial Error");
                        soquete.Close();
                        return 7;
                    }

                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("lot:" + lote + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);
                    if (resp.Contains("Lot Number") == false)
                    {

                        Program.Logger("Lote Error");
                        soquete.Close();
                        return 6;
                    }

                    // The first MAC line must ask for confirmation; an "already configured" reply
                    // returns 4 before that check.
                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("MAC:" + newMAC + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);

                    if (resp.Contains("MAC Address already configured") == true)
                    {
                        Program.Logger("MAC Already configured");
                        soquete.Close();
                        return 4;
                    }
                    if (resp.Contains("Please Confirm the MAC Address") == false)
                    {
                        Program.Logger("MAC Error");
                        Program.Logger(resp);
                        soquete.Close();
                        return 5;
                    }

                    // The same MAC sent again confirms it; the reply must show the new address,
                    // else 5.
                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("MAC:" + newMAC + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);

                    if (resp.Contains("New MAC Address:") == false)
                    {
                        Program.Logger("MAC Error");
                        Program.Logger(resp);
                        soquete.Close();
                        return 5;
                    }
                    soquete.Close();
                    return 3;
                }
                else
                {
                    resp = "";
                    soquete.Close();
                    return 10;
                }
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try {
                    soquete.Close();
                } catch (Exception ex2)
                {
                    
                }
                
                return 1;

            }
        }

        /// <summary>
        /// After the prompt and the password line, sends a verification command with temp, then
        /// collects console output for up to four one-second busy-waits, stopping early when the
        /// prompt returns. It returns the collected text, "TIMEOUT PW", "TIMEOUT PROMPT" or
        /// "ERROR".
        /// </summary>
        public String Calib(String temp)
        {
            waitTime = 400;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(RemoteIP), 23));
                byte[] bytesToSend = new byte[1];
                bytesToSend[0] = 13;// comando para saber si es una incubadora FRT
                byte[] bytesReceived = TryToSend(bytesToSend, soquete);
                String resp = Encoding.UTF8.GetString(bytesReceived);
                if (resp.Contains("IC1020FRT") == true)
                {
                    bytesReceived = TryToSend(Encoding.UTF8.GetBytes("pass:development" + "\r"), soquete);
                    resp = Encoding.UTF8.GetString(bytesReceived);
                    if (resp.Contains("PASS OK") == false)
                    {

                        Program.Logger("Pass Error");
                        soquete.Close();
                        return "TIMEOUT PW";
                    }
                    int i = 0;
                    resp = "";
                    // Sent directly rather than through TryToSend, so the reply can be collected
                    // over several seconds below.
                    soquete.Send(Encoding.UTF8.GetBytes("verif:" + temp + "\r"));

                    int counter = 0;
                    resp = "";
                    for (; i < 4; i++)
                    {
                        bytesReceived = new byte[516];
                        DateTime demoradorO = System.DateTime.Now;
                        do
                        {
                        } while (demoradorO.AddMilliseconds(1000) > System.DateTime.Now);
                        if (soquete.Available > 0)
                        {
                            // Decodes only the bytes this Receive returned, so buffer padding does
                            // not enter the text.
                            resp += Encoding.UTF8.GetString(bytesReceived, 0, soquete.Receive(bytesReceived));
                            counter += resp.Length;
                        }
                        // The prompt showing again marks the end of the command's output.
                        if (resp.Contains("IC1020FRT >") == true)
                        {
                            break;
                        }
                    }
                    Program.Logger(counter + " bytes recibidos (contando desde el string)");
                    

                    soquete.Close();
                    return resp;
                }
                else
                {
                    resp = "";
                    soquete.Close();
                    return "TIMEOUT PROMPT";
                }
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try {
                    soquete.Close();
                } catch (Exception)
                {
                }
                return "ERROR";
            }
        }

        /// <summary>
        /// Logs and returns false; UpdateFirmSub calls it unless wipeOutSD is set.
        /// </summary>
        public bool IsUpdateNecessary()
        {
            Program.Logger("POR AHORA NO ACTUALIZO PANTALLA");
            return false;
        }

        /// <summary>
        /// Returns verString, which UpdateFirmSub sets to the local file path in develop mode.
        /// </summary>
        public String GetNewFirmVer()
        {
            return verString; //seteada por descarga dat
        }

        /// <summary>
        /// Sends the LED calibration command and collects output in two-second busy-waits. A wait
        /// that brings data does not count, because i is decremented, so the loop ends after four
        /// empty waits unless the prompt appears first. It returns "TIMEOUT PROMPT" when the first
        /// reply lacks the device name, and "ERROR" on any exception.
        /// </summary>
        public String LedCalib()
        {
            waitTime = 400;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(RemoteIP), 23));
                byte[] bytesToSend = new byte[1];
                bytesToSend[0] = 13;
                byte[] bytesReceived = TryToSend(bytesToSend, soquete);
                String resp = Encoding.UTF8.GetString(bytesReceived);
                if (resp.Contains("IC1020FRT") == true)
                {
                    int i = 0;
                    resp = "";
                    soquete.Send(Encoding.UTF8.GetBytes("led calib \r"));
                    int counter = 0;
                    for (; i < 4; i++)
                    {
                        bytesReceived = new byte[516];
                        DateTime demoradorO = System.DateTime.Now;
                        do
                        {
                        } while (demoradorO.AddSeconds(2) > System.DateTime.Now);
                        
                        if (soquete.Available > 0)
                        {
                            i--;
                            soquete.Receive(bytesReceived);
                            // Each piece is decoded from the whole 516-byte buffer, padding
                            // included, so with single-byte text each piece adds 516 characters.
                            resp += Encoding.UTF8.GetString(bytesReceived);
                            counter += resp.Length;
                        }
                        if (resp.Contains("IC1020FRT >") == true)
                        {
                            break;
                        }
                    }
                    Program.Logger(counter + " bytes recibidos (contando desde el string)");
                    soquete.Close();
                    // Trims NULs at both ends and drops the first 516 characters, which is the
                    // first piece. A shorter text makes Substring throw, and the method returns
                    // "ERROR".
                    resp = resp.Trim('\0').Substring(516);
                    return resp;
                }
                else
                {
                    resp = "";
                    soquete.Close();
                    return "TIMEOUT PROMPT";
                }
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try {
                    soquete.Close();
                } catch (Exception)
                {
                }
                return "ERROR";
            }
        }
    }
}
