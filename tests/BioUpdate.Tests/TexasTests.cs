using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BioUpdate.Tests
{
    /// <summary>
    /// IncubadoraTexas's jobs against the Texas stand-ins of stubs/texas: incubator.py (a pty linked
    /// as COMn in the current folder), libterradfu.so beside BioUpdate.exe and wupdater.exe on PATH,
    /// sharing the state folder TEXAS_STATE; firmware packages come from a local file server.
    /// </summary>
    public class TexasTests : IDisposable
    {
        private readonly string estado = Soporte.CarpetaNueva();
        private readonly string servidor = Soporte.CarpetaNueva();
        private readonly Proceso http;
        private readonly List<string> puertos = new List<string>();

        static TexasTests()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Soporte.Raiz, "stubs", "texas") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public TexasTests()
        {
            Environment.SetEnvironmentVariable("TEXAS_STATE", estado);
            http = Soporte.ServidorHttp(servidor, 18082, out string url);
            Program.firmPath = url;
        }

        public void Dispose()
        {
            http.Dispose();
            puertos.ForEach(File.Delete);
            Program.firmPath = Program.ftpPath;
            Directory.Delete(estado, true);
            Directory.Delete(servidor, true);
        }

        /// <summary>
        /// Starts the incubator stand-in and waits until it is on its port (or in its boot loader).
        /// </summary>
        private Proceso Incubadora(string modelo, string puerto, string opciones = "")
        {
            puertos.Add(puerto);
            Proceso incubadora = Soporte.Iniciar("python3", "\"" + Path.Combine(Soporte.Raiz, "stubs", "texas", "incubator.py") + "\" " + modelo + " --port " + puerto + " " + opciones);
            for (int i = 0; i < 100 && !incubadora.Salida.ToString().Contains(" on "); i++)
            {
                Thread.Sleep(50);
            }
            return incubadora;
        }

        private static BackgroundWorker Worker()
        {
            return new BackgroundWorker { WorkerReportsProgress = true };
        }

        private static byte[] Firmware(int largo, int semilla)
        {
            return Enumerable.Range(0, largo).Select(i => (byte)(i * 31 + semilla)).ToArray();
        }

        private string EnEstado(string archivo)
        {
            return Path.Combine(estado, archivo);
        }

        /// <summary>
        /// An ESP32 app image: magic 0xE9, and the esp_app_desc_t (magic 0xABCD5432) after the image
        /// and segment headers, whose version field the board reports.
        /// </summary>
        private static byte[] ImagenEsp32(string version)
        {
            byte[] imagen = new byte[512];
            imagen[0] = 0xE9;
            BitConverter.GetBytes(0xABCD5432).CopyTo(imagen, 32);
            Encoding.ASCII.GetBytes(version).CopyTo(imagen, 48);
            return imagen;
        }

        [Fact]
        public void UpdateFirmOverComFlashesTheFirmwareTheDatNames()
        {
            byte[] firmware = Firmware(20000, 1);
            Soporte.Paquete(servidor, "firmwarebio.dat", "MINIBIO_2.10.bin", firmware);
            using (Incubadora("MiniBio", "COM7"))
            {
                Assert.Equal(0, new IncubadoraTexas("MiniBio", "COM7").UpdateFirm(Worker(), null));
                Assert.Equal(firmware, File.ReadAllBytes(EnEstado("COM7.flash")));
            }
        }

        [Fact]
        public void UpdateFirmFlashesAnOlderWirelessBoardFirstThenTheFirmware()
        {
            byte[] firmware = Firmware(30000, 2);
            Soporte.Paquete(servidor, "firmwarewireless.dat", "WIRELESS_105.002.bin", ImagenEsp32("105.002"));
            Soporte.Paquete(servidor, "firmwarenanobio.dat", "NANOBIO_3.1.bin", firmware);
            using (Incubadora("NanoBio", "COM8", "--wifi 105.001"))
            {
                Assert.Equal(0, new IncubadoraTexas("NanoBio", "COM8").UpdateFirm(Worker(), null));
                Assert.Equal(ImagenEsp32("105.002"), File.ReadAllBytes(EnEstado("COM8.wifi")));
                Assert.Equal(firmware, File.ReadAllBytes(EnEstado("COM8.flash")));
                Assert.True(File.GetLastWriteTimeUtc(EnEstado("COM8.wifi")) < File.GetLastWriteTimeUtc(EnEstado("COM8.flash")));
            }
        }

        [Fact]
        public void WirelessUpdateIsNecessaryWheneverTheVersionsDiffer()
        {
            using (Incubadora("NanoBio", "COM8", "--wifi 105.001"))
            {
                IncubadoraTexas incubadora = new IncubadoraTexas("NanoBio", "COM8") { TexasDFU = new TexasDFU("COM8") };
                Assert.False(incubadora.IsUpdateNecessary("WIRELESS_105.001.bin"));
                Assert.True(incubadora.IsUpdateNecessary("WIRELESS_105.002.bin"));
                Assert.True(incubadora.IsUpdateNecessary("WIRELESS_104.900.bin"));
            }
        }

        [Fact]
        public void DevelopModeFlashesLocalFilesAndALocalEsp32FileEndsTheUpdate()
        {
            byte[] firmware = Firmware(7000, 5);
            string local = Path.Combine(servidor, "local.bin");
            string esp32 = Path.Combine(servidor, "local esp32.bin");
            File.WriteAllBytes(local, firmware);
            File.WriteAllBytes(esp32, ImagenEsp32("105.009"));
            BioUpdateF.developMode = true;
            try
            {
                using (Incubadora("MiniBio", "COM7"))
                using (Incubadora("NanoBio", "COM8", "--wifi 105.001"))
                {
                    IncubadoraTexas miniBio = new IncubadoraTexas("MiniBio", "COM7");
                    miniBio.setFirmFile(local);
                    Assert.Equal(0, miniBio.UpdateFirm(Worker(), null));
                    Assert.Equal(firmware, File.ReadAllBytes(EnEstado("COM7.flash")));

                    IncubadoraTexas nanoBio = new IncubadoraTexas("NanoBio", "COM8");
                    nanoBio.setEsp32File(esp32);
                    Assert.Equal(0, nanoBio.UpdateFirm(Worker(), null));
                    Assert.Equal(ImagenEsp32("105.009"), File.ReadAllBytes(EnEstado("COM8.wifi")));
                    Assert.False(File.Exists(EnEstado("COM8.flash")));
                }
            }
            finally
            {
                BioUpdateF.developMode = false;
            }
        }

        [Fact]
        public void UpdateFirmOnADfuRowFlashesTheDeviceInItsBootLoader()
        {
            byte[] firmware = Firmware(5000, 3);
            Soporte.Paquete(servidor, "firmwarebio.dat", "MINIBIO_2.11.bin", firmware);
            using (Incubadora("MiniBio", "COM9", "--dfu"))
            {
                Assert.Equal(0, new IncubadoraTexas("MiniBio", "DFU0").UpdateFirm(Worker(), null));
                Assert.Equal(firmware, File.ReadAllBytes(EnEstado("COM9.flash")));
                Assert.False(File.Exists(EnEstado("COM9.dfu")));
            }
        }

        [Fact]
        public void UpdateFirmOnADfu1RowFlashesTheSecondDeviceInItsBootLoader()
        {
            byte[] firmware = Firmware(5000, 4);
            Soporte.Paquete(servidor, "firmwarebio.dat", "MINIBIO_2.11.bin", firmware);
            using (Incubadora("MiniBio", "COM7", "--dfu"))
            using (Incubadora("MiniBio", "COM9", "--dfu"))
            {
                Assert.Equal(0, new IncubadoraTexas("MiniBio", "DFU1").UpdateFirm(Worker(), null));
                Assert.Equal(firmware, File.ReadAllBytes(EnEstado("COM9.flash")));
                Assert.False(File.Exists(EnEstado("COM7.flash")));
                Assert.True(File.Exists(EnEstado("COM7.dfu")));
            }
        }

        [Fact]
        public void UpdateFirmWithAFirmwareLargerThanTheFlashEndsWith51()
        {
            Soporte.Paquete(servidor, "firmwarebio.dat", "MINIBIO_2.12.bin", Firmware(300000, 6));
            using (Incubadora("MiniBio", "COM9", "--dfu"))
            {
                Assert.Equal(51, new IncubadoraTexas("MiniBio", "DFU0").UpdateFirm(Worker(), null));
            }
        }

        [Fact]
        public void UpdateFirmWithTheFirmwareMissingOnTheServerEndsWith2()
        {
            using (Incubadora("MiniBio", "COM9", "--dfu"))
            {
                Assert.Equal(2, new IncubadoraTexas("MiniBio", "DFU0").UpdateFirm(Worker(), null));
                Assert.False(File.Exists(EnEstado("COM9.flash")));
                Assert.False(File.Exists(EnEstado("COM9.dfu")));
            }
        }

        [Fact]
        public void UpdateFirmOnAPortWithNoIncubatorEndsWithMinus13()
        {
            Assert.Equal(-13, new IncubadoraTexas("MiniBio", "COM99").UpdateFirm(Worker(), null));
        }

        [Fact]
        public void ClockSyncSetsTheIncubatorClockToThePcs()
        {
            using (Incubadora("MiniBio", "COM7"))
            {
                IncubadoraTexas incubadora = new IncubadoraTexas("MiniBio", "COM7");
                Assert.Equal(0, incubadora.ClockSync());
                string estado = incubadora.GetStatus();
                // set to the minute, it may be up to a minute behind
                Assert.True(estado.Contains("Clock: " + DateTime.Now.ToString("dd/MM/yy HH:mm")) || estado.Contains("Clock: " + DateTime.Now.AddMinutes(-1).ToString("dd/MM/yy HH:mm")), estado);
            }
        }

        [Fact]
        public void ConfigModeStoresLotAndSerial()
        {
            using (Incubadora("MiniBio", "COM7"))
            {
                IncubadoraTexas incubadora = new IncubadoraTexas("MiniBio", "COM7");
                Assert.Equal(0, incubadora.ConfigMode("LOT7", "SER7"));
                Assert.Contains("Serial Number: SER7\r\nLot Number: LOT7", incubadora.GetStatus());
            }
        }

        /// <summary>
        /// The device derives its session key with private key 2 while it presents G (the point of
        /// key 1): ModbusAuth's tag does not hold, the device refuses it and Config stores nothing.
        /// </summary>
        [Fact]
        public void ConfigModeEndsWith101WhenTheDeviceRefusesModbusAuthsTag()
        {
            using (Incubadora("NanoBio", "COM8", "--key 2"))
            {
                IncubadoraTexas incubadora = new IncubadoraTexas("NanoBio", "COM8");
                Assert.Equal(101, incubadora.ConfigMode("LOT7", "SER7"));
                Assert.Contains("Serial Number: 0001\r\nLot Number: L001", incubadora.GetStatus());
            }
        }

        [Fact]
        public void TextCommandsShowTheIncubatorsAnswer()
        {
            using (Incubadora("NanoBio", "COM8", "--oem SOLLETRO --tickets 2"))
            {
                IncubadoraTexas incubadora = new IncubadoraTexas("NanoBio", "COM8");
                Assert.Contains("Verification report: block 60.0 C", incubadora.Calib(""));
                Assert.Contains("reference 61.5 C, correction +1.5 C", incubadora.Calib("61.5"));
                Assert.Contains("Calibracion de LEDs realizada", incubadora.LedCalib());
                Assert.Contains("Block sensor: 61.5 C OK\r\nLEDs: calibrated\r\nINTTEST OK", incubadora.IntTest());
                Assert.Contains("BITEST OK", incubadora.BiTest());
                Assert.Contains("PPTEST OK", incubadora.PpTest());
                Assert.Contains("TICKET 2:", incubadora.PrintTicketsCommand());
                Assert.Equal("SOLLETRO", incubadora.GetOEM());
                Assert.Contains("PRODUCTION BLOCK ON", incubadora.PprodBlock());
                Assert.Contains("RESET DE FABRICA REALIZADO", incubadora.DeleteTickets());
                Assert.Contains("Tickets: 0\r\n", incubadora.GetStatus());
            }
        }
    }
}
