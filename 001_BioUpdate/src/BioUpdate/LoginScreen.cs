/*
 * Shows a fixed-size password dialog. Its Accept handler hashes the typed text with
 * Utilities.HashPascalAlternative and compares the result with one of two stored hashes, chosen
 * once in the constructor. The caller reads the outcome from DialogResult: Yes for a match, Cancel
 * from the Cancel button or Esc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BioUpdate
{
    /// <summary>
    /// Login de los modos productivo y desarrollo: Yes solo cuando el hash de la contraseña es el
    /// guardado para el modo; Cancel sale del programa.
    /// </summary>
    public class LoginScreen : Form
    {
        private const string hashProductivo = "Yht9ySmaul0LhdPFH40ThReGduX5/VRsaGHANyybWls=";
        private const string hashDevelop = "A6bg/24+uPkyx+J7rPpRied+yNxUEzByMDlIgCnMf+4=";

        private readonly string hashGuardado;
        private readonly TextBox passwordBox = new TextBox();
        private readonly Label mensaje = new Label();

        public LoginScreen(bool productivo, bool develop)
        {
            // The stored hash is fixed for the dialog's lifetime: with develop true only the
            // password hashing to hashDevelop is accepted, otherwise only the one hashing to
            // hashProductivo.
            hashGuardado = develop ? hashDevelop : hashProductivo;
            Text = develop ? "Login - Desarrollo" : "Login - Productivo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(300, 110);

            Controls.Add(new Label { Text = "Password", Location = new Point(10, 14), AutoSize = true });
            passwordBox.UseSystemPasswordChar = true;
            passwordBox.SetBounds(80, 10, 210, 24);
            mensaje.SetBounds(10, 42, 280, 24);
            mensaje.ForeColor = Color.Red;
            Button aceptar = new Button { Text = "Accept" };
            aceptar.SetBounds(130, 72, 75, 28);
            aceptar.Click += Aceptar_Click;
            // Cancel closes the dialog through its own DialogResult without any check, and because
            // it is the CancelButton, Esc does the same.
            Button cancelar = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancelar.SetBounds(215, 72, 75, 28);
            Controls.Add(passwordBox);
            Controls.Add(mensaje);
            Controls.Add(aceptar);
            Controls.Add(cancelar);
            // With AcceptButton set, pressing Enter in the password box runs Aceptar_Click just as
            // a click would.
            AcceptButton = aceptar;
            CancelButton = cancelar;
        }

        private void Aceptar_Click(object sender, EventArgs e)
        {
            // An empty box is refused before any hashing, so nothing is logged and DialogResult
            // stays None, which keeps a modal dialog open.
            if (passwordBox.Text == "")
            {
                mensaje.Text = "Enter the password.";
                return;
            }
            // A mismatch logs, shows a message and clears the box, leaving DialogResult None so
            // the user can try again.
            if (Utilities.HashPascalAlternative(passwordBox.Text) != hashGuardado)
            {
                Program.Logger("Contraseña incorrecta");
                mensaje.Text = "Wrong password.";
                passwordBox.Clear();
                return;
            }
            // Yes is set only here, after a hash match, so Yes is the one result that means the
            // password was correct.
            DialogResult = DialogResult.Yes;
        }
    }
}
