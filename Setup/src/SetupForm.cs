/*
 * A setup dialog collects a target folder and a licence acceptance, then runs Installer.Install on
 * a worker thread while the UI thread shows its progress. The busy, installed and cancelRequested
 * flags are shared between the button handlers, the FormClosing handler and the worker's
 * callbacks. They decide whether Cancel closes the window or only asks the worker to stop. After a
 * successful install the dialog starts the program found by Installer.FindLauncher, or else turns
 * the install button into a close button.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupForm : Form
{
  readonly TextBox destination;
  readonly Button install, browse, cancel;
  readonly ProgressBar bar;
  readonly Label status;
  readonly CheckBox acceptLicense;
  /// <summary>
  /// Written on the UI thread and read by the worker's cancel callback, so it is volatile.
  /// </summary>
  volatile bool cancelRequested;
  bool busy;
  bool installed;

  // AdliRota marka logosu kuruluma gömülü logodan yüklenir.
  static Image BrandImage()
  {
    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
    {
      if (s == null) return null;
      // The image is copied into a new Bitmap because an image from Image.FromStream needs its
      // stream to stay open, and this stream is disposed on return.
      using (var img = Image.FromStream(s)) return new Bitmap(img);
    }
  }

  internal SetupForm()
  {
    destination = new TextBox();
    install = new Button();
    browse = new Button();
    cancel = new Button();
    bar = new ProgressBar();
    status = new Label();
    acceptLicense = new CheckBox();
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    DoubleBuffered = true;
    SuspendLayout();
    Text = "AdliRota Kurulum • " + Installer.Version;
    ClientSize = new Size(650, 355); StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new Font("Segoe UI", 10);
    BackColor = Color.White;
    Label title = new Label(), welcome = new Label(), note = new Label(); PictureBox logo = new PictureBox();
    title.Text = "AdliRota"; title.Font = new Font("Segoe UI", 25, FontStyle.Bold); title.ForeColor = Color.FromArgb(85,30,47); title.Location = new Point(25, 20); title.AutoSize = true; Controls.Add(title);
    welcome.Text = "Bizi tercih ettiğiniz için teşekkür ediyoruz, hoş geldiniz."; welcome.Font = new Font("Segoe UI", 11, FontStyle.Bold); welcome.ForeColor=Color.FromArgb(85,30,47); welcome.Location=new Point(28,65); welcome.Size=new Size(455,28); Controls.Add(welcome);
    logo.Image = BrandImage(); logo.SizeMode = PictureBoxSizeMode.Zoom; logo.Location = new Point(510,18); logo.Size = new Size(108,108); logo.BackColor=Color.White; Controls.Add(logo);
    note.Text = "Gerekli çalışma bileşenleri bu pakete dahildir.\nKurulumdan önce açık AdliRota pencerelerini kapatın."; note.Location = new Point(28,105); note.Size=new Size(450,42); Controls.Add(note);
    destination.Text = Installer.UserRoot; destination.SetBounds(28, 145, 480, 29); Controls.Add(destination);
    browse.Text = "Gözat…"; browse.SetBounds(520, 143, 100, 32); browse.Click += delegate {
      // A fixed subfolder name is appended to the chosen folder rather than using it directly.
      using (FolderBrowserDialog dlg = new FolderBrowserDialog()) { dlg.SelectedPath = destination.Text; if (dlg.ShowDialog() == DialogResult.OK) destination.Text = System.IO.Path.Combine(dlg.SelectedPath, "AdliRota"); } }; Controls.Add(browse);
    bar.SetBounds(28, 192, 592, 24); Controls.Add(bar);
    status.SetBounds(28, 228, 592, 48); status.Text = "Kullanıcı verileri ve lisans korunur. İnternet gerektirmez."; Controls.Add(status);
    acceptLicense.Text = "Lisans sözleşmesini okudum ve kabul ediyorum."; acceptLicense.AutoSize = true; acceptLicense.SetBounds(28, 278, 430, 28);
    // Install stays disabled during a run even if the box is toggled.
    acceptLicense.CheckedChanged += delegate { install.Enabled = acceptLicense.Checked && !busy; }; Controls.Add(acceptLicense);
    install.Text = "Kur / Güncelle"; install.SetBounds(320, 310, 180, 36); install.Enabled = false; Controls.Add(install);
    cancel.Text = "İptal"; cancel.SetBounds(510, 310, 105, 36); cancel.Click += delegate {
      if (!busy) { Close(); return; }
      // Only raises the flag; the worker must poll it and stop by itself.
      cancelRequested = true; cancel.Enabled = false; status.Text = "Kurulum güvenle iptal ediliyor; yazılan geçici dosyalar temizlenecek…";
    }; Controls.Add(cancel);
    ResumeLayout(false);

    install.Click += async delegate
    {
      // After a finished install this button acts as Close.
      if (installed) { Close(); return; }
      if (!acceptLicense.Checked) {
        MessageBox.Show(this, "Devam etmek için lisans sözleşmesini kabul edin.", "Lisans onayı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // The path is read here on the UI thread, because the worker must not touch controls.
      string target = destination.Text;
      // Clears any flag left over from an earlier cancelled run.
      cancelRequested = false; cancel.Enabled = true;
      busy = true;
      install.Enabled = browse.Enabled = destination.Enabled = acceptLicense.Enabled = false;
      try
      {
        // The progress callback runs on the worker thread, so BeginInvoke posts the update to the
        // UI thread without blocking the worker. The value n must lie in the bar's range, 0 to 100
        // by default, or setting it throws on the UI thread.
        await Task.Run(() => Installer.Install(target, false,
          delegate (int n, string t) { BeginInvoke(new Action(delegate { bar.Value = n; status.Text = t; })); },
          delegate { return cancelRequested; }
        ));
        try
        {
          string launcher = Installer.FindLauncher(target);
          // Throwing here sends a missing launcher to the same catch as a failed start.
          if (string.IsNullOrEmpty(launcher)) throw new System.IO.FileNotFoundException("Kurulum başlatıcısı bulunamadı.");
          Hide();
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher) {
            UseShellExecute = true, WorkingDirectory = target
          });
          // busy is cleared before Close so the FormClosing handler does not veto the close;
          // ExitThread then ends the message loop.
          installed = true; busy = false;
          Close(); Application.ExitThread(); return;
        }
        catch (Exception ex)
        {
          // The window was hidden before the start attempt, so it is shown again.
          Show();
          status.Text = "Kurulum tamamlandı; program otomatik başlatılamadı. Masaüstündeki AdliRota kısayolunu kullanabilirsiniz.";
          Installer.LastLog += Environment.NewLine + "Otomatik başlatma: " + ex.Message;
        }
        // From here on, the next click on install closes the dialog.
        installed = true; install.Text = "Kapat"; install.Enabled = true;
      }
      catch (OperationCanceledException)
      {
        status.Text = "Kurulum iptal edildi. Geçici kurulum dosyaları temizlendi.";
        // The inputs are re-enabled, and install is enabled only if the licence is still checked.
        bar.Value = 0; browse.Enabled = destination.Enabled = acceptLicense.Enabled = true; install.Enabled = acceptLicense.Checked;
      }
      catch (Exception ex)
      {
        status.Text = "Kurulum tamamlanamadı. Hata kaydı hedef klasördedir.";
        MessageBox.Show(this, ex.Message, "Kurulum hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        browse.Enabled = destination.Enabled = acceptLicense.Enabled = true;
        install.Enabled = acceptLicense.Checked;
      }
      finally
      {
        busy = false;
        // Runs on every path, so Cancel can close the window again once the run is over.
        cancel.Enabled = true;
      }
    };
    FormClosing += delegate (object s, FormClosingEventArgs e) {
      // Closing during a run is turned into a cancel request and refused, so the user must close
      // again after the worker stops.
      if (busy) {
        cancelRequested = true; e.Cancel = true; cancel.Enabled = false;
        status.Text = "Kurulum güvenle iptal ediliyor; lütfen kısa süre bekleyin…";
      }
    };
  }
}
