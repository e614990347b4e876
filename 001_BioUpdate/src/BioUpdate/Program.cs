/*
 * Runs a Windows Forms firmware update tool. Main creates a daily log file and refuses to start
 * while certain processes run or while another instance holds the named mutex. It then sets up the
 * main form from command-line switches, and either demands a login (productive and develop modes)
 * or checks online for a newer tool version. A WinForms timer then asks a local finder service
 * over TCP every 1.5 s for its device list, and Connect syncs the form's grid with the reply by
 * deleting rows no longer reported and adding new ones. Static fields such as updating, filterLCD,
 * BioUpdateF's mode flags and the serial-lookup counters steer each poll.
 */
using BioUpdate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BioUpdate
{
    /// <summary>
    /// All members are static, so the form, the poll timer and the flags are shared by Main, the
    /// timer handler and Connect. A WinForms timer ticks on the UI thread, so these run one at a
    /// time on that thread.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The single main form, whose grid Connect reads and edits. Main creates it before
        /// starting the timer, so a tick never sees it null.
        /// </summary>
        private static BioUpdateF nuevoBio;
        private static System.Windows.Forms.Timer testTimer;
        /// <summary>
        /// Used only to create the day's empty log file, and closed at once.
        /// </summary>
        private static FileStream logFile;
        /// <summary>
        /// Set at the start of Main. Any Logger call made before that throws inside Logger and is
        /// silently dropped.
        /// </summary>
        public static string logPath;
        /// <summary>
        /// While true, Connect does nothing, so the grid is not touched.
        /// </summary>
        public static bool updating;
        /// <summary>
        /// Connect checks this only when adding rows. LCD rows already in the grid are not removed
        /// because of it.
        /// </summary>
        public static bool filterLCD; //Set true to avoid showing extra lcd updates
    
        // Use a constant to break dependence on literal type and value
        public const string miniProName = "MiniPro";
        /// <summary>
        /// Names Connect writes into the grid's first column after it maps the raw names sent by
        /// the finder service.
        /// </summary>
        public const string miniBioName = "MiniBio";
        public const string ic1020FRLCName = "lC1020FR";
        public const string ic1020FRName = "IC1020FR";
        public const string nanoBioName = "NanoBio";
        public const string nanoPROName = "NanoPro";
        public const string hyperName = "Hyper";
        public const string photonName = "Photon";
        public const string cavitestName = "CaviTest";
        public const string ic1020FRLCDName = "IC1020FRLCD"; //Although this may not be OEM-related, we keep the package name for bw compatibility
        /// <summary>
        /// Connect puts this name, or aspLCDName, in place of ic1020FRLCDName, depending on
        /// BioUpdateF.oemMode.
        /// </summary>
        public const string solletroLCDName = "SLCD12";
        public const string aspLCDName = "73400";
        /// <summary>
        /// Counts failed serial lookups in getLoteSerieLCD. Once it reaches 5, Connect stops
        /// calling the lookup. The field is private and this class never resets it, so the limit
        /// lasts for the life of the process.
        /// </summary>
        private static int getloteserieErrors = 0;
        /// <summary>
        /// Limits the debug trace in getLoteSerieLCD to the first five attempts. It is never reset.
        /// </summary>
        private static int Countgetloteserie = 0;
        /// <summary>
        /// When true, productive and develop modes show the login dialog before the main form.
        /// </summary>
        public static bool conLogin = true;
        /// <summary>
        /// Comes from the "ftpPath" app setting, or the default when the setting is absent.
        /// CheckVersion appends a relative file name to it, so the value must end with a path
        /// separator.
        /// </summary>
        public static readonly string ftpPath = System.Configuration.ConfigurationManager.AppSettings["ftpPath"] ?? "https://firmware-downloads.example/public/";

        /// <summary>
        /// Static initializers run in textual order, so ftpPath already holds its value when it is
        /// copied here.
        /// </summary>
        public static string firmPath = ftpPath;

        public static readonly bool isExperimental = false;

        /// <summary>
        /// While false, ConsoleDebug does nothing.
        /// </summary>
        private static bool fullConsoleDebug = false;

        /// <summary>
        /// Created as initially owned by a static initializer, so the first process to create it
        /// owns it before Main runs. In a second process the named mutex already exists and is
        /// held, so that process's zero-timeout WaitOne in Main fails at once.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{d2d94ef7-eada-4827-90bd-1a556ac3e58}");

        [STAThread]
        private static void Main(string[] args)
        {
            // The arguments are joined with no separator and matched by substring,
            // case-insensitively. For example, arguments "-ASP" and "-lcd" give "-asp-lcd", which
            // matches both switches.
            string welcomeString = string.Concat(args);
            Program.filterLCD = false;
            // logPath is computed once, from the date in yyyy-MM-dd form. Each day gets its own
            // file, but a run that crosses midnight keeps writing to the file named at start.
            Program.logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\bionova\\BioUpdate " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            // Creates the day's empty log file if none exists. The stream is closed right away so
            // that Logger's later appends can open the file.
            if (!File.Exists(Program.logPath))
            {
                Program.logFile = File.Create(Program.logPath);
                Program.logFile.Close();
            }
            // Matches by substring of the process name. This check only shows a warning and goes
            // on, while the next one returns.
            if (Program.IsProcessOpen("bionova"))
            {
                System.Windows.Forms.MessageBox.Show("Bionova® Software is running. Please close and try again");
            }
            if (Program.IsProcessOpen("Bionova Cloud Agent"))
            {
                System.Windows.Forms.MessageBox.Show("Bionova® Cloud Agent is running. Please close and try again");
                return;
            }
            // Single-instance gate. Only the process that wins the mutex shows the form.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // Applies process-wide to WebClient and WebRequest, so the HTTPS version download
                // in CheckVersion uses TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                Program.updating = false;
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // The Start* calls below act on this instance. Main later reads
                // BioUpdateF.developMode and productivoMode to choose between login and the
                // version check.
                Program.nuevoBio = new BioUpdateF();
                Program.Logger("\n ###########################################################################");
                Program.Logger("Servicio activado");
                Program.Logger("Bionova® BioUpdate v" + AppVersion.MayorMinor);
                Program.nuevoBio.Text = "BioUpdate® Firmware Update Tool v" + AppVersion.MayorMinor;
                Program.Logger("Version 2.50.0.4");
                // Each switch is tested on its own, so several can apply. Every OEM switch also
                // calls StartProductivo(true). A later title assignment replaces an earlier one;
                // for example, "-produccion -testfr" ends with the TESTING title.
                if (welcomeString.ToLowerInvariant().Contains("-productivo") || welcomeString.ToLowerInvariant().Contains("-produccion"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.Text = "BioUpdate® Firmware Update Tool v2.50.0.4";
                }
                if (welcomeString.ToLowerInvariant().Contains("-solletro"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.StartSolletro();
                }
                if (welcomeString.ToLowerInvariant().Contains("-asp"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.StartAsp();
                }
                if (welcomeString.ToLowerInvariant().Contains("-minenia"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.StartMinenia();
                }
                if (welcomeString.ToLowerInvariant().Contains("-solmemex"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.StartSolmemex();
                }
                if (welcomeString.ToLowerInvariant().Contains("-bellebex"))
                {
                    Program.nuevoBio.StartProductivo(true);
                    Program.nuevoBio.StartBellebex();
                }

                if (welcomeString.ToLowerInvariant().Contains("-lcd"))
                {
                    Program.nuevoBio.StartLCDpata(true);
                }


                if (welcomeString.ToLowerInvariant().Contains("-desarrollo"))
                {
                    Program.nuevoBio.StartDevelop(true);
                    Program.nuevoBio.Text = "BioUpdate® Firmware Update Tool v2.50.0.4";
                }
                // Reset on every run, so testing mode holds only when -testfr is given.
                BioUpdateF.TestingFR = false;
                if (welcomeString.ToLowerInvariant().Contains("-testfr"))
                {
                    BioUpdateF.TestingFR = true;
                    Program.nuevoBio.Text = "TESTING INFINITE v" + AppVersion.MayorMinor;
                }
                // A run either asks for a login or checks the online version, never both.
                if (BioUpdateF.developMode || BioUpdateF.productivoMode)
                {
                    // Any dialog result other than Yes logs the failure and returns before the
                    // form is shown.
                    if (Program.conLogin && new LoginScreen(BioUpdateF.productivoMode, BioUpdateF.developMode).ShowDialog() != DialogResult.Yes)
                    {
                        Program.Logger("Autentificación fallida, saliendo..");
                        System.Windows.Forms.Application.Exit();
                        return;
                    }
                }
                else
                {
                    // Returns true only when the online major.minor is newer. A failed download
                    // also yields false, so the user sees nothing.
                    ValueTuple<bool, string> valueTuple = Program.CheckVersion("bioupdate_version/evnoria.dat");
                    if (valueTuple.Item1)
                    {
                        string version = valueTuple.Item2;
                        System.Windows.Forms.MessageBox.Show("Update available! \nVersion " + version + " is now online.", "Version " + version + " available!", MessageBoxButtons.OK);
                    }
                }
                // Created after login, so polling starts only when the form is about to open. The
                // ticks fire on the UI thread inside ShowDialog's modal loop.
                Program.testTimer = new System.Windows.Forms.Timer();
                Program.testTimer.Interval = 1500;
                Program.testTimer.Tick += new EventHandler(Program.testTimer_Tick);
                Program.testTimer.Start();
                // Blocks until the form is closed. Only after that is the mutex released for a
                // later instance.
                Program.nuevoBio.ShowDialog();
                Program.mutex.ReleaseMutex();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Application is already running.");
            }
        }
        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role. Under UAC
        /// a process that is not elevated reports false.
        /// </summary>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// UseShellExecute opens the log with the handler Windows has registered for its .txt
        /// extension.
        /// </summary>
        public static void OpenCurrentLog()
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo(Program.logPath);
            startInfo.UseShellExecute = true;
            process.StartInfo = startInfo;
            process.Start();
        }
        /// <summary>
        /// Contains is case-sensitive and matches any part of the name. For example, "abc" matches
        /// "xabcx" but not "ABC".
        /// </summary>
        public static bool IsProcessOpen(string name)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.Contains(name))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Writes each message as two appends, the local timestamp plus a tab and then the message
        /// plus a newline. It swallows every exception, so logging never breaks its caller. A
        /// message that starts with "\n" leaves a line holding only the timestamp.
        /// </summary>
        public static void Logger(string message)
        {
            try
            {
                string LogPath = Program.logPath;
                DateTime localTime = DateTime.Now;
                localTime = localTime.ToLocalTime();
                File.AppendAllText(Program.logPath, localTime.ToString() + "\t");
                File.AppendAllText(Program.logPath, message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing unless fullConsoleDebug is true. When it is, the message goes to the
        /// console and to the log with a "ConsoleDebug: " prefix.
        /// </summary>
        public static void ConsoleDebug(string message)
        {
            try
            {
                if (fullConsoleDebug)
                {
                    Console.WriteLine(message);
                    Program.Logger("ConsoleDebug: " + message);
                }
            }
            catch (Exception)
            {
            }
        }
/// <summary>
/// Downloads ftpPath plus netFilename to bioupdateV.dat in the temp folder, reads its first line,
/// deletes the file, and compares the extracted major.minor with AppVersion.MayorMinor. Returns
/// (true, online version) only when the online one is greater.
/// </summary>
public static System.ValueTuple<bool, string> CheckVersion(string netFilename = "bioupdate_version/evnoria.dat")
{
    try
    {
        string input = "0";
        string str = "bioupdateV.dat";
        // Removes any leftover copy so that the download writes a fresh file.
        if (File.Exists(Path.GetTempPath() + str))
        {
            File.Delete(Path.GetTempPath() + str);
        }
        using var client = new WebClient();
        client.DownloadFile(Program.ftpPath + netFilename, Path.GetTempPath() + str);
        using (Stream stream = File.Open(Path.GetTempPath() + str, FileMode.Open))
        {
            StreamReader reader = new StreamReader(stream);
            // Only the first line of the downloaded file is used.
            input = reader.ReadLine();
            reader.Dispose();
            stream.Close();
        }
        File.Delete(Path.GetTempPath() + str);

        // The text taken from the line is what gets parsed and, when newer, returned for display.
        string majorMinorStr = AppVersion.ExtractMayorMinorVersion(input);
        Version majorMinorFromOnline;
        // Parsed as versions (major.minor, each a whole number), so no locale changes the result.
        // Unparseable text becomes 0.0, so a bad online value never reports an update.
        if (!Version.TryParse(majorMinorStr, out majorMinorFromOnline))
        {
            majorMinorFromOnline = new Version(0, 0);
        }
        Version majorMinorLocal;
        // The local value also falls back to 0.0. In that case any parseable online value above
        // 0.0, such as "1.0", counts as an update.
        if (!Version.TryParse(AppVersion.MayorMinor, out majorMinorLocal))
        {
            majorMinorLocal = new Version(0, 0);
        }

        // Compared as versions: online "2.6" against local "2.50" is 6 < 50, so no update is
        // reported; online "2.10" against local "2.9" is an update.
        if (majorMinorFromOnline > majorMinorLocal)
        {
            // Returns the extracted major.minor text, not the whole downloaded line.
            string upgradableVersion = majorMinorStr;
             return new System.ValueTuple<bool, string>(true, upgradableVersion);
        }
        else
        {
              return new System.ValueTuple<bool, string>(false, "");
        }
    }
    catch (Exception ex)
    {
        // Any network or file failure is logged and reported as "no update".
        Program.Logger("Exception :" + ex.Message);
          return new System.ValueTuple<bool, string>(false, "");
    }
}


        /// <summary>
        /// Unless updating is set, sends message as ASCII to port 13013 and reads the reply. The
        /// reply is lines ending in '\n', each holding at least three tab-separated fields. The
        /// last element of Split is the empty text after the final '\n', so both loops stop at
        /// Length - 1; "A\tx\ty\nB\tx\tz\n" gives three pieces and two lines.
        /// </summary>
        private static void Connect(string serverIP, string message)
        {
            string textBoxDebug = "";
            if (!Program.updating)
            {
                TcpClient socketForServer = null;
                try
                {
                    int port = 13013;
                    socketForServer = new TcpClient(serverIP, port);
                    Byte[] sendBytes = new Byte[256];
                    sendBytes = Encoding.ASCII.GetBytes(message);
                    NetworkStream networkStream = socketForServer.GetStream();
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                    // A fresh 256-byte buffer, reused for every Read of the reply.
                    sendBytes = new Byte[256];
                    // Read until the reply is "NONE" or ends in '\n' with nothing more waiting, or the
                    // finder closes: a long reply comes in several Reads.
                    int numBytesRead = networkStream.Read(sendBytes, 0, sendBytes.Length);
                    textBoxDebug = Encoding.ASCII.GetString(sendBytes, 0, numBytesRead);
                    while (numBytesRead > 0 && textBoxDebug != "NONE" && (!textBoxDebug.EndsWith("\n") || networkStream.DataAvailable))
                    {
                        numBytesRead = networkStream.Read(sendBytes, 0, sendBytes.Length);
                        textBoxDebug += Encoding.ASCII.GetString(sendBytes, 0, numBytesRead);
                    }
                    // The reply "NONE" clears the whole grid.
                    if (textBoxDebug != "NONE")
                    {
                        string[] separator = textBoxDebug.Split('\n');
                        int extraIndex = 0;
                        // Rows are removed only when the reply has fewer lines than the grid has
                        // rows. For example, 3 rows and 2 lines trigger the scan, while equal or
                        // larger counts only add.
                        if (separator.Length - 1 < nuevoBio.CountRows())
                        {
                            foreach (DataGridViewRow row in (IEnumerable)Program.nuevoBio.getAllRows())
                            {
                                // The line-by-line renaming below must match the add loop's
                                // exactly, DFU numbering included. Otherwise a grid row would
                                // never match a line and would be deleted and re-added on every
                                // tick.
                                extraIndex = 0;
                                bool repetido = false;
                                for (int k = 0; k < separator.Length - 1; k++)
                                {
                                    string[] subSplit = separator[k].Split('\t');
                                    // Raw names from the finder are mapped to the class constants.
                                    // The add loop repeats the same mapping.
                                    if (subSplit[0] == "IC1020FRLC") subSplit[0] = ic1020FRLCName;
                                    if (subSplit[0] == "ICminiBIO") subSplit[0] = miniBioName;
                                    if (subSplit[0] == "ICminiPRO") subSplit[0] = miniProName;
                                    if (subSplit[0] == "ICNanoBIO") subSplit[0] = nanoBioName;
                                    if (subSplit[0] == "ICPhoton") subSplit[0] = photonName;
                                    if (subSplit[0] == "ICHyper") subSplit[0] = hyperName;
                                    // Third fields containing "DFU" get a running index in reply
                                    // order. For example, two such lines become "…DFU0" and
                                    // "…DFU1", so identical lines stay distinct.
                                    if (subSplit[2].Contains("DFU")) { subSplit[2] += extraIndex.ToString(); extraIndex++; }
                                    // Only the two OEM modes rename the LCD name. The default
                                    // branch leaves it unchanged.
                                    switch (BioUpdateF.oemMode)
                                    {
                                        case Enums.Oem.Solletro:
                                            subSplit[0] = subSplit[0].Replace(ic1020FRLCDName, solletroLCDName); break;
                                        case Enums.Oem.Asp:
                                            subSplit[0] = subSplit[0].Replace(ic1020FRLCDName, aspLCDName); break;
                                        default:
                                            subSplit[0] = subSplit[0].Replace(ic1020FRLCDName, ic1020FRLCDName); break;
                                    }
                                    // A third field with "0.0.0" gets the OEM LCD name outright,
                                    // and the condition below then skips the serial lookup.
                                    if (BioUpdateF.oemMode == Enums.Oem.Solletro && subSplit[2].Contains("0.0.0")) subSplit[0] = solletroLCDName; //No lotes/series.
                                    else if (BioUpdateF.oemMode == Enums.Oem.Asp && subSplit[2].Contains("0.0.0")) subSplit[0] = aspLCDName; //No lotes/series ASP.
                                    // Looks up a serial only while fewer than 5 lookups have
                                    // failed, the third field lacks "0.0.0", and the name holds
                                    // ic1020FRLCDName, or holds an OEM LCD name in productive or
                                    // develop mode. The serial then replaces the name.
                                    if (getloteserieErrors < 5 && !subSplit[2].Contains("0.0.0") && (subSplit[0].Contains(ic1020FRLCDName) ||
                                        (subSplit[0].Contains(solletroLCDName) && (BioUpdateF.productivoMode || BioUpdateF.developMode)) ||
                                        (subSplit[0].Contains(aspLCDName) && (BioUpdateF.productivoMode || BioUpdateF.developMode)))) //ip is subSplit[2] for lcd and mktech
                                    {
                                        subSplit[0] = Program.getLoteSerieLCD(subSplit[2]);
                                        // Only an empty serialNumber value gives "". When it
                                        // throws, getLoteSerieLCD returns an LCD name instead.
                                        if (subSplit[0] == "")//Error al buscar lote_serie. Prueba después
                                        {
                                            repetido = true; //No borrar lote para que intente buscarlo la próxima vez.
                                            break;
                                        }
                                    }
                                    // A row matches when all three cells equal the normalized
                                    // fields. A match ends the scan for that row.
                                    if (row.Cells[0].Value.ToString() == subSplit[0] && row.Cells[1].Value.ToString() == subSplit[1] && row.Cells[2].Value.ToString() == subSplit[2])
                                    {
                                        repetido = true;
                                        break;
                                    }
                                }
                                if (!repetido)
                                {
                                    // Rows matched by no line of the reply are deleted.
                                    Program.nuevoBio.DeleteRow(row);
                                }
                            }
                        }
                        // Numbering restarts once per reply, so the DFU suffixes follow the same
                        // reply order as in the scan above.
                        extraIndex = 0;
                        for (int i = 0; i < separator.Length - 1; i++)
                        {
                            string[] subSplit = separator[i].Split('\t');
                            bool pasar = true;
                            if (subSplit[0] == "IC1020FRLC") subSplit[0] = ic1020FRLCName;
                            if (subSplit[0] == "ICminiBIO")  subSplit[0] = miniBioName;
                            if (subSplit[0] == "ICminiPRO")  subSplit[0] = miniProName;
                            if (subSplit[0] == "ICNanoBIO")  subSplit[0] = nanoBioName;
                            if (subSplit[0] == "ICPhoton")   subSplit[0] = photonName;
                            if (subSplit[0] == "ICHyper")    subSplit[0] = hyperName;
                            if (subSplit[2].Contains("DFU")) { subSplit[2] += extraIndex.ToString(); extraIndex++; }
                            // The same OEM renaming as the switch above, written as one
                            // expression.
                            subSplit[0] = subSplit[0].Replace(ic1020FRLCDName, BioUpdateF.oemMode == Enums.Oem.Solletro ? solletroLCDName : BioUpdateF.oemMode == Enums.Oem.Asp ? aspLCDName : ic1020FRLCDName);
                            if (BioUpdateF.oemMode == Enums.Oem.Solletro && subSplit[2].Contains("0.0.0")) subSplit[0] = solletroLCDName; //No lotes/series.
                            else if (BioUpdateF.oemMode == Enums.Oem.Asp && subSplit[2].Contains("0.0.0")) subSplit[0] = aspLCDName; //No lotes/series ASP.
                            // The same serial-lookup condition as in the scan above, with the two
                            // OEM names grouped.
                            if (getloteserieErrors < 5 && !subSplit[2].Contains("0.0.0") &&  (subSplit[0].Contains(ic1020FRLCDName) ||
                                        ((subSplit[0].Contains(solletroLCDName) || subSplit[0].Contains(aspLCDName)) && (BioUpdateF.productivoMode || BioUpdateF.developMode)))) //ip is subSplit[2] for lcd and mktech
                            {
                                subSplit[0] = Program.getLoteSerieLCD(subSplit[2]);
                                if (subSplit[0] == "")//Error al buscar lote_serie. Prueba después
                                {
                                    pasar = false; //No añadir repetido.
                                }
                            }
                            // Solletro and ASP LCD names are added only in productivo or develop
                            // mode. A line already in the grid is not added again, and filterLCD
                            // hides every LCD name.
                            if ((BioUpdateF.productivoMode || BioUpdateF.developMode || (!subSplit[0].Contains(solletroLCDName) && !subSplit[0].Contains(aspLCDName))) && pasar && !Program.nuevoBio.Existe(subSplit[0], subSplit[1], subSplit[2])
                                && !(filterLCD && (subSplit[0].Contains(ic1020FRLCDName) || subSplit[0].Contains(solletroLCDName) || subSplit[0].Contains(aspLCDName) )))
                            {
                                // Existe keeps a line that is already shown from being added
                                // twice.
                                Program.nuevoBio.AddCosoRow(subSplit[0], subSplit[1], subSplit[2]);
                            }
                        }
                    }
                    else { Program.nuevoBio.ClearTable(); }
                    networkStream.Close();
                }
                catch (ArgumentNullException ex)
                {
                    textBoxDebug = "ArgumentNullException: ";
                    Program.Logger(textBoxDebug + ex.Message);
                }
                catch (SocketException ex)
                {
                    // Typically hit when nothing listens on the port. Any partial reply text is
                    // logged before the error message.
                    Program.Logger(textBoxDebug);
                    textBoxDebug = "There was a problem with the socket conection: " + ex.Message;
                    Program.Logger(textBoxDebug);
                }
                catch (Exception ex)
                {
                    Program.Logger(textBoxDebug);
                    textBoxDebug = "Algún error de algo: " + ex.Message;
                    Program.Logger(textBoxDebug);
                }
                finally
                {
                    // Runs on every path, so the connection is closed even after a failure.
                    socketForServer?.Close();
                }
            }
        }
        /// <summary>
        /// Stops the timer while it works, because MessageBox.Show runs a modal loop that keeps
        /// dispatching timer ticks. Without the stop, further ticks would stack message boxes or
        /// overlap a poll.
        /// </summary>
        private static void testTimer_Tick(object Sender, EventArgs e)
        {
            Program.testTimer.Stop();
            // Running polls the service and Stopped warns the user. Any other state, such as a
            // pending start, does nothing on this tick.
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("IncubatorFinder");
            if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                Program.Connect("localhost", "Refresh");
            }
            else if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                System.Windows.Forms.MessageBox.Show("The Finder Service is Stopped.\nIt is usually started automatically when Windows starts.\nIf the problem persist, reinstall the updater.", "Finder Service Stopped");
            }
            // Restarting here makes the next tick come 1500 ms after this one finished.
            Program.testTimer.Start();
            Program.testTimer.Enabled = true;
        }
        /// <summary>
        /// Restarts the finder service. If it is running, PararServicio stops it and waits up to 5
        /// s; then, after a 100 ms pause, a start is requested. Returns false only when an
        /// exception is thrown.
        /// </summary>
        private static bool IniciarServicio()
        {
            string serviceName = "IncubatorFinder";
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController(serviceName);
            int timeoutMil = 5000;
            try
            {
                if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running) Program.PararServicio();
                Thread.Sleep(100);
                // A new controller reads the service status anew instead of reusing the one read
                // before the stop.
                serviceController = new System.ServiceProcess.ServiceController(serviceName);
                if (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds((double)timeoutMil);
                    // Start does not wait for the Running state, so true means only that the
                    // request was sent.
                    serviceController.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Exception: " + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Requests a stop and waits up to 5 s for Stopped. Any failure, including the wait timing
        /// out, is logged and calls Application.Exit.
        /// </summary>
        private static void PararServicio()
        {
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("IncubatorFinder");
            int timeoutMil = 5000;
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds((double)timeoutMil);
                serviceController.Stop();
                serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
            }
            catch (Exception)
            {
                Program.Logger("There was a problem restarting the IncubatorFinder service.");
                System.Windows.Forms.Application.Exit();
            }
        }
        /// <summary>
        /// Busca en la dirección indicada el valor de "serialNumber" en el XML correspondiente a /description.xml
        /// </summary>
        /// <param name="ipAddr"> Dirección del equipo; se usa la parte anterior al primer espacio</param>
        /// <returns>El número de serie encontrado</returns>
        private static string getLoteSerieLCD(string ipAddr)
        {
            try
            {
                string serialNumber = "";
                // Keeps the text before the first space. For example, "lcd-host extra" yields a
                // request for /description.xml on port 49152 of "lcd-host".
                ipAddr = ipAddr.Split(' ')[0];
                ipAddr = "http://" + ipAddr + ":49152/description.xml";
                if (Countgetloteserie < 5)
                {
                    Program.ConsoleDebug("Try getloteserie, ipAddr: " + ipAddr);
                    Countgetloteserie++;
                }
                WebRequest webRequest = WebRequest.Create(ipAddr);
                // Connect runs on the UI thread, so each lookup can hold the form for up to this
                // long.
                webRequest.Timeout = 500; //Half a second, to speed up response
                using (WebResponse response = webRequest.GetResponse())
                {
                    var xmlReader = System.Xml.XmlReader.Create(response.GetResponseStream());
                    // For <serialNumber>ABC</serialNumber>, the Read after ReadToFollowing lands
                    // on the text node, so Value is ABC.
                    xmlReader.ReadToFollowing("serialNumber");
                    xmlReader.Read();
                    serialNumber = xmlReader.Value;
                    xmlReader.Close();
                }
                return serialNumber;
            }
            catch(Exception ex)
            {
                // Each failure raises the count that stops Connect's lookups after five. Returning
                // an LCD name keeps a name in the row's first column.
                Program.Logger("Excepción " + getloteserieErrors.ToString() + " al getloteserieLCD " + ipAddr + ex.Message);
                getloteserieErrors++;
                if (BioUpdateF.oemMode == Enums.Oem.Solletro) return Program.solletroLCDName;
                else return Program.ic1020FRLCDName;
            }
        }
    }
}
