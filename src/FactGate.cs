using System;
using System.Windows.Forms;

namespace FenlaLor
{
    /// <summary>
    /// Master-only gate for the Facturación configuration.
    ///
    /// Whether an employee is the Master admin is decided by BackupDb.IsMaster.
    /// Other admins get a "Solo el administrador principal" notice instead of the form.
    ///
    /// Already logged in as the Master? Pass — no extra prompt.
    /// Otherwise pop an AdminLoginForm and verify the entered EmpleadoID is Master.
    /// </summary>
    internal static class FactGate
    {
        /// <summary>Return true if the caller is allowed into Facturación. May show prompts.</summary>
        public static bool Master(IWin32Window owner)
        {
            // Already Master? Skip the prompt.
            try { if (BackupDb.IsMaster(Program.AdminId)) return true; }
            catch { }

            // If the check above throws, the code falls through to this prompt instead of granting
            // or refusing at once.
            try
            {
                using (var f = new AdminLoginForm())
                {
                    f.AsLogin = false;
                    f.ApplyPurpose();
                    // Any result other than OK, such as closing the prompt, denies access.
                    if (f.ShowDialog(owner) != DialogResult.OK) return false;
                    // This checks the employee entered in the prompt, not Program.AdminId, which
                    // this method never changes.
                    if (BackupDb.IsMaster(f.EmpId)) return true;
                    MessageBox.Show(
                        "Solo el administrador principal puede abrir la configuracion de facturacion.",
                        "Acceso restringido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure while prompting or checking denies access after showing the reason.
                MessageBox.Show("No se pudo verificar el administrador: " + ex.Message, "Acceso",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
