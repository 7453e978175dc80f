/*
 * Installs or removes a Windows CEP extension for the current account. `Main` reads the switches,
 * refuses to touch a linked developer folder, then asks `Welcome` what to do unless the run is
 * quiet. Before anything is written it waits for both host applications to close. It then unpacks
 * the embedded zip into a staging folder and moves that over the live one. `Say` routes every
 * message either to the console or to a message box. `Pill` is the hand-drawn button the welcome
 * window uses for each of its choices.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Setup.exe — the one thing an editor double-clicks. It copies the extension into
// %APPDATA%\Adobe\CEP\extensions, per account, no admin rights, no command line.
// The extension itself is embedded, so there is nothing to unzip.
internal static class Setup {
  /// <summary>
  /// Caption for every message box and the window title bar.
  /// </summary>
  const string Title = "seldanex.io for Premiere Pro and After Effects";
  /// <summary>
  /// Folder name created under the extensions root; the staging folder is this name plus ".new".
  /// </summary>
  const string Id = "com.seldanex.captions";

  /// <summary>
  /// Declared so `Main` can opt out of bitmap scaling; a failure there is swallowed and only
  /// affects sharpness.
  /// </summary>
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [DllImport("dwmapi.dll")]
  static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

  /// <summary>
  /// WinForms dialogs and message boxes need a single-threaded apartment.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    // Exit codes are 0 for installed, removed or cancelled, 1 for hosts still running, 2 for a
    // failed install and 3 for a linked folder. With /quiet the window is skipped and messages go
    // to the console.
    bool quiet = Array.IndexOf(args, "/quiet") >= 0;
    try { SetProcessDPIAware(); } catch {}

    // Rendering the window to an image for screenshots. Nothing is installed.
    int shotAt = Array.IndexOf(args, "/shot");
    // /shot needs a path after it, and "installed" anywhere in the arguments renders the update
    // variant. It returns before any folder is touched.
    if (shotAt >= 0 && shotAt + 1 < args.Length) {
      Welcome(Array.IndexOf(args, "installed") >= 0, args[shotAt + 1]);
      return 0;
    }

    // /target replaces only the extensions root, so "/target C:\x" still installs into
    // C:\x\com.seldanex.captions.
    int at = Array.IndexOf(args, "/target");
    string extensions = at >= 0 && at + 1 < args.Length
      ? args[at + 1]
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "extensions");
    string dest = Path.Combine(extensions, Id);

    try {
      // A folder that is a LINK is a developer's working copy of this extension. Taking it
      // over would strand their build, so setup refuses and leaves them a pointer instead.
      if (Directory.Exists(dest) && (File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) {
        Say("A linked developer copy of seldanex.io is in the way:\n" + dest +
            "\n\nRemove that link yourself, then run this installer again. Nothing was changed.",
            MessageBoxIcon.Exclamation, quiet);
        return 3;
      }

      // An existing folder switches the window to Update and adds the Remove button.
      bool installed = Directory.Exists(dest);
      string choice = "install";
      if (!quiet) {
        choice = Welcome(installed, null);
        if (choice == "cancel") return 0;
        if (choice == "remove") {
          // Removal waits for the hosts like an install does, but deletes recursively in place
          // with no staging.
          if (!AdobeClosed()) return 1;
          Directory.Delete(dest, true);
          Say("seldanex.io was removed from Premiere Pro and After Effects.", MessageBoxIcon.Information, false);
          return 0;
        }
        // The host check comes after the choice, so the user can close the hosts while the window
        // is open.
        if (!AdobeClosed()) return 1;
      } else if (Process.GetProcessesByName("Adobe Premiere Pro").Length > 0 ||
                 Process.GetProcessesByName("AfterFX").Length > 0) {
        // A silent install (developer use) still must not pull the extension out from under
        // a running panel.
        Console.WriteLine("Close Adobe Premiere Pro and After Effects first. Nothing was changed.");
        return 1;
      }

      // Write the new copy beside the old one first and swap at the end, so a failed update
      // never leaves anyone without a working panel.
      Directory.CreateDirectory(extensions);
      // Leftovers from an interrupted earlier run are wiped first so stale files never mix into
      // the new copy.
      string staging = dest + ".new";
      if (Directory.Exists(staging)) Directory.Delete(staging, true);
      string stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;

      // If the resource is missing the stream is null and the ZipArchive constructor throws, which
      // ends in the catch below with code 2.
      using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("seldanex.zxp"))
      using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
      foreach (ZipArchiveEntry entry in archive.Entries) {
        // Entries containing ".." or a rooted path resolve outside staging and are refused. The
        // trailing separator on stagingRoot matters: without it, "com.seldanex.captions.new-x\a"
        // would pass the prefix test for "com.seldanex.captions.new".
        string target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
        if (!target.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
          throw new Exception("Unsafe path in the package: " + entry.FullName);
        // Zip entries ending in "/" are folders, so empty folders in the package are kept.
        if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
        // Archives need not list parent folders, so each file's folder is created on demand.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (Stream from = entry.Open())
        using (FileStream to = File.Create(target)) from.CopyTo(to);
      }

      // The old copy is deleted only once every entry has unpacked into staging.
      if (Directory.Exists(dest)) Directory.Delete(dest, true);
      Directory.Move(staging, dest);
    } catch (Exception error) {
      Say("The installation did not finish:\n" + error.Message +
          "\n\nClose Premiere Pro and After Effects, then run the installer again.",
          MessageBoxIcon.Error, quiet);
      return 2;
    }

    Say("Installed.\n\n" +
        "1. Open Adobe Premiere Pro or After Effects.\n" +
        "2. Window > Extensions > Seldanex - AI Captions.\n" +
        "3. Sign in with your seldanex.io account.",
        MessageBoxIcon.Information, quiet);
    return 0;
  }

  // Replacing the extension under a running panel is refused until both hosts are closed.
  static bool AdobeClosed() {
    // Each Retry checks both process names again; Cancel or closing the box returns false and
    // `Main` exits with 1.
    while (Process.GetProcessesByName("Adobe Premiere Pro").Length > 0 ||
           Process.GetProcessesByName("AfterFX").Length > 0) {
      if (MessageBox.Show("Please close Adobe Premiere Pro and After Effects first, then press Retry.",
          Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
        return false;
    }
    return true;
  }

  // Returns "install", "remove" or "cancel".
  static string Welcome(bool installed, string shot) {
    // The dark palette is shared by the labels and pills below.
    Color bg = Color.FromArgb(8, 9, 11), ink = Color.FromArgb(245, 243, 238);
    Color soft = Color.FromArgb(156, 157, 174), lime = Color.FromArgb(212, 255, 63);
    var version = Assembly.GetExecutingAssembly().GetName().Version;
    // Stays "cancel" when the window is closed with Cancel, Escape or the close box.
    string choice = "cancel";

    Form form = new Form {
      Text = Title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
      MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
      BackColor = bg, ForeColor = ink, Font = new Font("Segoe UI", 9.75f),
      ShowIcon = true, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f), ClientSize = new Size(460, 308)
    };
    // If icon extraction fails the form keeps its default icon.
    try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}

    // Dark title bar, so the frame does not flash white above the dark content
    // (DWMWA_USE_IMMERSIVE_DARK_MODE).
    form.HandleCreated += delegate {
      try { int on = 1; DwmSetWindowAttribute(form.Handle, 20, ref on, sizeof(int)); } catch {}
    };

    PictureBox mark = new PictureBox { Size = new Size(64, 64), Location = new Point(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
    // The image is copied into a new Bitmap so the stream can be disposed; an image loaded by
    // `Image.FromStream` needs its stream left open.
    using (Stream png = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
      if (png != null) mark.Image = new Bitmap(Image.FromStream(png));

    Label name = new Label { Text = "seldanex.io", Font = new Font("Segoe UI Semibold", 18f), AutoSize = true, Location = new Point(110, 32) };
    Label tag = new Label { Text = "Animated captions for Premiere Pro and After Effects", ForeColor = soft, AutoSize = true, Location = new Point(112, 68) };
    // Shows only major.minor.build of the assembly version.
    Label ver = new Label { Text = "Version " + version.Major + "." + version.Minor + "." + version.Build, ForeColor = lime, AutoSize = true, Location = new Point(112, 90) };
    Label blurb = new Label { Text = installed
        ? "seldanex.io is installed. Update it to this version, or remove it.\nYou stay signed in, and your projects are not touched."
        : "Installs for your Windows account only. No admin rights needed.\nThen in Premiere Pro or After Effects: Window > Extensions > Seldanex.",
      ForeColor = ink, Location = new Point(32, 126), Size = new Size(400, 62) };
    Label footline = new Label { Text = "Made in India · seldanex.io · support@captions.example", ForeColor = soft, AutoSize = true, Location = new Point(32, 196) };
    Panel rule = new Panel { BackColor = Color.FromArgb(34, 36, 44), Location = new Point(0, 232), Size = new Size(460, 1) };

    // Rounded pills that change colour on hover, react to the pointer, and take the keyboard.
    Color pillLine = Color.FromArgb(58, 60, 72), pillHover = Color.FromArgb(24, 26, 32);
    // Right-aligned pair: Cancel spans x 184 to 288 and the primary pill 300 to 428, inside the
    // 460-wide client.
    Pill go = new Pill { Text = installed ? "Update" : "Install", Size = new Size(128, 40), Location = new Point(300, 252),
      Font = new Font("Segoe UI Semibold", 10f), Fill = lime, HoverFill = Color.FromArgb(226, 255, 120), Line = Color.Empty,
      FocusLine = Color.FromArgb(150, 212, 255, 63), Ink = Color.FromArgb(11, 16, 0) };
    Pill no = new Pill { Text = "Cancel", Size = new Size(104, 40), Location = new Point(184, 252),
      Fill = bg, HoverFill = pillHover, Line = pillLine, FocusLine = soft, Ink = ink };
    // The handlers write the captured `choice`, which `Welcome` returns once `ShowDialog` comes
    // back.
    go.Click += delegate { choice = "install"; form.Close(); };
    no.Click += delegate { form.Close(); };

    form.Controls.AddRange(new Control[] { mark, name, tag, ver, blurb, footline, rule, go, no });

    if (installed) {
      // Drawn with soft text and placed on the left, away from the primary action.
      Pill drop = new Pill { Text = "Remove", Size = new Size(104, 40), Location = new Point(32, 252),
        Fill = bg, HoverFill = pillHover, Line = pillLine, FocusLine = soft, Ink = soft };
      drop.Click += delegate { choice = "remove"; form.Close(); };
      form.Controls.Add(drop);
    }

    // Enter and Escape reach the pills through IButtonControl.PerformClick.
    form.AcceptButton = go;
    form.CancelButton = no;
    form.Shown += delegate { go.Focus(); };               // keyboard-only: start on the primary action

    Application.EnableVisualStyles();
    // `DoEvents` lets the controls paint before `DrawToBitmap` captures the whole window frame.
    if (shot != null) {
      form.StartPosition = FormStartPosition.Manual;
      form.Location = new Point(-4000, -4000);            // off-screen: paint, do not flash
      form.ShowInTaskbar = false;
      form.Show();
      Application.DoEvents();
      using (Bitmap bmp = new Bitmap(form.Width, form.Height))
      { form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size)); bmp.Save(shot); }
      form.Close();
      return "cancel";
    }
    form.ShowDialog();
    return choice;
  }

  /// <summary>
  /// Quiet runs print instead of showing a box, so unattended use never blocks on a dialog.
  /// </summary>
  static void Say(string text, MessageBoxIcon icon, bool quiet) {
    if (quiet) Console.WriteLine(text);
    else MessageBox.Show(text, Title, MessageBoxButtons.OK, icon);
  }
}

// A rounded button drawn by hand. It is UserPaint, takes the keyboard, and implements
// IButtonControl so Enter/Escape still work like a real dialog.
class Pill : Control, IButtonControl {
  /// <summary>
  /// A Line of Color.Empty draws no border at rest; FocusLine replaces the border, 2px wide, while
  /// focused.
  /// </summary>
  public Color Fill, HoverFill, Line, FocusLine, Ink;
  /// <summary>
  /// `hover` picks HoverFill and `down` shifts the shape and text one pixel down while pressed.
  /// </summary>
  bool hover, down;

  public DialogResult DialogResult { get; set; }

  public Pill() {
    // UserPaint with double buffering avoids flicker on each hover repaint, and Selectable lets
    // the pill take focus and tab.
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Cursor = Cursors.Hand;
    TabStop = true;
  }

  /// <summary>
  /// A no-op, so the default pill looks the same as the others.
  /// </summary>
  public void NotifyDefault(bool value) {}
  /// <summary>
  /// Raises Click directly, so Enter, Escape, Space and the mouse all run the same handlers.
  /// </summary>
  public void PerformClick() { OnClick(EventArgs.Empty); }

  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
  protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
  protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
  protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
  protected override void OnKeyUp(KeyEventArgs e) {
    // Fires on key release, as a standard button does.
    if (e.KeyCode == Keys.Space) PerformClick();
    base.OnKeyUp(e);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // Paints the parent's colour so the corners outside the rounded shape match the form.
    g.Clear(Parent != null ? Parent.BackColor : BackColor);
    // For a 128x40 pill m is 2, d is 35 and w is 123. The left arc starts at x 2 and the right arc
    // at x 90, so the shape spans x 2 to 125 with a 1px margin for the pen.
    float m = 2f, d = Height - m * 2f - 1, w = Width - m * 2f - 1, y0 = m + (down ? 1 : 0);
    using (GraphicsPath path = new GraphicsPath()) {
      // Two half-circle arcs of diameter d, joined by CloseFigure, give the straight top and
      // bottom edges.
      path.AddArc(m, y0, d, d, 90, 180);
      path.AddArc(m + w - d, y0, d, d, 270, 180);
      path.CloseFigure();
      using (SolidBrush fill = new SolidBrush(hover ? HoverFill : Fill)) g.FillPath(fill, path);
      // Focus wins over hover, and hover lightens Line only when a Line exists.
      Color edge = Focused ? FocusLine : hover && Line != Color.Empty ? ControlPaint.Light(Line, 0.4f) : Line;
      if (edge != Color.Empty && edge.A > 0)
        using (Pen ring = new Pen(edge, Focused ? 2f : 1.2f)) g.DrawPath(ring, path);
    }
    Rectangle r = ClientRectangle;
    // The text moves with the pressed shape.
    if (down) r.Offset(0, 1);
    TextRenderer.DrawText(g, Text, Font, r, Ink,
      TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  }
}
