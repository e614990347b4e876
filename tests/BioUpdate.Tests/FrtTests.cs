/*
 * Runs IncubadoraFRT's firmware, screen, clock, configuration and calibration jobs against frt.py
 * listening at 127.0.0.2. frt.py writes a flashed image to fw.bin and uses the card folder as its
 * SD card. Each test gets a new folder whose web subfolder is served over HTTP on a free loopback
 * port. The processes started are kept in procesos, so Dispose can stop them and delete the
 * folder. Serve also sets the static Program.firmPath, which other tests share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BioUpdate.Utils;
using Ionic.Zip;
using Xunit;

namespace BioUpdate.Tests
{
    /// <summary>
    /// IncubadoraFRT's jobs against the FRT stand-in (stubs/frt/frt.py) on 127.0.0.2, with the
    /// packages served by python3 -m http.server on 127.0.0.1. The run must be root inside its own
    /// network namespace (unshare -n, lo up), where GetLocalIPAddress gives 127.0.0.1, and under
    /// MONO_IOMAP=all (the screen update joins paths with '\').
    /// </summary>
    public class FrtTests : IDisposable
    {
        private const string Ip = "127.0.0.2";
        private const string Mac = "001A2B3C4D5E";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and its own
        /// process list.
        /// </summary>
        private readonly string dir = Soporte.CarpetaNueva();
        private readonly List<Proceso> procesos = new List<Proceso>();

        private string Card { get { return Path.Combine(dir, "card"); } }
        private string Web { get { return Path.Combine(dir, "web"); } }
        private string FwOut { get { return Path.Combine(dir, "fw.bin"); } }

        public FrtTests()
        {
            Directory.CreateDirectory(Card);
            Directory.CreateDirectory(Web);
        }

        public void Dispose()
        {
            foreach (Proceso p in procesos)
            {
                p.Dispose();
            }
            // The processes are disposed first, so nothing started by the test still holds files
            // under dir when the folder is deleted recursively.
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(Ip)]
        [InlineData("0.0.0.0")] // the code gives the device an address of its own: 127.0.0.180..209
        public void UpdateFirm_FlashesTheFileInsideThePackage(string address)
        {
            byte[] image = Bytes(1300, 1);
            // The package wraps image as its one entry, and fw.bin must later equal it byte for
            // byte.
            Serve("firmwareFRT.dat", "FRT_2.61.bin", image);
            StartStandIn("05");
            // Both firmware tests call GetLocalIPAddress before UpdateFirm; inside the test
            // network namespace it finds 127.0.0.1.
            IncubadoraFRT frt = new IncubadoraFRT(address, Mac);
            frt.GetLocalIPAddress();

            // UpdateFirm reports progress through the BackgroundWorker; 0 means the image was
            // flashed.
            Assert.Equal(0, frt.UpdateFirm(Worker(), null));
            Assert.Equal(image, File.ReadAllBytes(FwOut));
        }

        [Fact]
        public void UpdateFirm_SilentAddress_EndsWithTheBootLoaderError()
        {
            IncubadoraFRT frt = new IncubadoraFRT("127.0.0.9", Mac);
            frt.GetLocalIPAddress();

            Assert.Equal((int)GlobalError.BOOTLOADER_STARTING_ERROR, frt.UpdateFirm(Worker(), null));
        }

        [Theory]
        [InlineData("")]
        [InlineData(" --max-handles 5")] // a card driver with room for five open files
        public void UpdateScreen_NewerPackage_UploadsEveryFile(string extra)
        {
            Dictionary<string, byte[]> files = ServeScreen();
            // The device's screen version 05 is older than the package's 07, so every file must be
            // uploaded, including when the card driver has room for only five open files.
            StartStandIn("05", extra);

            // Within3Minutes turns a job that never ends into a failed assertion instead of a
            // stuck run.
            Assert.Equal(0, Within3Minutes(() => new IncubadoraFRT(Ip, Mac).UpdateScreen(Ip, Worker())));
            AssertCardHolds(files);
        }

        [Fact]
        public void UpdateScreen_SameVersion_UploadsNothing()
        {
            ServeScreen();
            StartStandIn("07");
            // With version 07 on both sides, the card must end with only its one existing file,
            // byte for byte unchanged.
            byte[] antes = File.ReadAllBytes(Path.Combine(Card, "FRTSC07.AF"));

            Assert.Equal(0, new IncubadoraFRT(Ip, Mac).UpdateScreen(Ip, Worker()));
            Assert.Equal(new[] { "FRTSC07.AF" }, Directory.GetFiles(Card).Select(Path.GetFileName));
            Assert.Equal(antes, File.ReadAllBytes(Path.Combine(Card, "FRTSC07.AF")));
        }

        [Fact]
        public void UpdateScreen_FormatSD_WipesTheCardAndUploads()
        {
            Dictionary<string, byte[]> files = ServeScreen();
            File.WriteAllText(Path.Combine(Card, "OLD.BMP"), "old");
            StartStandIn("07");
            IncubadoraFRT frt = new IncubadoraFRT(Ip, Mac);
            // wipeOutSD forces the upload even at the same version, and the assertion below
            // requires OLD.BMP to be gone afterwards.
            frt.wipeOutSD = true;

            Assert.Equal(0, frt.UpdateScreen(Ip, Worker()));
            AssertCardHolds(files);
        }

        [Fact]
        public void UpdateScreen_ListOverOneByteOfNames_UploadsEveryFile()
        {
            Dictionary<string, byte[]> files = ServeScreen(42); // 536 characters of names in UPDTR.DAT: over one byte and one 512-byte read
            StartStandIn("05");

            Assert.Equal(0, Within3Minutes(() => new IncubadoraFRT(Ip, Mac).UpdateScreen(Ip, Worker())));
            AssertCardHolds(files);
        }

        [Fact]
        public void UpdateScreen_EmptyListLeftBehind_WipesTheCardThroughSplitNames()
        {
            Dictionary<string, byte[]> files = ServeScreen();
            File.WriteAllText(Path.Combine(Card, "UPDTR.DAT"), ""); // an update stopped after creating it
            File.WriteAllText(Path.Combine(Card, "ZOLD.BMP"), "old");
            // Starts with an empty UPDTR.DAT and a stale ZOLD.BMP on the card and the device run
            // with --split-next 4; the card must still end holding exactly the package files.
            StartStandIn("05", " --split-next 4");

            Assert.Equal(0, new IncubadoraFRT(Ip, Mac).UpdateScreen(Ip, Worker()));
            AssertCardHolds(files);
        }

        [Fact]
        public void UpdateScreen_CardFull_EndsWithTheFileError()
        {
            ServeScreen();
            // With --card-size 400 the card runs out of space, and the job must end with
            // LCD_FILE_ERROR.
            StartStandIn("05", " --card-size 400");

            Assert.Equal((int)GlobalError.LCD_FILE_ERROR, new IncubadoraFRT(Ip, Mac).UpdateScreen(Ip, Worker()));
        }

        [Fact]
        public void ClockSync_DeviceEchoesZoneAndTime()
        {
            StartStandIn("05");

            Assert.Equal(8, new IncubadoraFRT(Ip, Mac).ClockSync());
        }

        [Fact]
        public void ConfigMode_SetsTheMacOnce()
        {
            StartStandIn("05");
            IncubadoraFRT frt = new IncubadoraFRT(Ip, Mac);

            // The first ConfigMode gives 3 and a repeat with the same MAC gives 4, so the two
            // calls are not interchangeable.
            Assert.Equal(3, frt.ConfigMode("L7", "SN123", Mac));
            Assert.Equal(4, frt.ConfigMode("L7", "SN123", Mac));
        }

        [Fact]
        public void Calib_ReturnsTheVerification()
        {
            StartStandIn("05");
            // Calib("37") must return readable text holding the block reading and PASS.
            string r = new IncubadoraFRT(Ip, Mac).Calib("37");

            Assert.Contains("Block: 37.20 C", r);
            Assert.Contains("PASS", r);
            Assert.DoesNotContain("\0", r); // a text box ends at the first NUL
        }

        [Fact]
        public void LedCalib_DropsTheEchoPacket()
        {
            StartStandIn("05");
            // The result must start at the first measurement line, which shows that the echoed
            // packet is left out.
            string r = new IncubadoraFRT(Ip, Mac).LedCalib();

            Assert.StartsWith("LED1: 772 counts", r);
            Assert.Contains("LED CALIBRATION OK", r);
        }

        [Fact]
        public void GetFirmVersion_ReadsTheStatusLine()
        {
            StartStandIn("05");

            // Trim allows for padding around the version the device was started with (--fw 2.50).
            Assert.Equal("2.50", new IncubadoraFRT(Ip, Mac).GetFirmVersion(Ip).Trim());
        }

        private static int Within3Minutes(Func<int> job)
        {
            // Running the job on the thread pool is what lets the wait time out; a task that times
            // out keeps running in the background.
            Task<int> t = Task.Run(job);
            Assert.True(t.Wait(TimeSpan.FromMinutes(3)), "the job does not end");
            return t.Result;
        }

        private static BackgroundWorker Worker()
        {
            // WorkerReportsProgress must be true, or ReportProgress calls from the job throw
            // InvalidOperationException.
            return new BackgroundWorker { WorkerReportsProgress = true };
        }

        private static byte[] Bytes(int n, int seed)
        {
            byte[] b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        private void AssertCardHolds(Dictionary<string, byte[]> files)
        {
            // Sorted name lists make the check exact, so an extra or a missing file fails, and
            // then each file's bytes must match.
            Assert.Equal(files.Keys.OrderBy(n => n), Directory.GetFiles(Card).Select(Path.GetFileName).OrderBy(n => n));
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(Card, f.Key)));
            }
        }

        /// <summary>
        /// The screen package: a zip holding the folder FRTSC07 (version 07 at offset 5) with three
        /// files and as many small images as asked, itself the one entry of the encrypted package.
        /// </summary>
        private Dictionary<string, byte[]> ServeScreen(int images = 0)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "FRTSC07.AF", Bytes(1100, 2) }, { "FRTSC07.GCI", Bytes(520, 3) }, { "FRTSC07.DAT", Bytes(90, 4) }
            };
            for (int i = 0; i < images; i++)
            {
                files.Add("IMAGE" + i.ToString("D3") + ".BMP", Bytes(40, 10 + i));
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipFile inner = new ZipFile())
                {
                    foreach (KeyValuePair<string, byte[]> f in files)
                    {
                        // Entries sit under FRTSC07/ in the inner zip, while the card must hold
                        // them under their bare names.
                        inner.AddEntry("FRTSC07/" + f.Key, f.Value);
                    }
                    inner.Save(ms);
                }
                Serve("firmwarepantalla.dat", "pantalla07.bin", ms.ToArray());
            }
            return files;
        }

        private void Serve(string datName, string package, byte[] entry)
        {
            Soporte.Paquete(Web, datName, package, entry);
            // Listening on port 0 and then stopping yields a free port number for the HTTP server.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // ServidorHttp returns the served URL through its out parameter straight into
            // Program.firmPath, where the download methods read it.
            procesos.Add(Soporte.ServidorHttp(Web, port, out Program.firmPath));
        }

        private void StartStandIn(string screen, string extra = "")
        {
            procesos.Add(Soporte.Iniciar("python3", "\"" + Path.Combine(Soporte.Raiz, "stubs", "frt", "frt.py") + "\" --ip " + Ip + " --mac " + Mac
                + " --fw 2.50 --screen " + screen + " --card-dir \"" + Card + "\" --fw-out \"" + FwOut + "\"" + extra));
            // Waits until the device's port 23 accepts connections before the test talks to it.
            Soporte.EsperarPuerto(Ip, 23);
        }
    }
}
