/*
 * Shows a modal prompt for an archive's base name and format, and closes with a PackResult holding
 * the final file name and format, or with null on cancel. The suggested name is shown without any
 * archive extension, and OK appends the one that matches the chosen format.
 */
using System;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using Welnovo.Commander.Services;

namespace Welnovo.Commander.Views
{
    public partial class PackDialog : Window
    {
        public PackDialog(string suggestedBaseName)
        {
            InitializeComponent();
            // For example, "photos.tgz" is shown as "photos".
            NameBox.Text = StripArchiveExt(suggestedBaseName);
            // Focus and selection are applied once the window opens, so typing replaces the whole
            // suggested name.
            Opened += (_, _) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        private void OnOk(object? sender, RoutedEventArgs e)
        {
            var baseName = NameBox.Text?.Trim() ?? string.Empty;
            // An empty or whitespace-only name keeps the dialog open instead of closing.
            if (string.IsNullOrEmpty(baseName)) { NameBox.Focus(); return; }

            // If neither tar option is checked, the format falls back to Zip.
            var format = TarBz2Radio.IsChecked == true ? ArchiveFormat.TarBz2
                      : TarGzRadio.IsChecked == true ? ArchiveFormat.TarGz
                      : ArchiveFormat.Zip;
            var ext = format switch
            {
                ArchiveFormat.TarGz => ".tar.gz",
                ArchiveFormat.TarBz2 => ".tar.bz2",
                _ => ".zip"
            };
            // Strip whatever archive extension the user typed, then append the canonical
            // one so switching formats never leaves a mismatched extension behind.
            Close(new PackResult(StripArchiveExt(baseName) + ext, format));
        }

        private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

        /// <summary>
        /// Removes at most one suffix, ignoring case: "Data.TAR.GZ" gives "Data", but "a.zip.zip"
        /// gives "a.zip".
        /// </summary>
        private static string StripArchiveExt(string name)
        {
            if (name.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase)) return name[..^8];
            if (name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)) return name[..^7];
            if (name.EndsWith(".tbz2", StringComparison.OrdinalIgnoreCase)) return name[..^5];
            if (name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase)) return name[..^4];
            if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return name[..^4];
            return name;
        }
    }
}
