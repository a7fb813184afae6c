namespace Alnotor.MobileSMARTS.Desktop
{
    using System.Windows;
    using System.Windows.Controls;
    using Alnotor.MobileSMARTS.Desktop.ViewModels;
    using Alnotor.Warehouse;
    using Microsoft.Win32;
}
