/*
 * A dialog for a voucher code, closed by OK or Cancel with their DialogResult.
 */
using System.Windows.Forms;

namespace ZalleLor
{
    public partial class frmAddVoucher : Form
    {
        public frmAddVoucher()
        {
            InitializeComponent();
        }
    }
}
