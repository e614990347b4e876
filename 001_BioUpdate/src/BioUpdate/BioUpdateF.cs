/*
 * Builds the main window: a read-only grid of incubators (name, serial/MAC, port/address), and
 * stacked button panels whose visibility follows the mode switches. Outside callers fill the grid
 * through the table methods. Each button wraps a job lambda in Trabajo. Trabajo turns the selected
 * row into an IncubadoraTexas or IncubadoraFRT and runs the lambda on a BackgroundWorker while
 * Program.updating is true. It then writes the outcome to the result box and to Program.Logger.
 * Static fields hold the modes and the current window, so ShowInfoMessage can reach the label from
 * worker threads.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BioUpdate.Enums;
using BioUpdate.Utils;

namespace BioUpdate
{
    /// <summary>
    /// Ventana principal: la lista de incubadoras que ve el Finder (Program.Connect la refresca) y
    /// los trabajos sobre la fila elegida, cada uno en un BackgroundWorker.
    /// </summary>
    public class BioUpdateF : Form
    {
        /// <summary>
        /// StartProductivo and StartDevelop both read these two flags, and the production panel
        /// shows while either one is true.
        /// </summary>
        public static bool developMode;
        public static bool productivoMode;
        /// <summary>
        /// When true, a finished "Update firmware" job starts itself again on the same row until
        /// the window begins closing.
        /// </summary>
        public static bool TestingFR;
        /// <summary>
        /// Starts as Evnoria and is replaced only through StartOem.
        /// </summary>
        public static Oem oemMode = Oem.Evnoria;
        /// <summary>
        /// Set by the constructor, so a second window would replace the first as the target of
        /// ShowInfoMessage.
        /// </summary>
        private static BioUpdateF instancia;

        private readonly DataGridView tabla = new DataGridView();
        private readonly PictureBox logo = new PictureBox();
        private readonly ProgressBar progreso = new ProgressBar();
        private readonly Label infoLabel = new Label();
        private readonly TextBox resultado = new TextBox();
        private readonly FlowLayoutPanel botones = new FlowLayoutPanel();
        private readonly FlowLayoutPanel botonesProductivo = new FlowLayoutPanel();
        private readonly FlowLayoutPanel botonesDevelop = new FlowLayoutPanel();
        private readonly FlowLayoutPanel botonesLCD = new FlowLayoutPanel();
        private readonly TextBox loteBox = new TextBox();
        private readonly TextBox serieBox = new TextBox();
        private readonly TextBox macBox = new TextBox();
        private readonly TextBox tempBox = new TextBox();
        private readonly CheckBox formatSD = new CheckBox();
        /// <summary>
        /// Both paths are chosen in the develop panel and are copied into every incubator that
        /// Incubadora builds; a cancelled dialog leaves them unchanged.
        /// </summary>
        private string firmFile = "";
        private string esp32File = "";
        /// <summary>
        /// Set on FormClosing so that the TestingFR loop in Trabajo's completion handler stops
        /// there.
        /// </summary>
        private bool cerrando;

        public BioUpdateF()
        {
            instancia = this;
            Size = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;

            tabla.Dock = DockStyle.Fill;
            tabla.AllowUserToAddRows = false;
            tabla.AllowUserToDeleteRows = false;
            tabla.ReadOnly = true;
            tabla.MultiSelect = false;
            tabla.RowHeadersVisible = false;
            tabla.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            tabla.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            tabla.Columns.Add("Nombre", "Incubator");
            tabla.Columns.Add("Campo", "Serial / MAC");
            tabla.Columns.Add("Direccion", "Port / Address");

            logo.Dock = DockStyle.Top;
            logo.Height = 80;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = Properties.Resources.LOGOTIPO_EVNORIA_AZUL___Rev_1;

            Panel abajo = new Panel { Dock = DockStyle.Bottom, Height = 300 };
            resultado.Dock = DockStyle.Fill;
            resultado.Multiline = true;
            resultado.ReadOnly = true;
            resultado.ScrollBars = ScrollBars.Vertical;
            progreso.Dock = DockStyle.Top;
            infoLabel.Dock = DockStyle.Top;
            infoLabel.Height = 24;
            // All four panels dock to the top and size to their buttons; the three optional panels
            // start hidden.
            foreach (FlowLayoutPanel panel in new[] { botonesLCD, botonesDevelop, botonesProductivo, botones })
            {
                panel.Dock = DockStyle.Top;
                panel.AutoSize = true;
            }
            botonesProductivo.Visible = false;
            botonesDevelop.Visible = false;
            botonesLCD.Visible = false;
            // Docked controls added later take their edge first. So botones ends up on top, then
            // the production, develop and LCD panels, the label and the progress bar, and
            // resultado fills what is left. The form does the same with logo, abajo and tabla.
            abajo.Controls.Add(resultado);
            abajo.Controls.Add(progreso);
            abajo.Controls.Add(infoLabel);
            abajo.Controls.Add(botonesLCD);
            abajo.Controls.Add(botonesDevelop);
            abajo.Controls.Add(botonesProductivo);
            abajo.Controls.Add(botones);

            // With no row selected, FilaElegida returns null and Trabajo looks up the selection
            // again and stops.
            Boton(botones, "Update firmware", (s, e) => ActualizarFila(FilaElegida()));
            Boton(botones, "Sync clock", (s, e) => Trabajo("Sync clock", (inc, w, a) => inc.ClockSync()));
            Boton(botones, "Open log", (s, e) => AbrirLog());

            Campo(botonesProductivo, "Lot", loteBox);
            Campo(botonesProductivo, "Serial", serieBox);
            Campo(botonesProductivo, "MAC", macBox);
            Boton(botonesProductivo, "Config", (s, e) => Trabajo("Config", (inc, w, a) => inc.ConfigMode(loteBox.Text, serieBox.Text, macBox.Text)));
            Campo(botonesProductivo, "Temp", tempBox);
            Boton(botonesProductivo, "Calib", (s, e) => Trabajo("Calib", (inc, w, a) => inc.Calib(tempBox.Text)));
            Boton(botonesProductivo, "LED calib", (s, e) => Trabajo("LED calib", (inc, w, a) => inc.LedCalib()));
            // Passing true for soloTexas makes Trabajo reject non-Texas rows before any cast to
            // IncubadoraTexas in these lambdas can run.
            Boton(botonesProductivo, "Status", (s, e) => Trabajo("Status", (inc, w, a) => inc.GetStatus(), true));
            Boton(botonesProductivo, "IntTest", (s, e) => Trabajo("IntTest", (inc, w, a) => inc.IntTest(), true));
            Boton(botonesProductivo, "BiTest", (s, e) => Trabajo("BiTest", (inc, w, a) => inc.BiTest(), true));
            Boton(botonesProductivo, "PpTest", (s, e) => Trabajo("PpTest", (inc, w, a) => inc.PpTest(), true));
            Boton(botonesProductivo, "PprodBlock", (s, e) => Trabajo("PprodBlock", (inc, w, a) => inc.PprodBlock(), true));
            Boton(botonesProductivo, "Delete tickets", (s, e) => Trabajo("Delete tickets", (inc, w, a) => inc.DeleteTickets(), true));
            Boton(botonesProductivo, "Print tickets", (s, e) => Trabajo("Print tickets", (inc, w, a) => ((IncubadoraTexas)inc).PrintTicketsCommand(), true));
            Boton(botonesProductivo, "Get OEM", (s, e) => Trabajo("Get OEM", (inc, w, a) => ((IncubadoraTexas)inc).GetOEM(), true));
            // soloFRT is true here, so only IncubadoraFRT rows reach the casts.
            Boton(botonesProductivo, "Firmware version", (s, e) => Trabajo("Firmware version", (inc, w, a) => ((IncubadoraFRT)inc).GetFirmVersion(((IncubadoraFRT)inc).RemoteIP), false, true));
            Boton(botonesProductivo, "Atomic check", (s, e) => Trabajo("Atomic check", (inc, w, a) => inc.Do_Atomic_Check(), true));

            Boton(botonesDevelop, "Firmware file...", (s, e) => firmFile = ElegirArchivo(firmFile));
            Boton(botonesDevelop, "ESP32 file...", (s, e) => esp32File = ElegirArchivo(esp32File));

            formatSD.Text = "Format SD";
            formatSD.AutoSize = true;
            botonesLCD.Controls.Add(formatSD);
            // The Format SD box is read when the job starts, in Incubadora, not when it is ticked.
            Boton(botonesLCD, "Update screen", (s, e) => Trabajo("Update screen", (inc, w, a) => ((IncubadoraFRT)inc).UpdateScreen(((IncubadoraFRT)inc).RemoteIP, w), false, true));

            Controls.Add(tabla);
            Controls.Add(abajo);
            Controls.Add(logo);
            FormClosing += (s, e) => cerrando = true;
        }

        private static void Boton(FlowLayoutPanel panel, string texto, EventHandler click)
        {
            Button boton = new Button { Text = texto, AutoSize = true };
            boton.Click += click;
            panel.Controls.Add(boton);
        }

        private static void Campo(FlowLayoutPanel panel, string texto, TextBox caja)
        {
            // The label gets 6 pixels of top padding before the text box that follows it.
            panel.Controls.Add(new Label { Text = texto, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            caja.Width = 110;
            panel.Controls.Add(caja);
        }

        /// <summary>
        /// Muestra el texto en la ventana; lo llaman las incubadoras desde el hilo del worker.
        /// </summary>
        public static void ShowInfoMessage(string message)
        {
            // Reads the static once, so the checks and the update below all use the same window.
            BioUpdateF ventana = instancia;
            if (ventana == null || ventana.IsDisposed)
            {
                return;
            }
            // Before the handle exists InvokeRequired is false and the label is set directly.
            // BeginInvoke queues the change without making the worker wait for the UI thread.
            if (ventana.IsHandleCreated && ventana.InvokeRequired)
            {
                ventana.BeginInvoke(new Action(() => ventana.infoLabel.Text = message));
            }
            else
            {
                ventana.infoLabel.Text = message;
            }
        }

        #region Tabla

        public int CountRows()
        {
            return tabla.Rows.Count;
        }

        /// <summary>
        /// A copy, so the caller can delete rows while it iterates.
        /// </summary>
        public DataGridViewRow[] getAllRows()
        {
            // The array is built once, so removing rows from the grid does not change it.
            return tabla.Rows.Cast<DataGridViewRow>().ToArray();
        }

        public void DeleteRow(DataGridViewRow row)
        {
            tabla.Rows.Remove(row);
        }

        public bool Existe(string nombre, string campo, string direccion)
        {
            // Cells are compared as text, and a row matches only when name, serial/MAC and address
            // are all equal.
            return getAllRows().Any(row => row.Cells[0].Value.ToString() == nombre && row.Cells[1].Value.ToString() == campo && row.Cells[2].Value.ToString() == direccion);
        }

        public void AddCosoRow(string nombre, string campo, string direccion)
        {
            tabla.Rows.Add(nombre, campo, direccion);
        }

        public void ClearTable()
        {
            tabla.Rows.Clear();
        }

        #endregion

        #region Modos

        public void StartProductivo(bool activo)
        {
            productivoMode = activo;
            // Leaving production mode keeps the panel visible while develop mode is on.
            botonesProductivo.Visible = activo || developMode;
        }

        public void StartDevelop(bool activo)
        {
            developMode = activo;
            // Develop mode always shows the production panel too; the file panel follows develop
            // alone.
            botonesProductivo.Visible = activo || productivoMode;
            botonesDevelop.Visible = activo;
        }

        public void StartLCDpata(bool activo)
        {
            botonesLCD.Visible = activo;
        }

        /// <summary>
        /// An OEM's mode: its firmware names (oemMode) and its logo.
        /// </summary>
        private void StartOem(Oem oem, Image logotipo)
        {
            oemMode = oem;
            logo.Image = logotipo;
        }

        public void StartSolletro()
        {
            StartOem(Oem.Solletro, Properties.Resources.Solletro_logo);
        }

        public void StartAsp()
        {
            StartOem(Oem.Asp, Properties.Resources.Asp_logo);
        }

        public void StartMinenia()
        {
            StartOem(Oem.Minenia, Properties.Resources.Minenia_logo);
        }

        public void StartSolmemex()
        {
            StartOem(Oem.Solmemex, Properties.Resources.Solmemex_logo);
        }

        public void StartBellebex()
        {
            StartOem(Oem.Bellebex, Properties.Resources.Bellebex_logo);
        }

        #endregion

        #region Trabajos

        private string[] FilaElegida()
        {
            // CurrentRow is null when the grid is empty or has no current cell.
            DataGridViewRow fila = tabla.CurrentRow;
            if (fila == null)
            {
                resultado.Text = "Select an incubator first.";
                return null;
            }
            // Order is name, serial/MAC, address; Incubadora and Trabajo index it that way.
            return new[] { fila.Cells[0].Value.ToString(), fila.Cells[1].Value.ToString(), fila.Cells[2].Value.ToString() };
        }

        /// <summary>
        /// The incubator of a row: the Texas models by COM or DFU port, the IC1020FR by address and
        /// MAC; other rows (the LCDs) have no jobs.
        /// </summary>
        private IncubadoraBase Incubadora(string[] fila)
        {
            // Case labels must be constants, so these names are compile-time constants on Program.
            switch (fila[0])
            {
                case Program.miniBioName:
                case Program.miniProName:
                case Program.ic1020FRLCName:
                case Program.nanoBioName:
                case Program.nanoPROName:
                case Program.photonName:
                case Program.hyperName:
                case Program.cavitestName:
                    // Texas models are built from the name and the port column; the serial column
                    // is not used.
                    IncubadoraTexas texas = new IncubadoraTexas(fila[0], fila[2]);
                    texas.setFirmFile(firmFile);
                    texas.setEsp32File(esp32File);
                    return texas;
                case Program.ic1020FRName:
                    // The FRT is built from the address and MAC columns. GetLocalIPAddress is
                    // called before the job runs.
                    IncubadoraFRT frt = new IncubadoraFRT(fila[2], fila[1]);
                    frt.GetLocalIPAddress();
                    frt.setFirmFile(firmFile);
                    frt.wipeOutSD = formatSD.Checked;
                    return frt;
                default:
                    return null;
            }
        }

        private void ActualizarFila(string[] fila)
        {
            Trabajo("Update firmware", (inc, w, a) =>
            {
                int n = inc.UpdateFirm(w, a);
                // A zero code becomes "OK, firmware" plus the new version. Any other code stays a
                // boxed int, so the completion handler prints it with its GlobalError name. An
                // undefined value prints its number twice, for example "5 5".
                return n == 0 ? (object)("OK, firmware " + inc.GetNewFirmVer()) : n;
            }, false, false, fila);
        }

        /// <summary>
        /// Runs a job on the selected row in a BackgroundWorker, with Program.updating true until it
        /// ends, and shows its result: a code with its GlobalError name, or the text as it came.
        /// </summary>
        private void Trabajo(string titulo, Func<IncubadoraBase, BackgroundWorker, DoWorkEventArgs, object> trabajo, bool soloTexas = false, bool soloFRT = false, string[] fila = null)
        {
            // ActualizarFila passes its row explicitly, so TestingFR retries reuse that row and
            // not whatever is selected later.
            fila = fila ?? FilaElegida();
            // A click while another job runs is dropped with no message.
            if (fila == null || Program.updating)
            {
                return;
            }
            IncubadoraBase incubadora = Incubadora(fila);
            if (incubadora == null || (soloTexas && !(incubadora is IncubadoraTexas)) || (soloFRT && !(incubadora is IncubadoraFRT)))
            {
                resultado.Text = titulo + ": not available for " + fila[0];
                return;
            }
            // The flag is set here on the UI thread and cleared in RunWorkerCompleted, which
            // BackgroundWorker raises on the thread that started it.
            Program.updating = true;
            progreso.Value = 0;
            resultado.Text = titulo + " " + fila[0] + " " + fila[2] + "...";
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (s, e) => e.Result = trabajo(incubadora, worker, e);
            // ProgressBar.Value throws outside its 0–100 range, so a report of 120 is shown as 100
            // and -5 as 0.
            worker.ProgressChanged += (s, e) => progreso.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            worker.RunWorkerCompleted += (s, e) =>
            {
                Program.updating = false;
                // e.Error is checked first because reading e.Result after the job threw raises an
                // exception.
                string texto = e.Error != null ? "Error: " + e.Error.Message : (e.Result is int n ? n + " " + (GlobalError)n : e.Result.ToString());
                Program.Logger(titulo + " " + fila[0] + ": " + texto);
                resultado.Text = titulo + " " + fila[0] + " " + fila[2] + ": " + texto;
                // Only the "Update firmware" title loops, and only while the window is not
                // closing.
                if (TestingFR && titulo == "Update firmware" && !cerrando)
                {
                    ActualizarFila(fila);
                }
            };
            worker.RunWorkerAsync();
        }

        private void AbrirLog()
        {
            try
            {
                // A failure to open the log is shown in the result box, not thrown.
                Program.OpenCurrentLog();
            }
            catch (Exception ex)
            {
                resultado.Text = "Open log: " + ex.Message;
            }
        }

        private string ElegirArchivo(string actual)
        {
            using (OpenFileDialog dialogo = new OpenFileDialog())
            {
                // Cancelling returns the previous path unchanged.
                if (dialogo.ShowDialog(this) != DialogResult.OK)
                {
                    return actual;
                }
                // The chosen path is echoed in the info label.
                infoLabel.Text = dialogo.FileName;
                return dialogo.FileName;
            }
        }

        #endregion
    }
}
