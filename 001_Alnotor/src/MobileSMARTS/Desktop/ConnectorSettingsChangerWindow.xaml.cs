using Alnotor.MobileSMARTS.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.MobileSMARTS.Desktop
{
}
