/*
 * Modal form whose only exposed value is whether its XeTeX checkbox is checked.
 */
using System.Windows.Forms;

namespace TeXFileType
{
    public partial class OptionsDialog : Form
    {
        public OptionsDialog()
        {
            InitializeComponent();
        }

        public bool UseXetex
        {
            get { return cbUseXetex.Checked; }
        }
    }
}
