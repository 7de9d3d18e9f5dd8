using System.Windows.Controls;
using TelbeRen.Core;

namespace TelbeRen.Views.Pages;

public partial class ResolutionPage : UserControl
{
    /// <summary>Everything is bound: AppHost applies the chosen resolution itself.</summary>
    public ResolutionPage(AppHost host)
    {
        InitializeComponent();
        DataContext = host;
    }
}
