using System.Windows;

namespace ZalmeLia.App;

/// <summary>
/// The application Program.Main creates; App.xaml opens MainWindow and holds the shared styles.
/// </summary>
public partial class App : Application
{
}
