/*
 * Builds the pet's display chrome and keeps its size, visibility, character mode and tray icon in
 * step with each other. AddDisplayControls moves the sprite, caption and approval label into a
 * body grid above a button bar. The buttons, the context-menu entries added by AddDisplayMenu and
 * the tray menu all lead to SetDisplayScale, SetAckMode, HidePet and RestorePet. Scale and mode
 * are stored as scale= and ack= lines, read at startup and rewritten after each change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

internal sealed partial class CharacterPet {
private void AddDisplayControls(Grid scene) {
// The 28-unit bottom margin leaves room for the control bar, matching the 28 that
// UpdateDisplaySize adds to the window height.
petBody = new Grid { Margin = new Thickness(0, 0, 0, 28) };
// The constructor already put these three elements in the scene. Clearing it detaches them,
// because a WPF element cannot be added to a second panel while it still has a parent.
scene.Children.Clear();
petBody.Children.Add(sprite);
petBody.Children.Add(caption);
petBody.Children.Add(approvalLabel);
scene.Children.Add(petBody);
controlBar = new StackPanel {
Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Bottom
};
// Each press moves the scale by 0.1, and SetDisplayScale clamps the result, so pressing past
// either end leaves it at 0.5 or 1.0.
smallerButton = AddButton(controlBar, "−", "小さくする", () => SetDisplayScale(displayScale - 0.1));
largerButton = AddButton(controlBar, "＋", "大きくする（元のサイズまで）", () => SetDisplayScale(displayScale + 0.1));
characterButton = AddButton(controlBar, ackMode ? "戻す" : "ACK", ackMode ? "オレンジちゃんに戻す" : "ACKに切り替える", () => SetAckMode(!ackMode));
// キャラクターだけを隠し、ボタンは常に使えるよう残す。
visibilityButton = AddButton(controlBar, "隠す", "キャラクターを隠す（ボタンは残ります）", delegate {
if (petHidden) RestorePet(); else HidePet();
});
scene.Children.Add(controlBar);
// The tray icon is created only once the window has loaded, and the title follows the mode read
// from the settings file.
Loaded += delegate { CreateTray(); Title = ackMode ? "ACK — NWエンジニア" : PetName; };
Closed += delegate {
closed = true;
// Hiding and disposing the icon removes it from the notification area, and nulling it makes later
// code such as SetAckMode skip the tray.
if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
};
}

private Button AddButton(StackPanel bar, string text, string tip, Action action) {
var button = new Button {
Content = text, ToolTip = tip, Padding = new Thickness(5, 0, 5, 0),
Margin = new Thickness(1), Height = 24, MinWidth = 27, FontSize = 11
};
button.Click += delegate { action(); };
bar.Children.Add(button);
return button;
}

private void CreateTray() {
// Prevents a second icon and prevents creating one after the window has closed.
if (tray != null || closed) return;
tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Information, Text = ackMode ? "ACK — NWエンジニア" : PetName, Visible = true };
// Tray callbacks run the window's methods through its Dispatcher.
tray.DoubleClick += delegate { Dispatcher.Invoke(RestorePet); };
var menu = new System.Windows.Forms.ContextMenuStrip();
menu.Items.Add("ペットを再表示", null, delegate { Dispatcher.Invoke(RestorePet); });
menu.Items.Add("ペットを隠す", null, delegate { Dispatcher.Invoke(HidePet); });
menu.Items.Add("ACK／元のキャラに切替", null, delegate { Dispatcher.Invoke(() => SetAckMode(!ackMode)); });
menu.Items.Add("終了", null, delegate { Dispatcher.Invoke(Close); });
tray.ContextMenuStrip = menu;
}

private void HidePet() {
// Releasing capture first raises LostMouseCapture, which ends the drag before the body collapses.
if (dragging) sprite.ReleaseMouseCapture();
petHidden = true;
petBody.Visibility = Visibility.Collapsed;
visibilityButton.Content = "表示";
visibilityButton.ToolTip = "キャラクターを再表示";
// With the body hidden, UpdateDisplaySize shrinks the window to the 28-unit bar height while
// keeping its bottom-right corner in place.
UpdateDisplaySize();
}

private void RestorePet() {
// A closed window cannot be shown again, so tray clicks after closing do nothing.
if (closed) return;
petHidden = false;
petBody.Visibility = Visibility.Visible;
visibilityButton.Content = "隠す";
visibilityButton.ToolTip = "キャラクターを隠す（ボタンは残ります）";
UpdateDisplaySize();
if (!IsVisible) Show();
}

private void AddDisplayMenu(ContextMenu menu) {
var sizes = new MenuItem { Header = "表示サイズ（現在が最大100%）" };
// Produces six entries from 50% to 100%. scale is declared inside the loop, so each item's handler
// keeps its own value.
for (int percent = 50; percent <= 100; percent += 10) {
double scale = percent / 100.0;
var item = new MenuItem { Header = percent + "%", IsCheckable = true };
item.Click += delegate { SetDisplayScale(scale); };
sizes.Items.Add(item);
}
sizes.SubmenuOpened += delegate {
// Item i stands for 0.5 + i × 0.1, the same order the loop above added them in, so only the entry
// for the current scale is checked.
for (int i = 0; i < sizes.Items.Count; i++)
// 0.1単位で割り切られる割合を扱うため、浮動小数の許容誤差で判定する。
((MenuItem)sizes.Items[i]).IsChecked = Math.Abs(displayScale - (0.5 + i * 0.1)) < 0.001;
};
menu.Items.Add(sizes);
var modeItem = new MenuItem { Header = ackMode ? "オレンジちゃんに戻す" : "ACKに切り替える" };
modeItem.Click += delegate { SetAckMode(!ackMode); };
menu.Items.Add(modeItem);
var visibilityItem = new MenuItem { Header = "キャラクターを隠す／表示" };
visibilityItem.Click += delegate {
if (petHidden) RestorePet(); else HidePet();
};
menu.Items.Add(visibilityItem);
}

private void ReadDisplaySettings() {
try {
// A missing file raises FileNotFoundException, which is an IOException, so the defaults of scale
// 1.0 and the original character stay. When a key appears more than once, the later line wins.
foreach (string line in File.ReadAllLines(DisplaySettingsPath)) {
double scale;
if (line.StartsWith("scale=") && double.TryParse(line.Substring(6), NumberStyles.Float,
CultureInfo.InvariantCulture, out scale) && !double.IsNaN(scale) && !double.IsInfinity(scale)) {
// Clamped to 0.5–1, so a stored 1.7 reads as 1.0 and 0.2 reads as 0.5.
displayScale = Math.Max(0.5, Math.Min(1, scale));
}
bool mode;
// Accepts the True/False text that SaveDisplaySettings produces by concatenating a bool.
if (line.StartsWith("ack=") && bool.TryParse(line.Substring(4), out mode)) ackMode = mode;
}
} catch (IOException) {
} catch (UnauthorizedAccessException) {
}
}

private void SaveDisplaySettings() {
try {
// Overwrites the whole file. A failed write is ignored and only loses the saved state.
File.WriteAllLines(DisplaySettingsPath, new[] {
"scale=" + displayScale.ToString(CultureInfo.InvariantCulture),
"ack=" + ackMode
});
} catch (IOException) {
} catch (UnauthorizedAccessException) {
}
}

private void SetDisplayScale(double value) {
// NaN or infinity would slip past the clamp below, so such values are dropped.
if (double.IsNaN(value) || double.IsInfinity(value)) return;
displayScale = Math.Max(0.5, Math.Min(1.0, value));
UpdateDisplaySize();
SaveDisplaySettings();
}

private void UpdateDisplaySize() {
if (approvalLabel == null) return;
// The old right and bottom edges are saved first so the window resizes toward the top-left,
// keeping its bottom-right corner fixed.
double right = Left + Width, bottom = Top + Height;
// Example: at 0.5 the width is max(180, 112) = 180, so the button bar still fits, and the sprite
// becomes 96 × 104.
Width = Math.Max(180, 224 * displayScale);
sprite.Width = 192 * displayScale; sprite.Height = 208 * displayScale;
approvalLabel.MaxWidth = Width; approvalLabel.MaxHeight = 144;
approvalLabel.Measure(new Size(Width, approvalLabel.MaxHeight));
// 台詞ふきだしと操作バーの分だけ大きくして、フレーム画像には字が重ならないようにする。
Height = petHidden ? 28 : 208 * displayScale + 28 + Math.Max(26,
approvalLabel.Visibility == Visibility.Visible ? approvalLabel.DesiredSize.Height : 0);
Left = right - Width; Top = bottom - Height;
// The tolerances absorb floating error from repeated 0.1 steps, so the buttons disable at exactly
// the ends.
smallerButton.IsEnabled = displayScale > 0.5001;
largerButton.IsEnabled = displayScale < 0.9999;
string scaleTip = "表示サイズ " + Math.Round(displayScale * 100) + "%（50〜100%）";
smallerButton.ToolTip = scaleTip;
largerButton.ToolTip = scaleTip;
}

private void SetAckMode(bool enabled) {
if (dragging) sprite.ReleaseMouseCapture();
ackMode = enabled;
// 行の意味が違うため、停止中に途中のコマを表示しないよう0コマ目から始める
Title = ackMode ? "ACK — NWエンジニア" : PetName;
characterButton.Content = ackMode ? "戻す" : "ACK";
characterButton.ToolTip = ackMode ? "オレンジちゃんに戻す" : "ACKに切り替える";
// The menu is rebuilt because its motion list differs by mode. Play(0) returns to idle because a
// motion index valid in ACK's eleven rows may not exist among the original eight.
BuildMenu(); Play(0); SaveDisplaySettings();
if (tray != null) tray.Text = Title;
}
}
