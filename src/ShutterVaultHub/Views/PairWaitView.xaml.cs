/*
 * Code-behind that only loads the control's markup.
 */
using System.Windows.Controls;

namespace ShutterVaultHub.Views;

public partial class PairWaitView : UserControl
{
    public PairWaitView() => InitializeComponent();
}
