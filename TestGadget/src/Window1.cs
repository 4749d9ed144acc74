/*
 * Window1 is a Grid whose children come from the compiled window1.xaml resource, loaded at most
 * once because _contentLoaded is set before LoadComponent runs.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TestGadget
{
    public partial class Window1 : Grid, IComponentConnector
    {
        private bool _contentLoaded;

        [global::System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new("/TestGadget;component/window1.xaml", System.UriKind.Relative);

            global::System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // No element is wired up here; connectionId and target are ignored.
            _contentLoaded = true;
        }
    }
}
