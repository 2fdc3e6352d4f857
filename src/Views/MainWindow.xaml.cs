using System.Windows;

namespace PrineVio.Views;

/// <summary>
/// The desktop program's one window; its DataContext is a FigmaBuilderViewModel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
