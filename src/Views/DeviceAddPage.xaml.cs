/*
 * Loads the XAML whose empty Body panel the page logic fills on navigation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdavel.Scada.Views;

/// <summary>Yeni istasyon (cihaz) ekleme: kod, ad, konum (il → ilçe → köy/mahalle).</summary>
public sealed partial class DeviceAddPage : Page
{
    public DeviceAddPage()
    {
        InitializeComponent();
    }
}
