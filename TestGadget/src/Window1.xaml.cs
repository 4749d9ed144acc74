using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Controls;

namespace TestGadget
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Grid
    {
        public Window1()
        {
            // Builds the Viewbox child from markup; without it DocumentRoot stays null.
            InitializeComponent();
        }
    }
}
