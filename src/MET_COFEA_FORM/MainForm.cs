/*
 * A window class that adds nothing to the WinForms Form it derives from.
 */
using System.Windows.Forms;

namespace MET_COFEA_FORM;

internal class MainForm : Form
{
}
