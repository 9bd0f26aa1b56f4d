/*
 * Builds the look of the two maintenance dialogs. Logo loads an image from the release folder
 * named in current.txt, and Style gives every button the same flat look. MaintenanceForm and
 * DataChoiceForm each draw a header, a hint text and a row of buttons. Clicking a button stores
 * its enum value in the form's public field and closes the form, so the caller calls ShowDialog
 * and then reads Action or Choice.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class BrandVisual
{
    /// <summary>
    /// Each part of the image path goes through SafeFiles.Child, so the release name read from
    /// current.txt must stay under the base directory and avoid links. For example, "a/b" resolves
    /// to base\a\b. A missing file, a rejected name or an unreadable image all give null, and the
    /// dialogs then show no picture.
    /// </summary>
    internal static Image Logo()
    {
        try
        {
            string root = SafeFiles.Full(AppDomain.CurrentDomain.BaseDirectory);
            string release = SafeFiles.Child(root, File.ReadAllText(Path.Combine(root, "current.txt")).Trim(), true);
            string path = SafeFiles.Child(release, "adlirota_transparent.png", true);
            if (!File.Exists(path)) return null;
            // The decoded image is copied into a new Bitmap because an image from Image.FromStream
            // needs its stream to stay open; the copy lets both the stream and the original be
            // disposed here.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }
        catch { return null; }
    }

    /// <summary>
    /// Both forms style all their buttons through this method: flat, borderless, white text on the
    /// given colour, with a hand cursor.
    /// </summary>
    internal static void Style(Button button, Color color)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = color;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI Semibold", 9F);
        button.Cursor = Cursors.Hand;
    }
}

internal sealed class MaintenanceForm : Form
{
    /// <summary>
    /// Set by the clicked button just before Close, and read by the caller after ShowDialog
    /// returns.
    /// </summary>
    internal MaintenanceAction Action;

    internal MaintenanceForm()
    {
        Text = "AdliRota Bakım";
        StartPosition = FormStartPosition.CenterScreen;
        // The dialog has a fixed size and no maximise or minimise box, so the absolute control
        // coordinates below always stay in place.
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(560, 260);
        Font = new Font("Segoe UI", 10F); BackColor = Color.White;
        Panel header = new Panel { BackColor = Color.FromArgb(82, 25, 43), Dock = DockStyle.Top, Height = 94 }; Controls.Add(header);
        Image logo = BrandVisual.Logo();
        // The logo is optional, and the header is built the same way without it.
        if (logo != null) header.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(472, 10), Size = new Size(72, 72), BackColor = Color.Transparent });
        header.Controls.Add(new Label { Text = "AdliRota", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 20F), AutoSize = true, Location = new Point(28, 19) });
        Controls.Add(new Label { Text = "Onar kurulum ve kısayolları düzeltir. Değiştir programı açar.\nKaldırmada ayar ve veriler için seçim ekranı gelir.", AutoSize = true, Location = new Point(28, 115), ForeColor = Color.FromArgb(58, 48, 52) });
        // Buttons sit in one row at y 190, each starting 10 pixels after the previous one ends:
        // 28+100+10=138, 138+100+10=248, 248+160+10=418.
        AddButton("Onar", MaintenanceAction.Repair, 28, 190, 100, Color.FromArgb(107, 38, 55));
        AddButton("Değiştir", MaintenanceAction.Modify, 138, 190, 100, Color.FromArgb(107, 38, 55));
        AddButton("Kaldırmaya Devam Et", MaintenanceAction.Remove, 248, 190, 160, Color.FromArgb(163, 42, 42));
        AddButton("Vazgeç", MaintenanceAction.Cancel, 418, 190, 112, Color.FromArgb(112, 101, 105));
    }

    private void AddButton(string label, MaintenanceAction action, int x, int y, int width, Color color)
    {
        Button button = new Button { Text = label, Width = width, Height = 40, Location = new Point(x, y) };
        BrandVisual.Style(button, color);
        // The delegate captures this call's action parameter, so each button records its own value
        // and not the last one added.
        button.Click += delegate { Action = action; Close(); };
        Controls.Add(button);
    }
}

internal sealed class DataChoiceForm : Form
{
    /// <summary>
    /// Set by the clicked button before Close, and read by Main after ShowDialog to decide whether
    /// local data is also deleted.
    /// </summary>
    internal DataChoice Choice;

    internal DataChoiceForm()
    {
        Text = "AdliRota Kaldır";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(600, 260);
        Font = new Font("Segoe UI", 10F); BackColor = Color.White;
        Panel header = new Panel { BackColor = Color.FromArgb(82, 25, 43), Dock = DockStyle.Top, Height = 82 }; Controls.Add(header);
        Image logo = BrandVisual.Logo(); if (logo != null) header.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(516, 8), Size = new Size(64, 64), BackColor = Color.Transparent });
        header.Controls.Add(new Label { Text = "AdliRota Kaldırma", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 18F), AutoSize = true, Location = new Point(28, 20) });
        Controls.Add(new Label { Text = "Program kaldırılır. Yerel hesaplar, lisans, ayarlar, veritabanı ve belgeler için aşağıdan güvenli seçiminizi yapın.", AutoSize = false, Size = new Size(540, 46), Location = new Point(29, 105), ForeColor = Color.FromArgb(58, 48, 52) });
        // Same row rule as the maintenance form: 28+170+10=208 and 208+200+10=418.
        AddButton("Ayarları Sakla", DataChoice.KeepSettings, 28, 180, 170, Color.FromArgb(107, 38, 55));
        AddButton("Ayarları ve Verileri Sil", DataChoice.DeleteSettings, 208, 180, 200, Color.FromArgb(163, 42, 42));
        AddButton("Vazgeç", DataChoice.Cancel, 418, 180, 150, Color.FromArgb(112, 101, 105));
    }

    private void AddButton(string label, DataChoice choice, int x, int y, int width, Color color)
    {
        Button button = new Button { Text = label, Width = width, Height = 42, Location = new Point(x, y) };
        BrandVisual.Style(button, color);
        button.Click += delegate { Choice = choice; Close(); };
        Controls.Add(button);
    }
}

/// <summary>
/// What the maintenance dialog asks for. Cancel comes first, so a dialog closed with its title-bar X
/// leaves Action at its default and Main reads that as Cancel.
/// </summary>
internal enum MaintenanceAction { Cancel, Repair, Modify, Remove }

/// <summary>
/// What the data-choice dialog asks for; Cancel is the default for the same reason.
/// </summary>
internal enum DataChoice { Cancel, KeepSettings, DeleteSettings }
