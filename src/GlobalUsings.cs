global using System.IO;
global using System.Diagnostics;
global using System.Windows;
global using System.Windows.Media;
