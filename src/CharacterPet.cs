/*
 * Runs a transparent, always-on-top desktop pet that plays sprite animations, shows chat captions
 * and flags pending approval requests. The constructor slices two embedded spritesheets into frame
 * arrays, builds the UI, and wires up mouse dragging and a two-second approval poll. A
 * DispatcherTimer then drives Advance, which steps through frames and decides when to return to
 * idle or rest. Every motion change goes through Play or StartMotion, which reset the frame and
 * the inactivity stopwatch that also times caption lines and the switch from idle to rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

// A tiny, standalone desktop companion. Drag to move; right-click for a menu.

internal sealed partial class CharacterPet : Window {
	private const string PetName = "オレンジちゃん";
	/// <summary>
	/// Extra draw slots in each chat round; a draw that lands on one plays an incident story
	/// instead of a regular talk.
	/// </summary>
	private const int IncidentSlotsPerRound = 2;
	/// <summary>
	/// Work and Rest are motion indices, meaning rows in the frame arrays.
	/// </summary>
	private const int Work = 4;
	private const int Rest = 5;

	// Row order matches the spritesheet.
	private static readonly string[] Names = {
		"にっこり挨拶", "ケーブルを運ぶ（右）", "ケーブルを運ぶ（左）", "ネットワーク談義",
		"デスクでタイピング", "スマホとアイスコーヒー"
	};
	/// <summary>
	/// Twelve chat topics of four lines each. ShowFrame advances one line for every two seconds of
	/// the talk motion.
	/// </summary>
	private static readonly string[][] Talks = {
		new[] {
			"ねえ、経路表って見たことある？",
			"宛先に合う候補が並んだら、",
			"先頭がいちばん長く合う経路へ！",
			"地図を拡大する感じ、好きだなあ。"
		},
		new[] {
			"DNSって、返事を覚えてるの。",
			"同じ名前をまた聞かれたら、",
			"覚えてる間はすぐ答えられるよ。",
			"その記憶の期限がTTL！"
		},
		new[] {
			"Wi-Fiにつないだ瞬間ってさ、",
			"DHCPでアドレスを借りるの。",
			"借りっぱなしにはできないから、",
			"期限が来る前に延長するんだよ。"
		},
		new[] {
			"スイッチの覚え方、面白いよ！",
			"届いたフレームの送り主を見て、",
			"どのポートにいたか覚えるの。",
			"次にその子宛てなら案内できる！"
		},
		new[] {
			"LANケーブル、よりよりだよね。",
			"あのね、中の線がペアなの。",
			"わざとねじってノイズに強くするの！",
			"ほどきすぎないのがコツだよ。"
		},
		new[] {
			"pingの往復時間ってさ、",
			"行って帰ってくるまでの時間！",
			"行きと帰り、別の道かも。",
			"だから片道はきっちり半分かな？"
		},
		new[] {
			"IPv6の住所、長いでしょ？",
			"ゼロのかたまりを見つけたら、",
			"一か所だけ「::」で縮められるよ。",
			"ちょっとパズルみたいだよね。"
		},
		new[] {
			"TCPの番号って働き者だよ。",
			"データが前後して届いても、",
			"順番をそろえてアプリに渡すの。",
			"裏で整列してたと思うとかわいい！"
		},
		new[] {
			"Wi-Fi、電波は強いのに遅い？",
			"同じチャネルが混んでるとね、",
			"送れる順番を待つ時間が増えるの。",
			"アンテナの本数だけじゃ読めないね。"
		},
		new[] {
			"VLANって仕切り上手なの。",
			"同じスイッチにつないでても、",
			"一斉送信が届く範囲を分けられるよ。",
			"席はお隣でも、別のLAN！"
		},
		new[] {
			"時刻合わせって大事だよ。",
			"機器の時計がずれてると、",
			"ログを並べても順番が謎なの。",
			"NTPがいると調査がはかどる！"
		},
		new[] {
			"帯域と遅延、どっちが気になる？",
			"一度にたくさん運べる回線でも、",
			"遠くまでの往復には時間がかかるの。",
			"ゲームだと、この差が気になるよね。"
		}
	};
	/// <summary>
	/// Eight incident stories, also four lines each, reached from the menu or through chat draws.
	/// </summary>
	private static readonly string[][] IncidentTalks = {
		new[] {
			"……この箱のsyslog、来ない。",
			"箱の中には今日のログがある。",
			"送信先……あ、旧サーバーだ。",
			"宛先を直した。今の一行、来た！"
		},
		new[] {
			"……返事、夕方だけ遅いな。",
			"朝と同じ宛先で比べよ。",
			"遅い間だけ送信待ちが山積み。",
			"あ、バックアップと同じ時間だ。"
		},
		new[] {
			"新人さんのPCだけIPがない？",
			"DHCPの貸し出し表、見せて。",
			"……空き、ゼロ。全席埋まってる。",
			"端末が増えたの、今週からか。"
		},
		new[] {
			"小さい通信は通るのに……。",
			"VPN越しで大きくすると止まる。",
			"通るサイズの境目、毎回同じ。",
			"トンネルのMTU、見てみよ。"
		},
		new[] {
			"……会議室、声が途切れる？",
			"電波は強い。なのに再送だらけ。",
			"隣の部屋も同じチャネルか。",
			"空いた方に移したら、声が通った。"
		},
		new[] {
			"……このアラート、未来から？",
			"同じ瞬間のログを並べると……",
			"この一台だけ、時計が五分先。",
			"NTPの同期、昨日から止まってる。"
		},
		new[] {
			"……この階だけ、つながらない？",
			"あれ、リンクが何度も落ちてる。",
			"予備の線に替えた時刻がここ。",
			"……よし。そこからは安定してる。"
		},
		new[] {
			"……昨日の移転、終わったよね？",
			"社内だけ古いIPが返ってくる。",
			"あ、社内DNSのレコード……。",
			"いた。旧サーバーの住所だ。"
		}
	};
	/// <summary>
	/// Frame durations in milliseconds for the six original motions, indexed by motion.
	/// </summary>
	private static readonly int[] FrameTimes = { 650, 140, 140, 300, 200, 540 };

	// ACKは2フレームずつアニメーションします。動作は元のシート同様に連続していて、
	// 番号は左上から192×208ピクセルを切り出す位置です。
	private static readonly string[] AckNames = {
		"待機・処理待ち", "ケーブル運搬（右）", "ケーブル運搬（左）", "了解！",
		"サーバーラックで作業", "省電力でひと休み", "伸縮脚で高所作業",
		"液晶が砂嵐！", "ケーブルが絡まった…", "ケーブルテスト", "承認待ちをお知らせ"
	};

	private readonly Random random = new Random();
	/// <summary>
	/// Pool of talk slots still unused this round. Values below Talks.Length are chats, and the
	/// rest are incident slots.
	/// </summary>
	private readonly List<int> remainingTalks = new List<int>();
	/// <summary>
	/// -1 means no talk has been drawn yet.
	/// </summary>
	private int talkIndex = -1;
	/// <summary>
	/// Either an index into Talks, or Talks.Length plus an index into IncidentTalks.
	/// </summary>
	private int displayedTalk;
	/// <summary>
	/// Rotating cursors for incident stories; this one serves the menu, and nextChatIncident serves
	/// chat draws.
	/// </summary>
	private int nextIncident;
	private int nextChatIncident;
	private readonly TextBlock caption = new TextBlock {
		HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
		Background = Brushes.Ivory, Foreground = Brushes.SaddleBrown,
		Padding = new Thickness(5, 2, 5, 2), FontSize = 12, Visibility = Visibility.Hidden
	};
	private bool approvalPending;

	// 元のキャラ用シートとACK用シート。動作は旧シートの行に倣います。
	private readonly BitmapSource[][] ackFrames = new BitmapSource[AckNames.Length][];
	private bool ackMode;

	// 実フレームサイズの 50% から 100%。
	private double displayScale = 1.0;
	private TextBlock approvalLabel;
	private Button characterButton;
	private Button visibilityButton;
	private Grid petBody;
	private StackPanel controlBar;
	private bool petHidden;
	private Button smallerButton;
	private Button largerButton;
	private System.Windows.Forms.NotifyIcon tray;
	private bool closed;

	private static string DisplaySettingsPath {
		get { return Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".settings"); }
	}
	/// <summary>
	/// Eight rows of three cells: the six named motions, then row 6 for incident talk and row 7 for
	/// the approval alert.
	/// </summary>
	private readonly BitmapSource[][] frames = new BitmapSource[Names.Length + 2][];
	private int motion = 0, frame = 0;
	/// <summary>
	/// inactivity restarts on every motion change and whenever the menu closes. pressTime measures
	/// the current mouse press.
	/// </summary>
	private readonly Stopwatch inactivity = Stopwatch.StartNew(), pressTime = new Stopwatch();
	private Point dragStart;
	private bool moved, doubleClick, dragging;
	private Point dragOffset;
	private double lastHorizontalPosition;
	private readonly Stopwatch sinceHorizontalMove = new Stopwatch();
	private readonly System.Windows.Controls.Image sprite = new System.Windows.Controls.Image();
	private readonly DispatcherTimer timer = new DispatcherTimer();

	private void NextTalk() {
		// 直前の台詞だけは二周目に回して、周回の境目の反復も避けます。
		if (remainingTalks.Count == 0) {
			// With two incident slots, a round holds 14 slots: 0–11 for chats and 12–13 for
			// incidents.
			for (int i = 0; i < Talks.Length + IncidentSlotsPerRound; i++)
				if (i != talkIndex) remainingTalks.Add(i);
			int previous = talkIndex;
			TakeRandomTalk();
			// The previous talk goes back in only after the first draw, so it can come later in
			// the round but not immediately again. On the very first call previous is -1, so
			// nothing is added.
			if (previous >= 0) remainingTalks.Add(previous);
			return;
		}
		TakeRandomTalk();
	}

	private void TakeRandomTalk() {
		// Uniform pick, then removal, so each slot is used once per round.
		int slot = random.Next(remainingTalks.Count);
		talkIndex = remainingTalks[slot];
		remainingTalks.RemoveAt(slot);
	}
	private BitmapSource[][] LoadAckSpritesheet() {
		var source = new BitmapImage();
		// OnLoad caching reads the whole image during EndInit, so the stream can be disposed right
		// afterward. Freezing lets the cropped frames share the image.
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ack.png")) {
			source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = stream; source.EndInit();
		}
		source.Freeze();
		// Sheet row 1 appears twice, so right and left carrying share frames and ShowAckFrame
		// mirrors the left one. The eleven entries line up with AckNames.
		return LoadFrames(source, new[] { 0, 1, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
	}
	private BitmapSource[][] LoadFrames(BitmapSource source, IEnumerable<int> rows) {
		var result = new List<BitmapSource[]>();
		foreach (int row in rows) {
			var pair = new List<BitmapSource>();
			for (int i = 0; i < 2; i++) {
				// Each sheet row holds four cells, enough for two motions of two frames. Example:
				// row 3 gives cells 6 and 7, at x 384 and 576 and y 208.
				int cell = row * 2 + i;
				var frameImage = new CroppedBitmap(source, new Int32Rect(cell % 4 * 192, cell / 4 * 208, 192, 208)); frameImage.Freeze(); pair.Add(frameImage);
			}
			result.Add(pair.ToArray());
		}
		return result.ToArray();
	}
	private CharacterPet() {
		Width = 224; Height = 234;
		var workArea = SystemParameters.WorkArea;
		// Starts near the bottom-right of the work area, 24 and 16 units in from the edges, but
		// never beyond its top-left.
		Left = Math.Max(workArea.Left, workArea.Right - Width - 24); Top = Math.Max(workArea.Top, workArea.Bottom - Height - 16);
		var source = new BitmapImage();
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("spritesheet.png")) {
			source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = stream; source.EndInit();
		}
		source.Freeze();
		for (int row = 0; row < frames.Length; row++) {
			frames[row] = new BitmapSource[3];
			for (int c = 0; c < frames[row].Length; c++) {
				// Example: row 7, column 2 is cropped at (384, 1456).
				frames[row][c] = new CroppedBitmap(source, new Int32Rect(c * 192, row * 208, 192, 208)); frames[row][c].Freeze();
			}
		}
		ackFrames = LoadAckSpritesheet();
		// Settings are read before the controls are built, so the button labels and the first
		// frame reflect the saved mode and scale.
		ReadDisplaySettings();
		Title = PetName;
		// Transparent, borderless companion that always stays on top.
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		Topmost = true;
		ShowActivated = false;

		sprite.Width = 192; sprite.Height = 208;
		sprite.VerticalAlignment = VerticalAlignment.Bottom;

		var scene = new Grid();
		scene.Children.Add(sprite);
		scene.Children.Add(caption);
		approvalLabel = new TextBlock {
			Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top, MaxWidth = Width, Padding = new Thickness(6, 3, 6, 3),
			Background = Brushes.DarkOrange, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap
		};
		scene.Children.Add(approvalLabel);
		AddDisplayControls(scene);
		string configDirectory = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
		// The session folder comes from a config-directory environment variable, or from a
		// dot-folder in the user profile when that variable is blank.
		string sessions = Path.Combine(
			string.IsNullOrWhiteSpace(configDirectory)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
				: configDirectory,
			"sessions"
		);
		// Each poll replaces this array whole, and the click handler reads whichever array is
		// current.
		ClaudeApprovalNotice.Request[] pending = new ClaudeApprovalNotice.Request[0];
		// クリックで、承認を待つ案件を開けます。
		approvalLabel.Cursor = Cursors.Hand;
		// Shows a short message beside the label that closes itself after four seconds.
		Action<string> hint = delegate(string message) {
			ToolTip popup = new ToolTip { Content = message, PlacementTarget = approvalLabel, IsOpen = true };
			DispatcherTimer hide = new DispatcherTimer(); hide.Interval = TimeSpan.FromSeconds(4);
			hide.Tick += delegate(object sender, EventArgs args) { hide.Stop(); popup.IsOpen = false; };
			hide.Start();
		};
		// A request counts as still waiting only if a fresh read lists one with the same Pid,
		// Birth and Session.
		Func<ClaudeApprovalNotice.Request, bool> stillWaiting = request => Array.Exists(
			ClaudeApprovalNotice.ReadProjects(sessions, false), r =>
				r.Pid == request.Pid && r.Birth == request.Birth && r.Session == request.Session);
		// Rechecks first, because the shown list may be up to one poll old. No hosts gives a hint,
		// one host opens directly, and several produce a menu that rechecks again on each choice.
		Action<ClaudeApprovalNotice.Request> openRequest = delegate(ClaudeApprovalNotice.Request request) {
			if (!stillWaiting(request)) { hint("この承認待ちは解消しました"); return; }
			var hosts = ClaudeApprovalNotice.FindHosts(request);
			if (hosts.Count == 0) { hint("元のウィンドウを特定できませんでした"); return; }
			if (hosts.Count == 1) {
				string result = ClaudeApprovalNotice.OpenRequest(hosts[0], request);
				if (result != null) hint(result);
				return;
			}
			var menu = new ContextMenu { PlacementTarget = approvalLabel };
			foreach (var candidate in hosts) {
				var item = new MenuItem { Header = candidate.Title };
				item.Click += delegate {
					if (!stillWaiting(request)) { hint("この承認待ちは解消しました"); return; }
					string result = ClaudeApprovalNotice.OpenRequest(candidate, request);
					if (result != null) hint(result);
				};
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
		};
		approvalLabel.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
			// A single request opens directly. Otherwise each one becomes a menu entry, and an
			// empty list shows no menu.
			if (pending.Length == 1) { openRequest(pending[0]); return; }
			var menu = new ContextMenu { PlacementTarget = approvalLabel };
			foreach (ClaudeApprovalNotice.Request item in pending) {
				var menuItem = new MenuItem { Header = new TextBlock { Text = item.ToString() } };
				menuItem.Click += delegate { openRequest(item); };
				menu.Items.Add(menuItem);
			}
			if (menu.Items.Count > 0) { menu.IsOpen = true; }
		};
		var approvalTimer = new DispatcherTimer();
		approvalTimer.Interval = TimeSpan.FromSeconds(2);
		// Prevents a slow read from overlapping the next two-second tick. The flag is cleared in
		// finally.
		bool reading = false;
		// ファイル数が増えても、UIスレッドが詰まらない。
		Action refresh = async delegate {
			if (reading) return;
			reading = true;
			try {
				// The read runs on a worker thread. After the await, the rest continues on the UI
				// thread, where the window may have closed in the meantime.
				ClaudeApprovalNotice.Request[] updated = await Task.Run(
					() => ClaudeApprovalNotice.ReadProjects(sessions, true));
				if (closed) return;
				pending = updated;
				if (pending.Length > 0) {
					string[] lines = Array.ConvertAll(pending, r => r.Title);
					// Example: five pending give a heading with 5件, the first three titles, and
					// then ほか 2件.
					approvalLabel.Text = "承認待ち" + (pending.Length > 1 ? " " + pending.Length + "件" : "") + Environment.NewLine
						+ string.Join(Environment.NewLine, lines, 0, Math.Min(3, lines.Length))
						+ (lines.Length > 3 ? Environment.NewLine + "ほか " + (lines.Length - 3) + "件" : "");
					approvalLabel.ToolTip = "クリックで承認元を開く" + Environment.NewLine
						+ string.Join(Environment.NewLine, Array.ConvertAll(pending, r => r.ToString()));
				}
				// When nothing is pending, the old text stays but the label collapses, and
				// UpdateDisplaySize stops counting its height.
				approvalLabel.Visibility = pending.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
				approvalLabel.MaxHeight = 144;
				UpdateDisplaySize();
				// Only a change between none and some pending restarts the idle motion, so
				// ShowFrame switches to or from the alert row at once. During a drag, that restart
				// is skipped.
				if (approvalPending != pending.Length > 0) {
					approvalPending = pending.Length > 0;
					if (!dragging) Play(0);
				}
			} finally { reading = false; }
		};
		approvalTimer.Tick += delegate { refresh(); };
		Loaded += delegate { refresh(); approvalTimer.Start(); };
		Closed += delegate { approvalTimer.Stop(); };

		Content = scene;
		ShowFrame();
		UpdateDisplaySize();
		// Left-click and drag. mouse-down/up are reliable over the transparent window.
		sprite.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
			dragOffset = e.GetPosition(this);
			// If capture fails, the press is ignored and no drag starts.
			dragging = sprite.CaptureMouse();
			if (!dragging) return;
			Focus();
			dragStart = new Point(Left, Top);
			// A ClickCount of 2 marks a double click, which a tap later turns into the work
			// motion.
			moved = false; doubleClick = e.ClickCount == 2; pressTime.Restart(); lastHorizontalPosition = Left;
			Play(0);
		};
		sprite.MouseMove += delegate(object sender, MouseEventArgs e) {
			if (!dragging) return;
			if (e.LeftButton != MouseButtonState.Pressed) { sprite.ReleaseMouseCapture(); return; }
			var pointer = PointToScreen(e.GetPosition(this));
			// PointToScreen returns device pixels. Converting through TransformFromDevice gives
			// units that match Left and Top under display scaling.
			var device = PresentationSource.FromVisual(this).CompositionTarget
				.TransformFromDevice.Transform(pointer);
			double x = device.X - dragOffset.X, y = device.Y - dragOffset.Y;
			// The window stays put until the pointer passes the system drag threshold.
			if (!moved && Math.Abs(x - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
					&& Math.Abs(y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
			moved = true;
			// Starting to move ends a long-press work motion.
			if (motion == Work) Play(0);
			Left = x; Top = y; TrackDirection(Left);
		};
		sprite.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) {
			if (!dragging) return;
			// A tap is a press of under 600 ms with no movement. A longer still press has already
			// been turned into Work by Advance.
			bool tap = !moved && pressTime.ElapsedMilliseconds < 600;
			// Releasing capture fires LostMouseCapture, whose Play(0) the tap's motion then
			// replaces.
			sprite.ReleaseMouseCapture();
			if (tap) Play(doubleClick ? Work : 3);
		};
		PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
			if (!dragging || e.Key != Key.Escape) return;
			// Escape cancels the drag and returns the window to where it was at the press.
			sprite.ReleaseMouseCapture(); Left = dragStart.X; Top = dragStart.Y; Play(0); e.Handled = true;
		};
		sprite.LostMouseCapture += delegate { if (dragging) { dragging = false; Play(0); } };

		BuildMenu();
		timer.Tick += delegate { Advance(); };
		Loaded += delegate { timer.Start(); };
		Closed += delegate { timer.Stop(); };
	}

	// Right-click to choose a motion.
	private void BuildMenu() {
		var menu = new ContextMenu();
		// Closing the menu counts as activity, which delays the idle-to-rest switch.
		menu.Closed += delegate { inactivity.Restart(); };
		for (int i = 0; i < (ackMode ? AckNames.Length : Names.Length); i++) {
			// Copied so each handler keeps its own index.
			int selected = i;
			var item = new MenuItem { Header = ackMode ? AckNames[i] : Names[i] };
			item.Click += delegate { Play(selected); };
			menu.Items.Add(item);
		}
		if (!ackMode) {
			var incident = new MenuItem { Header = "障害調査" };
			incident.Click += delegate {
				// 障害調査の話8件を順に話します。各文のタイミングは2秒間隔。
				displayedTalk = Talks.Length + nextIncident;
				// Uses StartMotion rather than Play, so the chat shuffle cannot replace this
				// story. The menu cursor wraps after the last story.
				nextIncident = (nextIncident + 1) % IncidentTalks.Length;
				StartMotion(3);
			};
			menu.Items.Add(incident);
		}
		menu.Items.Add(new Separator());
		AddDisplayMenu(menu);
		var quit = new MenuItem { Header = "終了" };
		quit.Click += delegate { Close(); };
		menu.Items.Add(quit);
		sprite.ContextMenu = menu;
		// The sprite and the button bar share the same menu.
		controlBar.ContextMenu = menu;
	}

	private void ShowFrame() {
		if (ackMode) { ShowAckFrame(); return; }
		int row = motion, duration = FrameTimes[motion];
		// 承認待ちの知らせは、静止または移動を中断しない。
		if (approvalPending && !dragging && (motion == 0 || motion == Rest)) {
			// Row 7 is the approval alert, shown only in place of idle or rest.
			row = Names.Length + 1; duration = 400;
		}
		// 台詞の枠と文は、話し出しのタイミングが出る「ネットワーク談義」を除いて消します。
		caption.Visibility = motion == 3 ? Visibility.Visible : Visibility.Hidden;
		if (motion == 3) {
			bool isIncident = displayedTalk >= Talks.Length;
			if (isIncident) row = Names.Length;
			var lines = isIncident ? IncidentTalks[displayedTalk - Talks.Length] : Talks[displayedTalk];
			caption.Text = lines[Math.Min(3, (int)inactivity.Elapsed.TotalSeconds / 2)];
		}
		// Clears any mirror left over from ACK mode.
		if (motion != 2) sprite.RenderTransform = Transform.Identity;
		sprite.Source = frames[row][frame];
		timer.Interval = TimeSpan.FromMilliseconds(duration);
	}

	private void ShowAckFrame() {
		caption.Visibility = Visibility.Hidden;
		// Row 10 is ACK's approval notice, shown in place of idle or rest when not dragging.
		int row = approvalPending && !dragging && (motion == 0 || motion == Rest) ? 10 : motion;
		// 左向きの運搬は、右向きのコマを左右反転して見せる。
		sprite.RenderTransformOrigin = new Point(0.5, 0.5);
		sprite.RenderTransform = motion == 2 ? new ScaleTransform(-1, 1) : Transform.Identity;
		// ACK rows have two frames, so frame is wrapped to 0 or 1.
		sprite.Source = ackFrames[row][frame % 2];
		// Carrying runs at 160 ms per frame, row 7 at 180, the work row at 300, and every other
		// row at 550.
		timer.Interval = TimeSpan.FromMilliseconds(motion == 1 || motion == 2 ? 160 : row == 7 ? 180 : row == Work ? 300 : 550);
	}

	private void Play(int selected) {
		// Only the original character has talk captions; in ACK mode, motion 3 is a plain
		// animation.
		if (!ackMode && selected == 3) {
			NextTalk();
			// 8件の障害調査と混ぜ、それぞれ異なる台詞を返す。
			displayedTalk = talkIndex;
			// A draw that lands in an incident slot plays the next story in the chat cursor's own
			// rotation.
			if (talkIndex >= Talks.Length) {
				displayedTalk = Talks.Length + nextChatIncident;
				nextChatIncident = (nextChatIncident + 1) % IncidentTalks.Length;
			}
		}
		StartMotion(selected);
	}
	/// <summary>
	/// Resetting inactivity here restarts the caption timing and the idle and reaction countdowns.
	/// </summary>
	private void StartMotion(int selected) { motion = selected; frame = 0; inactivity.Restart(); ShowFrame(); }

	// ドラッグの移動方向に合わせて、右向き・左向きの運搬へ切り替える。
	private void TrackDirection(double x) {
		double delta = x - lastHorizontalPosition;
		// Moves under 2 units are ignored so jitter does not flip direction, and the 200 ms stop
		// timer restarts only on a real move.
		if (Math.Abs(delta) < 2) return;
		lastHorizontalPosition = x; sinceHorizontalMove.Restart();
		int wanted = delta > 0 ? 1 : 2;
		if (motion != wanted) Play(wanted);
	}

	/// <summary>
	/// Talk keeps looping for 8 seconds and work for 4 before Advance returns to idle.
	/// </summary>
	private double ReactionSeconds() { return motion == 3 ? 8 : motion == Work ? 4 : 2; }

	private void Advance() {
		if (dragging) {
			// 押して600ミリ秒以上動かなければ作業の動きへ。
			if (!moved && motion != Work && pressTime.ElapsedMilliseconds >= 600) { Play(Work); return; }
			// 横移動が200ミリ秒止まったら、運搬から待機に戻る。
			if (motion == 1 || motion == 2)
				if (sinceHorizontalMove.ElapsedMilliseconds >= 200) { Play(0); return; }
			// During a drag, every motion loops instead of ending.
			frame = (frame + 1) % (ackMode ? ackFrames[motion].Length : frames[motion].Length);
			ShowFrame(); return;
		}
		// Steps to the next cell. The checks below run only after a row's last frame.
		if (++frame < (ackMode ? ackFrames[motion].Length : frames[motion].Length)) { ShowFrame(); return; }
		if (ackMode) {
			// In ACK mode, idle turns into rest after a minute, and any motion other than idle or
			// rest returns to idle once six seconds have passed. Both checks happen only at row
			// ends.
			if (motion == 0 && inactivity.Elapsed.TotalSeconds >= 60) { Play(Rest); return; }
			if (motion != 0 && motion != Rest && inactivity.Elapsed.TotalSeconds >= 6) { Play(0); return; }
			frame = 0; ShowFrame(); return;
		}
		// For the original character, a minute of idle also leads to rest.
		if (motion == 0 && inactivity.Elapsed.TotalSeconds >= 60) { Play(Rest); return; }
		// 談義と作業は、クリック後に数秒だけ見せて待機へ戻る。
		if (motion == 0 || motion == Rest || ((motion == 3 || motion == Work)
				&& inactivity.Elapsed.TotalSeconds < ReactionSeconds())) { frame = 0; ShowFrame(); return; }
		Play(0);  // run its animation through once, then return to idle
	}

	/// <summary>
	/// WPF needs a single-threaded apartment on the UI thread.
	/// </summary>
	[STAThread]
	private static void Main() {
		new Application().Run(new CharacterPet());
	}
}
