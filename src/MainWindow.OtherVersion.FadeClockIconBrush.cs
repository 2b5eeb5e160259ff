/*
 * Gives MainWindow one shared color brush, built once from red, green and blue byte values.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ManagedBass;
using Microsoft.Win32;
using alreTia.Services;
using alreTia.Models;

namespace alreTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Being static readonly, all MainWindow instances share this single brush.
    /// </summary>
    private static readonly SolidColorBrush FadeClockIconBrush = CreateFrozenBrush(167, 139, 250);
}
