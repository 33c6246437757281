/*
 * Shows a pairing QR code along with the URL and token as plain text. Changing the URL, the extra
 * URLs or the token rebuilds it, and so do loading and becoming visible again. The code encodes a
 * custom-scheme link that carries every distinct URL and the token. ShowManual only toggles the
 * Manual part's visibility.
 */
using QRCoder;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ShutterVaultHub.Views;

public partial class PairingQrControl : UserControl
{
    public static readonly DependencyProperty PairUrlProperty =
        DependencyProperty.Register(nameof(PairUrl), typeof(string), typeof(PairingQrControl), new PropertyMetadata(string.Empty, OnPairingInfoChanged));

    public static readonly DependencyProperty PairTokenProperty =
        DependencyProperty.Register(nameof(PairToken), typeof(string), typeof(PairingQrControl), new PropertyMetadata(string.Empty, OnPairingInfoChanged));

    /// <summary>
    /// Comma-separated extra URLs; blank entries and repeats of earlier entries are skipped when
    /// the code is built.
    /// </summary>
    public static readonly DependencyProperty PairUrlsProperty =
        DependencyProperty.Register(nameof(PairUrls), typeof(string), typeof(PairingQrControl), new PropertyMetadata(string.Empty, OnPairingInfoChanged));

    public static readonly DependencyProperty ShowManualProperty =
        DependencyProperty.Register(
            nameof(ShowManual), typeof(bool), typeof(PairingQrControl),
            new PropertyMetadata(true, (d, e) => ((PairingQrControl)d).Manual.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public bool ShowManual
    {
        get => (bool)GetValue(ShowManualProperty);
        set => SetValue(ShowManualProperty, value);
    }

    public string PairUrls
    {
        get => (string)GetValue(PairUrlsProperty);
        set => SetValue(PairUrlsProperty, value);
    }

    public string PairUrl
    {
        get => (string)GetValue(PairUrlProperty);
        set => SetValue(PairUrlProperty, value);
    }

    public string PairToken
    {
        get => (string)GetValue(PairTokenProperty);
        set => SetValue(PairTokenProperty, value);
    }

    public PairingQrControl()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateQr();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                UpdateQr();
            }
        };
    }

    private static void OnPairingInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PairingQrControl)d).UpdateQr();

    private void UpdateQr()
    {
        var url = PairUrl ?? string.Empty;
        var token = PairToken ?? string.Empty;
        UrlBox.Text = url;
        TokenBox.Text = token;
        // The text boxes are still updated, but with no URL there is no code, so the image is
        // cleared.
        if (string.IsNullOrWhiteSpace(url))
        {
            QrImage.Source = null;
            return;
        }

        try
        {
            // The primary URL comes first. The repeat check is ordinal, so URLs that differ only
            // in case both stay.
            var urls = new List<string> { url };
            foreach (var raw in (PairUrls ?? string.Empty).Split(','))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length > 0 && !urls.Contains(trimmed))
                {
                    urls.Add(trimmed);
                }
            }
            var payload = new System.Text.StringBuilder("homevault://pair?v=2");
            foreach (var entry in urls)
            {
                payload.Append("&u=").Append(Uri.EscapeDataString(entry));
            }
            payload.Append("&t=").Append(Uri.EscapeDataString(token));
            QrImage.Source = RenderQr(payload.ToString());
        }
        catch
        {
            // If building or rendering the code fails, the image is cleared rather than left
            // showing the previous code.
            QrImage.Source = null;
        }
    }

    private static BitmapImage RenderQr(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Uses error correction level Q, and each module is drawn 10 pixels wide.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(10));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the PNG during EndInit, so the using can dispose the stream on return;
        // Freeze makes the bitmap immutable and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
