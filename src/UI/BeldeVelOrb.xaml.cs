/*
 * Decorative orb control whose layered ellipses and named scale transforms are declared in its
 * XAML.
 */
using System.Windows.Controls;

namespace BeldeVel.UI
{
    public partial class BeldeVelOrb : UserControl
    {
        public BeldeVelOrb()
        {
            InitializeComponent();
        }
    }
}
