/*
 * Drives Program and the main window through local HTTP servers, the finder on port 13013 and the
 * WinForms controls themselves. Program's private Connect and nuevoBio are reached by reflection.
 * Program.ftpPath and Program.firmPath are statics, so these tests change state that other test
 * classes also read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BioUpdate.Tests
{
    /// <summary>
    /// The main window's own jobs: version check, the device grid, the login and the firmware
    /// download. ftpPath comes from this project's App.config (127.0.0.1:18080).
    /// </summary>
    public class BioUpdateTests
    {
        [Fact]
        public void CheckVersionReportsOnlyANewerOnlineVersion()
        {
            string carpeta = Soporte.CarpetaNueva();
            Directory.CreateDirectory(Path.Combine(carpeta, "bioupdate_version"));
            string dat = Path.Combine(carpeta, "bioupdate_version", "evnoria.dat");
            using (Soporte.ServidorHttp(carpeta, 18080, out string url))
            {
                // Fails early if App.config's ftpPath and the test server's URL differ, because
                // CheckVersion reads from ftpPath.
                Assert.Equal(url, Program.ftpPath);
                File.WriteAllText(dat, "2.60.0.1\r\n");
                Assert.Equal((true, "2.60"), Program.CheckVersion());
                File.WriteAllText(dat, "2.50\r\n");
                Assert.Equal((false, ""), Program.CheckVersion());
            }
            // Once the server is disposed the download fails, and CheckVersion still returns
            // (false, "") instead of throwing.
            Assert.Equal((false, ""), Program.CheckVersion());
        }

        [Fact]
        public void ConnectReconcilesTheGridWithTheFinder()
        {
            string carpeta = Soporte.CarpetaNueva();
            File.WriteAllText(Path.Combine(carpeta, "description.xml"), "<root><device><serialNumber>LCD-0042</serialNumber></device></root>");
            string lista = Path.Combine(carpeta, "devices.txt");
            // Each finder line holds model, serial and port separated by tabs; the three lines
            // here must become the grid rows MiniBio, IC1020FR and LCD-0042, in that order.
            File.WriteAllText(lista, "ICminiBIO\tS1\tCOM7\nIC1020FR\t001A2B3C4D5E\t127.0.0.2\nIC1020FRLCD\tX\t127.0.0.3\n");
            BioUpdateF ventana = new BioUpdateF();
            // Connect fills the window held in Program's private static nuevoBio, so the test puts
            // its own window there first.
            typeof(Program).GetField("nuevoBio", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ventana);
            MethodInfo connect = typeof(Program).GetMethod("Connect", BindingFlags.NonPublic | BindingFlags.Static);
            using (Soporte.Iniciar("python3", "-m http.server 49152 --bind 127.0.0.3 --directory \"" + carpeta + "\""))
            using (Soporte.Iniciar("python3", "\"" + Path.Combine(Soporte.Raiz, "stubs", "finder", "finder.py") + "\" \"" + lista + "\""))
            {
                Soporte.EsperarPuerto("127.0.0.3", 49152);
                Soporte.EsperarPuerto("127.0.0.1", 13013);
                connect.Invoke(null, new object[] { "localhost", "Refresh" });
                Assert.Equal(new[] { "MiniBio", "IC1020FR", "LCD-0042" }, ventana.getAllRows().Select(r => r.Cells[0].Value.ToString()));

                // Removing the IC1020FR line and refreshing must drop that row and keep the others
                // in order.
                File.WriteAllText(lista, "ICminiBIO\tS1\tCOM7\nIC1020FRLCD\tX\t127.0.0.3\n");
                connect.Invoke(null, new object[] { "localhost", "Refresh" });
                Assert.Equal(new[] { "MiniBio", "LCD-0042" }, ventana.getAllRows().Select(r => r.Cells[0].Value.ToString()));

                // una respuesta de más de 256 bytes: todas las filas, ninguna cortada
                string[] puertos = new[] { "COM7", "127.0.0.3" }.Concat(Enumerable.Range(10, 18).Select(i => "COM" + i)).ToArray();
                // Adds 18 ICminiPRO lines on COM10..COM27, so the finder's reply exceeds 256
                // bytes; column 2 must then list all 20 ports in the finder's order.
                File.WriteAllText(lista, "ICminiBIO\tS1\tCOM7\nIC1020FRLCD\tX\t127.0.0.3\n" + string.Concat(puertos.Skip(2).Select(p => "ICminiPRO\tS" + p + "\t" + p + "\n")));
                connect.Invoke(null, new object[] { "localhost", "Refresh" });
                Assert.Equal(puertos, ventana.getAllRows().Select(r => r.Cells[2].Value.ToString()));

                // An empty list from the finder must empty the grid.
                File.WriteAllText(lista, "");
                connect.Invoke(null, new object[] { "localhost", "Refresh" });
                Assert.Equal(0, ventana.CountRows());
            }
        }

        [Fact]
        public void LoginRefusesEmptyAndWrongPasswords()
        {
            using (LoginScreen login = new LoginScreen(false, true))
            {
                login.Show();
                TextBox password = login.Controls.OfType<TextBox>().Single();
                Button aceptar = login.Controls.OfType<Button>().Single(b => b.Text == "Accept");
                // An empty password leaves DialogResult None, and so does a wrong one.
                aceptar.PerformClick();
                Assert.Equal(DialogResult.None, login.DialogResult);
                password.Text = "not-the-password";
                aceptar.PerformClick();
                Assert.Equal(DialogResult.None, login.DialogResult);
                // Cancel is checked through its DialogResult property rather than by clicking it.
                Assert.Equal(DialogResult.Cancel, login.Controls.OfType<Button>().Single(b => b.Text == "Cancel").DialogResult);
            }
        }

        [Fact]
        public void TexasOnlyButtonsAreNotAvailableOnAnIC1020FRRow()
        {
            BioUpdateF ventana = new BioUpdateF();
            try
            {
                // Productive mode is switched off again with StartProductivo(false) in finally,
                // before the window is disposed.
                ventana.StartProductivo(true);
                ventana.Show();
                ventana.AddCosoRow(Program.ic1020FRName, "001A2B3C4D5E", "127.0.0.2");
                TextBox resultado = Controles(ventana).OfType<TextBox>().Single(t => t.Multiline);
                // Each Texas-only button, clicked with an IC1020FR row present, must write
                // "<button>: not available for IC1020FR" into the single multiline text box.
                foreach (string boton in new[] { "Status", "IntTest", "BiTest", "PpTest", "PprodBlock", "Delete tickets", "Atomic check" })
                {
                    Controles(ventana).OfType<Button>().Single(b => b.Text == boton).PerformClick();
                    Assert.Equal(boton + ": not available for IC1020FR", resultado.Text);
                }
            }
            finally
            {
                ventana.StartProductivo(false);
                ventana.Dispose();
            }
        }

        private static IEnumerable<Control> Controles(Control padre)
        {
            // Walks the control tree depth-first, parent before children, so buttons and text
            // boxes inside nested containers are found too.
            return padre.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controles(c)));
        }

        [Fact]
        public void DownloadFirmGetsAndDecryptsThePackageTheDatNames()
        {
            string carpeta = Soporte.CarpetaNueva();
            // The 3000 bytes are i*7 truncated to a byte (0, 7, 14, … wrapping past 255), so the
            // content is not all one value.
            byte[] firmware = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            Soporte.Paquete(carpeta, "firmwarebio.dat", "MINIBIO_2.10.bin", firmware);
            using (Soporte.ServidorHttp(carpeta, 18081, out string url))
            {
                Program.firmPath = url;
                IncubadoraTexas incubadora = new IncubadoraTexas("MiniBio", "COM7");
                Assert.True(incubadora.DownloadFirm("firmwarebio.dat"));
                // The decrypted entry lands in the temp folder as decry.dat, and the downloaded
                // package is not left there under its own name.
                Assert.Equal(firmware, File.ReadAllBytes(Path.GetTempPath() + "decry.dat"));
                Assert.Equal("MINIBIO_2.10.bin", incubadora.GetNewFirmVer());
                Assert.False(File.Exists(Path.GetTempPath() + "MINIBIO_2.10.bin"));

                // A dat file that the server does not hold makes DownloadFirm return false.
                Assert.False(incubadora.DownloadFirm("firmwarepro.dat"));
            }
        }
    }
}
