/*
 * Replaces the standard message box with a borderless rounded modal form: the constructor sizes it
 * to the text and builds the title, message and button row, and each public Show overload picks a
 * visible owner before showing and disposing it.
 */
namespace AILink;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class GlassDialog : Form {
  private GlassDialog(string text, string caption, MessageBoxButtons buttons) {
    Text = caption; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
    // Height is 180 plus 20 per 28 characters, capped at 450; 100 characters give 100 / 28 = 3 in
    // integer division, so the height is 240.
    ClientSize = new Size(390, Math.Min(450, 180 + text.Length / 28 * 20)); BackColor = Color.FromArgb(241,241,241); Padding = new Padding(22, 22, 22, 22);
    Font = new Font("Microsoft YaHei UI", 9F); Native.ApplyGlass(this);
    var title = new Label { Dock = DockStyle.Top, Height = 38, Text = caption, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), ForeColor = Color.FromArgb(58,58,58) };
    var message = new Label { Dock = DockStyle.Fill, Text = text, ForeColor = Color.FromArgb(110,110,110), AutoSize = false };
    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
    // Only YesNo and YesNoCancel make the primary button return Yes; every other set makes it
    // return OK.
    var result = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
    var yes = MakeButton(result == DialogResult.Yes ? "确认" : "知道了", result, true);
    actions.Controls.Add(yes); AcceptButton = yes;
    // Non-OK sets add a second button returning No for YesNo and Cancel otherwise; with OK alone,
    // Escape maps to the primary button.
    if (buttons != MessageBoxButtons.OK) { var cancel = MakeButton("取消", buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel, false); actions.Controls.Add(cancel); CancelButton = cancel; }
    else CancelButton = yes;
    // The Fill label goes in first so it docks last, taking only the space left between the title
    // and the buttons.
    Controls.Add(message); Controls.Add(actions); Controls.Add(title);
    using (var path = new GraphicsPath()) { path.AddArc(0, 0, 36, 36, 180, 90); path.AddArc(Width - 36, 0, 36, 36, 270, 90); path.AddArc(Width - 36, Height - 36, 36, 36, 0, 90); path.AddArc(0, Height - 36, 36, 36, 90, 90); path.CloseFigure(); Region = new Region(path); }
  }
  private Button MakeButton(string label, DialogResult result, bool primary) {
    var button = new Button { Text = label, DialogResult = result, Width = 90, Height = 34, FlatStyle = FlatStyle.Flat,
      BackColor = primary ? Color.FromArgb(61,61,61) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(117,117,117), Margin = new Padding(8, 3, 0, 0) };
    button.FlatAppearance.BorderSize = 0;
    // Arcs of diameter 20 at x 0 and 70 and y 0 and 14 fit the 90 by 34 button exactly, rounding
    // each corner by 10 pixels.
    using (var path = new GraphicsPath()) { path.AddArc(0, 0, 20, 20, 180, 90); path.AddArc(70, 0, 20, 20, 270, 90); path.AddArc(70, 14, 20, 20, 0, 90); path.AddArc(0, 14, 20, 20, 90, 90); path.CloseFigure(); button.Region = new Region(path); }
    return button;
  }
  internal static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Show(Shell.Current is null ? null : Shell.Current.DialogOwner, text, caption, buttons, icon);
  internal static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
    owner = VisibleOwner(owner);
    using var dialog = new GlassDialog(text, caption, buttons); return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
  }
  /// <summary>
  /// When a shell exists, a null or hidden Control owner is swapped for the shell's dialog owner;
  /// non-Control owners are kept.
  /// </summary>
  private static IWin32Window? VisibleOwner(IWin32Window? owner) { var control = owner as Control; return Shell.Current is null || (owner is not null && (control is null || control.Visible)) ? owner : Shell.Current.DialogOwner; }
  internal static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
    owner = VisibleOwner(owner);
    using var dialog = new GlassDialog(text, caption, buttons);
    // CancelButton is set in both constructor branches, so with OK alone this focuses the single
    // button.
    if (defaultButton == MessageBoxDefaultButton.Button2 && dialog.CancelButton is not null) dialog.Shown += delegate { ((Control)dialog.CancelButton!).Focus(); };
    return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
  }
}
