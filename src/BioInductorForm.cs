/*
 * A fixed-size modal dialog, centred on screen, that tells the user to connect the phones;
 * BasicBinaryDevice shows it with ShowDialog and disposes it afterwards.
 */
using System.Windows.Forms;

namespace iolib
{
    /// <summary>
    /// Asks the user to connect the phones before a measurement.
    /// </summary>
    internal class BioInductorForm : Form
    {
        public BioInductorForm()
        {
            Text = "Bio-inductor";
            Width = 320;
            Height = 140;
            StartPosition = FormStartPosition.CenterScreen;

            var label = new Label { Text = "Connect the phones to the device, then try again.", Left = 12, Top = 12, Width = 290 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 120, Top = 50 };

            Controls.Add(label);
            Controls.Add(ok);
            // With the OK button as AcceptButton, Enter closes the dialog with DialogResult.OK.
            AcceptButton = ok;
        }
    }
}
