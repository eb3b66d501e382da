/*
 * Starts the program with the main window.
 */
using System.Windows;

namespace BriveRen;

public partial class App : Application
{
}
