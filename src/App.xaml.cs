/*
 * The application: App.xaml holds the shared styles the screens look up by key and starts the
 * main window.
 */
using System.Windows;

namespace DralaTra;

public partial class App : Application
{
}
