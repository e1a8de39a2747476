/*
 * Runs an animated dog as a borderless layered window that walks along the bottom of the work area
 * or along the top edges of other windows, falls under gravity, and plays timed actions. A 25 ms
 * timer drives Tick. A running edge peek gets first claim on each tick, then a Shiba antic
 * (zoomies or bush visit), then gravity, ball play, sitting, walking and random idle events; at
 * the end a sprite row and column are chosen and pushed through Present. Mouse handlers, tray and
 * context-menu items and custom window messages start actions directly, and most of them end any
 * running antic first. Preferences are shared state read on every tick and written through Save
 * after most changes. The ball, bush and shadow windows are kept in the pet's z-band by
 * ApplyWindowLayer after every tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelvoVex
{
    /// <summary>
    /// Its own surface is never painted through OnPaint; every visible frame is uploaded with
    /// UpdateLayeredWindow in Present or DrawPeekFrame.
    /// </summary>
    sealed class Pet : Form
    {
        /// <summary>
        /// Custom message ids; WndProc maps each one to the same action that the matching menu item
        /// starts.
        /// </summary>
        internal const int RestoreMessage = 0x8025;
        internal const int BarkMessage = 0x8026;
        internal const int ZoomiesMessage = 0x8027;
        internal const int BushMessage = 0x8028;
        internal const int RollMessage = 0x8029;
        internal const int SitMessage = 0x802A;
        internal const int PeekLeftMessage = 0x802B;
        internal const int PeekRightMessage = 0x802C;
        /// <summary>
        /// preferences is loaded once in the constructor and mutated in place; motion keeps the
        /// fractional X/Y, while Location only holds the rounded integers.
        /// </summary>
        readonly Preferences preferences; readonly Motion motion = new Motion(); readonly SpriteBank sprites = new SpriteBank();
        readonly Random random = new Random(); readonly Stopwatch clock = Stopwatch.StartNew(); readonly Timer timer = new Timer();
        readonly ContextMenuStrip menu = new ContextMenuStrip(); readonly NotifyIcon tray = new NotifyIcon(); readonly Ball ball = new Ball();
        readonly WaveBark bark;

        /// <summary>
        /// surfaces is re-read every 0.4 s in TickPet. support is the surface currently stood on;
        /// null means the floor of the work area.
        /// </summary>
        List<Surface> surfaces = new List<Surface>(); Surface support;
        /// <summary>
        /// All next* values are seconds on clock. nextLife = 12 and nextBark = 45 delay the first
        /// idle event and the first automatic bark until 12 s and 45 s after start.
        /// </summary>
        double verticalSpeed; double nextSurfaces; double nextWalk, nextLife = 12, nextBark = 45;
        double actionStarted, playingUntil, nextKick; double nextDiagnostic, lastSave;
        /// <summary>
        /// actionRow -1 means no one-shot animation is playing. lastSprite holds row * 8 + column
        /// of the frame last uploaded, and -1 forces the next Present to upload again.
        /// suppressClick lets a double click swallow the mouse-up that would otherwise call
        /// Play(3).
        /// </summary>
        bool falling, playing, suppressClick; int actionRow = -1, lastSprite = -1, landings, ballGames, barkCount;
        int dragCount, walkCount, clickCount; double lastTick, nextBoundaryCheck;
        /// <summary>
        /// A null diagnosticPath disables Diagnostic. inspectionMode also controls the taskbar
        /// button and the extended style bits.
        /// </summary>
        readonly string diagnosticPath; readonly bool inspectionMode;
        /// <summary>
        /// grabOffset is the cursor position inside the form at mouse-down. dragOrigin is the last
        /// screen cursor position seen during a drag. roamArea is fixed when a walk begins and
        /// clamps every step of that walk.
        /// </summary>
        bool dragging, moved, menuOpen, suspended, cleaned; Point grabOffset, dragOrigin; Rectangle roamArea;
        ToolStripMenuItem wanderItem, aboveItem, behindItem, soundItem, edgesItem;
        /// <summary>
        /// Keyed by scale; UpdateMenu checks the entry that lies within 0.01 of preferences.Scale.
        /// </summary>
        readonly Dictionary<double, ToolStripMenuItem> sizeItems = new Dictionary<double, ToolStripMenuItem>();
        readonly Icon petIcon;
        enum Antic { None, Zoomies, Bush }
        /// <summary>
        /// anticStart is the location when an antic began: zoomies restore its Y when stopped, and
        /// the bush walk interpolates from its X to bushTarget.
        /// </summary>
        Antic antic = Antic.None; readonly Bush bush = new Bush(); ZoomiePath zoomiePath; Point anticStart; Point bushTarget;
        /// <summary>
        /// nextAntic = 38 delays the first automatic antic by 38 s. nextIsBush alternates the
        /// automatic antics, starting with zoomies.
        /// </summary>
        double anticAge, nextAntic = 38; int zoomieCount, bushCount, finishedAntics; bool nextIsBush;
        ToolStripMenuItem anticsItem;
        readonly GroundShadow shadow = new GroundShadow(); ToolStripMenuItem shadowItem;
        /// <summary>
        /// Last handle seen for each layered form, with Zero meaning hidden. ApplyWindowLayer uses
        /// it to force a restack only when a window appears, disappears or gets a new handle.
        /// </summary>
        readonly Dictionary<Form, IntPtr> layerHandles = new Dictionary<Form, IntPtr>();
        /// <summary>
        /// The first automatic sit is not tried before 40 s.
        /// </summary>
        double nextSit = 40; ToolStripMenuItem sitItem;
        /// <summary>
        /// A non-null peek means an edge peek owns the window until PeekPhase.Done.
        /// </summary>
        PeekPath peek; double nextPeek = 65;
        int peekCount, finishedPeeks; ToolStripMenuItem peekItem;
        ToolStripMenuItem startupItem, georgianItem, englishItem;

        /// <summary>
        /// The order matters here. Preferences must load before TopMost and ApplySize read them.
        /// ApplySize must run before the start point is computed, because that point uses Width and
        /// Height. BuildMenu must run before the tray uses the menu.
        /// </summary>
        internal Pet(string diagnostics, bool inspectable = false)
        {
            inspectionMode = inspectable;
            diagnosticPath = diagnostics;
            preferences = Preferences.Load();
            // Both the bark sound and the icon come from embedded manifest resources.
            bark = new WaveBark(Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.bark.wav"));
            Text = "TelvoVex";
            AccessibleName = "TelvoVex";
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = inspectable; StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None; TopMost = preferences.AboveWindows; Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.icon.ico"))
                petIcon = new Icon(resource);
            Icon = petIcon;
            // With save false, ApplySize only sets the size, sprites and ball size; it does not
            // reposition or persist.
            ApplySize(preferences.Scale, false);
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // int.MinValue marks a position that was never saved. The default is 60 px from the
            // right and 8 px above the bottom of the primary work area; for example, a 1920x1040
            // area at scale 1 (192x208) gives (1668, 824).
            Point start = preferences.X == int.MinValue || preferences.Y == int.MinValue
                ? new Point(work.Right - Width - 60, work.Bottom - Height - 8)
                : new Point(preferences.X, preferences.Y);
            // The point is clamped to the work area of the screen nearest the start point, so a
            // saved position outside every current screen is pulled back into view.
            SetPosition(Motion.Clamp(start, Size, Screen.FromPoint(start).WorkingArea));
            BuildMenu();
            tray.Icon = petIcon; tray.Text = Words.Get("Zalsaria — მარჯვენა კლიკი: მენიუ", preferences.Language); tray.ContextMenuStrip = menu; tray.Visible = true;
            tray.DoubleClick += delegate { RestorePet(); };
            timer.Interval = 25; timer.Tick += Tick;
            // These are static events, and Cleanup unsubscribes them again.
            SystemEvents.DisplaySettingsChanged += DisplayChanged; SystemEvents.SessionSwitch += SessionChanged;
            // The timer starts only here, once the handle exists, because Present does nothing
            // without a handle. The first walk is due 5 s after the form is shown.
            Shown += delegate { Present(0, 0); ApplyWindowLayer(true); nextWalk = clock.Elapsed.TotalSeconds + 5; timer.Start(); };
            FormClosing += delegate { Save(); };
            // Cleanup runs at most once, guarded by the cleaned flag.
            FormClosed += delegate { Cleanup(); };
        }

        /// <summary>
        /// Showing the form does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Adds one extended style bit always, and two more outside inspection mode, which
                // is also the mode that hides the taskbar button.
                p.ExStyle |= 0x80000; if (!inspectionMode) p.ExStyle |= 0x08000000 | 0x80;
                return p;
            }
        }
        protected override void WndProc(ref Message message)
        {
            // Outside inspection mode, message 0x21 is answered with 3 and never reaches
            // base.WndProc.
            if (message.Msg == 0x21 && !inspectionMode) { message.Result = new IntPtr(3); return; }
            if (message.Msg == RestoreMessage) { RestorePet(); return; }
            if (message.Msg == BarkMessage) { Bark(true); return; }
            if (message.Msg == ZoomiesMessage) { StartZoomies(); return; }
            if (message.Msg == BushMessage) { StartBushVisit(); return; }
            if (message.Msg == RollMessage) { StartRoll(); return; }
            if (message.Msg == SitMessage) { StartRelaxedSit(); return; }
            // The left id passes side -1 and the right id passes side 1 to StartPeek.
            if (message.Msg == PeekLeftMessage || message.Msg == PeekRightMessage) { StartPeek(message.Msg == PeekLeftMessage ? -1 : 1); return; }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Creates an item, wires its handler and appends it to the top level of the menu. The item
        /// is returned so that toggles can be kept for later check-state updates.
        /// </summary>
        ToolStripMenuItem Add(string text, EventHandler action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text); item.Click += action; menu.Items.Add(item); return item;
        }

        /// <summary>
        /// Items are created with fixed texts, and UpdateMenu later passes the whole collection
        /// through Words.Apply for the chosen language. The order of the Add calls is the order of
        /// the menu.
        /// </summary>
        void BuildMenu()
        {
            menu.Font = new Font("Segoe UI", 10F);
            ToolStripMenuItem title = Add("Zalsaria", delegate { Play(3); }); title.Font = new Font(menu.Font, FontStyle.Bold);
            menu.Items.Add(new ToolStripSeparator());
            // Flipping Wander also ends any antic or walk and reschedules the next walk, so the
            // new setting applies from a resting state.
            wanderItem = Add("თავისით სიარული", delegate {
                preferences.Wander = !preferences.Wander;
                StopShiba(true); motion.Walking = false; ScheduleWalk(); UpdateMenu(); Save();
            });
            Add("ახლავე გაისეირნე", delegate { BeginWalk(); });
            Add("თათი დამიქნიე", delegate { Play(3); });
            Add("ახტი", delegate { Play(4); });
            Add("გადაკოტრიალდი", delegate { StartRoll(); });
            Add("ასე დაჯექი", delegate { StartRelaxedSit(); });
            sitItem = Add("ასე ჯდომა თავისით", delegate {
                preferences.RelaxedSit = !preferences.RelaxedSit;
                // Turning automatic sitting off also ends a sit that is in progress.
                if (!preferences.RelaxedSit && actionRow == SpriteBank.SitRow) actionRow = -1;
                UpdateMenu(); Save();
            });
            Add("ბურთით თამაში", delegate { StartBallGame(); });
            ToolStripMenuItem peekMenu = new ToolStripMenuItem("კიდიდან შემოიხედე");
            ToolStripMenuItem peekLeft = new ToolStripMenuItem("მარცხნიდან"); peekLeft.Click += delegate { StartPeek(-1); };
            ToolStripMenuItem peekRight = new ToolStripMenuItem("მარჯვნიდან"); peekRight.Click += delegate { StartPeek(1); };
            peekMenu.DropDownItems.Add(peekLeft); peekMenu.DropDownItems.Add(peekRight); menu.Items.Add(peekMenu);
            peekItem = Add("დამალობანა თავისით", delegate {
                preferences.EdgePeek = !preferences.EdgePeek;
                if (!preferences.EdgePeek) StopPeek();
                UpdateMenu(); Save();
            });
            Add("წრეზე გიჟური სირბილი", delegate { StartZoomies(); });
            Add("ბუჩქის მორწყვა", delegate { StartBushVisit(); });
            anticsItem = Add("შიბას სიგიჟეები თავისით", delegate {
                preferences.ShibaAntics = !preferences.ShibaAntics;
                if (!preferences.ShibaAntics) StopShiba(true);
                UpdateMenu(); Save();
            });
            Add("დაიყეფე", delegate { Bark(true); });
            soundItem = Add("ყეფის ხმა", delegate {
                preferences.Sound = !preferences.Sound;
                if (!preferences.Sound) bark.Stop();
                UpdateMenu(); Save();
            });
            edgesItem = Add("ფანჯრების კიდეებზე სიარული", delegate {
                StopShiba(true); preferences.WindowEdges = !preferences.WindowEdges; support = null; motion.Walking = false; StopBallGame();
                UpdateMenu(); Save();
            });
            ToolStripMenuItem outputs = new ToolStripMenuItem("ხმის გამოტანა");
            ToolStripMenuItem automatic = new ToolStripMenuItem("Windows-ის არჩეული დინამიკი");
            // A null OutputDevice means the system default output; choosing an output plays a bark
            // at once as a test.
            automatic.Click += delegate { preferences.OutputDevice = null; Save(); Bark(true); };
            outputs.DropDownItems.Add(automatic);
            // The device list is read once, while the menu is built; devices added later do not
            // appear.
            foreach (string name in WaveBark.Devices())
            {
                string selected = name;
                ToolStripMenuItem output = new ToolStripMenuItem(name);
                output.Click += delegate { preferences.OutputDevice = selected; Save(); Bark(true); };
                outputs.DropDownItems.Add(output);
            }
            // Check marks are recomputed each time the submenu opens. The automatic item is
            // checked for a null or empty device, and the others are checked by exact text match.
            outputs.DropDownOpening += delegate {
                automatic.Checked = string.IsNullOrEmpty(preferences.OutputDevice);
                foreach (ToolStripMenuItem output in outputs.DropDownItems) if (output != automatic) output.Checked = output.Text == preferences.OutputDevice;
            };
            menu.Items.Add(outputs);

            ToolStripMenuItem size = new ToolStripMenuItem("ზომა");
            // Four scale factors are applied to the 192x208 base sprite size in ApplySize.
            foreach (KeyValuePair<double, string> option in new[] {
                new KeyValuePair<double, string>(0.65, "პატარა"), new KeyValuePair<double, string>(0.85, "საშუალო"),
                new KeyValuePair<double, string>(1.15, "დიდი"), new KeyValuePair<double, string>(1.60, "XXL") })
            {
                double value = option.Key;
                ToolStripMenuItem item = new ToolStripMenuItem(option.Value);
                item.Click += delegate { ApplySize(value, true); };
                size.DropDownItems.Add(item); sizeItems.Add(value, item);
            }
            menu.Items.Add(size);
            ToolStripMenuItem layer = new ToolStripMenuItem("ფანჯრებთან განლაგება");
            aboveItem = new ToolStripMenuItem("On top of all — ყოველთვის ზემოთ"); behindItem = new ToolStripMenuItem("Behind — ფანჯრების უკან");
            // CheckOnClick is off, so only UpdateMenu sets these marks and the two layer choices
            // stay mutually exclusive.
            aboveItem.CheckOnClick = false; behindItem.CheckOnClick = false;
            aboveItem.Click += delegate { SetWindowLayer(true); };
            behindItem.Click += delegate { SetWindowLayer(false); };
            layer.DropDownItems.Add(aboveItem); layer.DropDownItems.Add(behindItem); menu.Items.Add(layer);
            shadowItem = Add("მკრთალი ჩრდილი", delegate {
                preferences.Shadow = !preferences.Shadow; if (!preferences.Shadow) shadow.Hide(); UpdateMenu(); Save();
            });
            Add("ეკრანის ქვედა კიდეზე დაბრუნება", delegate { RestorePet(); });
            menu.Items.Add(new ToolStripSeparator());
            AddLanguageAndStartup();
            // The pet is hidden but the tray icon stays; RestorePet, from the tray double-click or
            // the restore item, shows it again.
            Add("დამალვა", delegate { StopShiba(true); Hide(); motion.Walking = false; StopBallGame(); Save(); });
            Add("გამოსვლა", delegate { Close(); });
            // menuOpen pauses TickPet. Resetting lastTick on close makes the first dt after the
            // menu near zero rather than the 0.08 s cap.
            menu.Opening += delegate { menuOpen = true; UpdateMenu(); };
            menu.Closed += delegate { menuOpen = false; lastTick = clock.Elapsed.TotalSeconds; };
            UpdateMenu();
        }

        void UpdateMenu()
        {
            UpdateLanguageAndStartup();
            wanderItem.Checked = preferences.Wander; aboveItem.Checked = preferences.AboveWindows; behindItem.Checked = !preferences.AboveWindows;
            soundItem.Checked = preferences.Sound; edgesItem.Checked = preferences.WindowEdges; anticsItem.Checked = preferences.ShibaAntics; shadowItem.Checked = preferences.Shadow; sitItem.Checked = preferences.RelaxedSit; peekItem.Checked = preferences.EdgePeek;
            // A tolerance compare, because the scale is a double.
            foreach (KeyValuePair<double, ToolStripMenuItem> pair in sizeItems) pair.Value.Checked = Math.Abs(pair.Key - preferences.Scale) < 0.01;
        }

        /// <summary>
        /// Keeps the bottom edge and the horizontal centre fixed. Example: Left 100, Top 500, scale
        /// 1 (192x208) gives bottom 708 and centre 196; switching to 0.65 gives 125x135, and the
        /// new location is (196 - 62, 708 - 135) = (134, 573).
        /// </summary>
        void ApplySize(double scale, bool save)
        {
            if (save) StopShiba(true);
            int bottom = Top + Height, center = Left + Width / 2;
            preferences.Scale = scale; Size = new Size((int)Math.Round(192 * scale), (int)Math.Round(208 * scale));
            // lastSprite is reset because the frames were rebuilt at the new size.
            sprites.Resize(Size); lastSprite = -1; ball.ResizeBall(scale);
            if (save)
            {
                // support is cleared so that gravity finds the surface again at the new size.
                motion.Walking = false; StopBallGame(); support = null;
                SetPosition(Motion.Clamp(new Point(center - Width / 2, bottom - Height), Size, Screen.FromControl(this).WorkingArea));
                UpdateMenu(); Present(0, 0); Save();
            }
        }

        /// <summary>
        /// Keeps motion's coordinates and Location in step. Gravity and walking set Location on
        /// their own and treat motion as the source.
        /// </summary>
        void SetPosition(Point p) { motion.X = p.X; motion.Y = p.Y; Location = p; }
        /// <summary>
        /// Random.Next excludes its upper bound, so the next walk comes 14 to 30 s from now.
        /// </summary>
        void ScheduleWalk() { nextWalk = clock.Elapsed.TotalSeconds + random.Next(14, 31); }

        /// <summary>
        /// Picks a random direction and a distance of 130 to 350 px times the scale. It turns
        /// around when fewer than 70 px remain on the chosen side. Example: min 8, max 1720, X 1700
        /// heading right leaves 20 px, so it heads left, and a 200 px distance targets 1500.
        /// </summary>
        void BeginWalk()
        {
            if (dragging || !Visible) return;
            if (falling) return;
            StopShiba(true);
            actionRow = -1;
            roamArea = WalkingArea();
            double min = roamArea.Left + 8;
            // Math.Max keeps max at least min when the area is barely wider than the pet.
            double max = Math.Max(min, roamArea.Right - Width - 8);
            int direction = random.Next(2) == 0 ? -1 : 1;
            double distance = random.Next(130, 351) * preferences.Scale;
            if (direction < 0 && motion.X - min < 70) direction = 1;
            if (direction > 0 && max - motion.X < 70) direction = -1;
            double target = Math.Max(min, Math.Min(max, motion.X + direction * distance));
            motion.Begin(target);
            // When Begin leaves Walking false, no walk is counted and another one is scheduled.
            if (motion.Walking) walkCount++;
            else ScheduleWalk();
        }

        /// <summary>
        /// Starts a one-shot animation of the given row. TickPet derives each frame from
        /// actionStarted and ends the action once the frame index leaves the row's frame count.
        /// </summary>
        void Play(int row)
        {
            StopShiba(true);
            motion.Walking = false; actionRow = row; actionStarted = clock.Elapsed.TotalSeconds; ScheduleWalk();
        }

        /// <summary>
        /// Moves the pet to the screen under the cursor, 40 px from its right edge with the window
        /// bottom on the work-area bottom. That equals floor - Foot, so gravity lands it at once.
        /// </summary>
        void RestorePet()
        {
            StopShiba(true); Rectangle w = Screen.FromPoint(Cursor.Position).WorkingArea; motion.Walking = false;
            StopBallGame(); support = null; falling = false; verticalSpeed = 0; Show(); SetPosition(new Point(w.Right - Width - 40, w.Bottom - Height));
            ApplyWindowLayer(true); Play(3); Save();
        }

        /// <summary>
        /// Records the window position before persisting; lastSave drives the 20 s autosave in
        /// TickPet.
        /// </summary>
        void Save() { preferences.X = Left; preferences.Y = Top; preferences.Save(); lastSave = clock.Elapsed.TotalSeconds; }
        /// <summary>
        /// Y offset of the feet inside the window, 5 px times the scale above the bottom. At scale
        /// 1: 208 - 5 = 203.
        /// </summary>
        int Foot { get { return Height - (int)Math.Round(5 * preferences.Scale); } }

        /// <summary>
        /// On a window, the horizontal span is that window's top edge intersected with the work
        /// area, kept at least one pet width wide. The bottom is set so that clamping keeps the
        /// feet on the edge: a top of 400 at scale 1 gives bottom 405 and window Y 197.
        /// </summary>
        Rectangle WalkingArea()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (support == null) return work;
            int left = Math.Max(work.Left, support.Bounds.Left), right = Math.Min(work.Right, support.Bounds.Right);
            return Rectangle.FromLTRB(left, work.Top, Math.Max(left + Width, right), support.Bounds.Top + Height - Foot);
        }

        /// <summary>
        /// First tries to stay on support. It stays only if the same window still exists, is the
        /// first surface below the pet's centre at its own top, and the centre is at least 12 px
        /// inside its edges. Otherwise it drops support and falls toward the next surface or the
        /// floor.
        /// </summary>
        void ApplyGravity(double dt, double now)
        {
            Rectangle work = Screen.FromControl(this).WorkingArea; int floor = work.Bottom - (Height - Foot);
            if (support != null)
            {
                Surface current = surfaces.Find(item => item.Window == support.Window);
                if (current != null)
                {
                    // Shifts x by the window's horizontal move, so the pet rides along with a
                    // window being dragged.
                    int x = Left + current.Bounds.Left - support.Bounds.Left;
                    Surface below = Platforms.Below(surfaces, x + Width / 2, current.Bounds.Top, work.Top + Foot, floor);
                    if (below != null && below.Window == current.Window && x + Width / 2 >= current.Bounds.Left + 12 && x + Width / 2 <= current.Bounds.Right - 12)
                    {
                        bool windowMoved = current.Bounds != support.Bounds; support = current;
                        // A moved or resized window snaps the pet onto the new top edge and stops
                        // walking and ball play.
                        if (windowMoved) { StopBallGame(); motion.Walking = false; SetPosition(new Point(x, current.Bounds.Top - Foot)); ScheduleWalk(); }
                        falling = false; verticalSpeed = 0; return;
                    }
                }
                support = null; motion.Walking = false; StopBallGame();
            }
            double bottom = motion.Y + Foot;
            Surface target = Platforms.Below(surfaces, Left + Width / 2, bottom, work.Top + Foot, floor);
            double targetY = target == null ? floor : target.Bounds.Top;
            // Within 1 px of the target the pet snaps onto it. A landing after a fall is counted
            // and plays row 3.
            if (targetY - bottom <= 1) { motion.Y = targetY - Foot; Location = new Point(Left, (int)Math.Round(motion.Y)); support = target; if (falling) { falling = false; verticalSpeed = 0; landings++; Play(3); } return; }
            if (!falling) { falling = true; motion.Walking = false; StopBallGame(); actionRow = -1; }
            // Accelerates at 1100 px/s² up to 800 px/s and never passes the target. At 25 ms per
            // tick the speed grows by 27.5 each tick and reaches the cap after about 0.73 s.
            verticalSpeed = Math.Min(800, verticalSpeed + 1100 * dt); motion.Y = Math.Min(targetY - Foot, motion.Y + verticalSpeed * dt);
            Location = new Point(Left, (int)Math.Round(motion.Y));
        }

        /// <summary>
        /// An explicit bark sounds even when Sound is off. If bark.Play returns false, no animation
        /// or scheduling happens.
        /// </summary>
        void Bark(bool explicitClick)
        {
            if (!preferences.Sound && !explicitClick) return;
            if (!bark.Play(preferences.OutputDevice, error =>
            {
                // The error text is written to audio-error.txt in the preferences folder; an
                // IOException while writing is ignored.
                try { Directory.CreateDirectory(Preferences.Folder); File.WriteAllText(Path.Combine(Preferences.Folder, "audio-error.txt"), error); }
                catch (IOException) { }
                // Only explicit barks show the tray balloon. BeginInvoke posts it to the form's
                // thread and is skipped once the form is disposed.
                if (explicitClick && !IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => tray.ShowBalloonTip(5000, Words.Get("Zalsaria — ხმა", preferences.Language), Words.Get("ხმის გაშვება ვერ მოხერხდა: ", preferences.Language) + error, ToolTipIcon.Warning)));
            }))
                return;
            // The bark row's frames follow bark.Duration and MouthFrame. The next automatic bark
            // comes 65 to 115 s later.
            StopBallGame(); barkCount++; Play(SpriteBank.BarkRow); Present(SpriteBank.BarkRow, 0); nextBark = clock.Elapsed.TotalSeconds + random.Next(65, 116); Diagnostic(clock.Elapsed.TotalSeconds, true);
        }

        /// <summary>
        /// Throws the ball toward the side with more than 70 px of room on the right, 100 px from
        /// the pet's centre and clamped 4 px inside the area. The game ends after 18 s.
        /// </summary>
        void StartBallGame()
        {
            if (falling || dragging || !Visible) return;
            StopShiba(true);
            actionRow = -1; motion.Walking = false; playing = true; ballGames++; playingUntil = clock.Elapsed.TotalSeconds + 18;
            Rectangle work = WalkingArea(); int direction = Left + Width + 70 < work.Right ? 1 : -1;
            ball.X = Math.Max(work.Left + 4, Math.Min(work.Right - ball.Width - 4, Left + Width / 2 + direction * 100));
            ball.Y = Top + Foot - ball.Height - 35; ball.VX = direction * 50; ball.VY = -110; nextKick = 0; ball.TopMost = preferences.AboveWindows; ball.DrawBall();
        }

        void StopBallGame()
        {
            // Returns early when there is nothing to stop, so repeated calls do not keep pushing
            // back the walk and idle timers.
            if (!playing && !ball.Visible) return;
            playing = false; ball.Hide(); motion.Walking = false; ScheduleWalk(); nextLife = clock.Elapsed.TotalSeconds + random.Next(25, 46);
        }

        /// <summary>
        /// Gravity is 650 px/s², each bounce keeps 58 % of the vertical speed, and horizontal speed
        /// decays by a factor of 0.78 per second on the ground. The ground is the pet's feet line
        /// minus the ball height.
        /// </summary>
        void TickBall(double dt, double now)
        {
            if (now >= playingUntil) { StopBallGame(); Play(3); return; }
            Rectangle work = WalkingArea(); int floor = Top + Foot - ball.Height;
            ball.X += ball.VX * dt; ball.VY += 650 * dt; ball.Y += ball.VY * dt;
            if (ball.X < work.Left + 3) { ball.X = work.Left + 3; ball.VX = Math.Abs(ball.VX); }
            if (ball.X > work.Right - ball.Width - 3) { ball.X = work.Right - ball.Width - 3; ball.VX = -Math.Abs(ball.VX); }
            // Example: hitting the ground at 200 px/s leaves 116, then 67, 39, 22.6; the last is
            // under 24, so vertical motion stops.
            if (ball.Y >= floor) { ball.Y = floor; ball.VY = -Math.Abs(ball.VY) * 0.58; if (Math.Abs(ball.VY) < 24) ball.VY = 0; ball.VX *= Math.Pow(0.78, dt); }
            double relative = ball.X + ball.Width / 2 - (Left + Width / 2);
            // Kicks only when the ball is within 38 % of the width from the pet's centre (73 px at
            // scale 1), at most every 0.8 s. Within 85 px of an edge the kick always goes inward.
            if (Math.Abs(relative) < Width * 0.38 && now >= nextKick)
            {
                double target = relative >= 0 ? 1 : -1;
                if (ball.X < work.Left + 85) target = 1; else if (ball.X > work.Right - 85) target = -1;
                ball.VX = target * random.Next(115, 175) * preferences.Scale;
                ball.VY = -random.Next(150, 215) * preferences.Scale;
                nextKick = now + 0.8;
            }
            // Chases at 80 px/s times the scale when farther than 22 % of the width (42 px at
            // scale 1). Between 22 % and 38 % it stands still.
            if (Math.Abs(relative) > Width * 0.22)
            {
                motion.Begin(Math.Max(work.Left, Math.Min(work.Right - Width, ball.X + ball.Width / 2 - Width / 2)));
                motion.Tick(dt, 80 * preferences.Scale); Location = new Point((int)Math.Round(motion.X), Top);
            }
            else motion.Walking = false;
            ball.DrawBall();
        }

        /// <summary>
        /// The finally block re-applies the window layer even after an exception or an early
        /// return, except while the context menu is open.
        /// </summary>
        void Tick(object sender, EventArgs e)
        {
            try { TickPet(sender, e); }
            finally { if (!menuOpen) ApplyWindowLayer(false); }
        }

        void TickPet(object sender, EventArgs e)
        {
            // dt is clamped to 0 to 0.08 s, so a long stall moves things by at most one short
            // step.
            double now = clock.Elapsed.TotalSeconds; double dt = Math.Min(0.08, Math.Max(0, now - lastTick)); lastTick = now;
            // While paused, the helper windows are hidden. The shadow stays visible only while the
            // menu is open.
            if (!Visible || suspended || menuOpen) { if (ball.Visible) ball.Hide(); bush.Hide(); if (!Visible || suspended) shadow.Hide(); Diagnostic(now); return; }
            // With window edges off, the list is empty and gravity only knows the floor.
            if (now >= nextSurfaces) { surfaces = preferences.WindowEdges ? Platforms.Read() : new List<Surface>(); nextSurfaces = now + 0.4; }
            // A running peek or antic owns the tick; gravity, walking and idle events are skipped.
            if (TickPeek(dt, now)) return;
            if (TickShiba(dt, now)) return;
            if (!dragging) ApplyGravity(dt, now);
            // Every 2 s a pet left outside the work area, for example after the taskbar moved, is
            // pulled back in.
            if (now >= nextBoundaryCheck && !dragging)
            {
                Point safe = Motion.Clamp(Location, Size, Screen.FromControl(this).WorkingArea);
                if (safe != Location) { motion.Walking = false; SetPosition(safe); ScheduleWalk(); }
                nextBoundaryCheck = now + 2;
            }
            // Hovering pauses walking and the automatic actions, and makes the dog look toward the
            // cursor.
            bool hovering = !dragging && Bounds.Contains(Cursor.Position);
            // A peek or antic started in this tick draws its first frame at once with dt 0.
            MaybePeek(now, hovering); if (peek != null) { TickPeek(0, now); return; }
            MaybeStartShiba(now, hovering); if (HasAntic) { TickShiba(0, now); return; }
            if (playing && !dragging && !falling) { TickBall(dt, now); }
            MaybeRelaxedSit(now);
            // Walks at 63 px/s times the scale, clamped to roamArea. Arriving schedules the next
            // walk and saves.
            if (!dragging && !falling && !playing && motion.Walking && !hovering)
            {
                motion.Tick(dt, 63 * preferences.Scale);
                Point p = Motion.Clamp(new Point((int)Math.Round(motion.X), (int)Math.Round(motion.Y)), Size, roamArea);
                Location = p;
                if (!motion.Walking) { ScheduleWalk(); Save(); }
            }
            else if (!dragging && !falling && !playing && !motion.Walking && actionRow < 0 && preferences.Wander && !hovering && now >= nextWalk) BeginWalk();

            // Next(6) gives 0 to 5: 0 starts a ball game when Wander is on, 1 plays row 3, 2 row
            // 4, 5 rolls, and everything else plays row 8. Before any ball game option is 0, so
            // with Wander off this falls through to row 8.
            if (!dragging && !falling && !playing && !motion.Walking && actionRow < 0 && !hovering && now >= nextLife)
            {
                nextLife = now + random.Next(25, 46);
                int option = ballGames == 0 ? 0 : random.Next(6);
                if (option == 0 && preferences.Wander) StartBallGame();
                else if (option == 1) Play(3);
                else if (option == 2) Play(4);
                else if (option == 5) StartRoll(); else Play(8);
            }
            // Automatic barks wait while rolling or sitting.
            if (!dragging && !falling && !playing && actionRow != SpriteBank.RollRow && actionRow != SpriteBank.SitRow && now >= nextBark) { Bark(false); nextBark = now + random.Next(65, 116); }

            // Idle is row 0, cycling its 6 columns at 6 frames per second.
            int row = 0, column = (int)(now * 6) % 6;
            if (falling || dragging) { row = falling ? 4 : 6; column = falling ? 2 : 1; }
            else if (actionRow >= 0)
            {
                double age = now - actionStarted;
                // Seconds per frame: the bark row spreads its frames over the sound's length, row
                // 4 uses 0.13 and others 0.18. Sit and roll use their own FrameAt timing.
                double rate = actionRow == SpriteBank.BarkRow ? bark.Duration / SpriteBank.Counts[SpriteBank.BarkRow] : actionRow == 4 ? 0.13 : 0.18;
                int frame = actionRow == SpriteBank.SitRow ? SittingAnimation.FrameAt(age) : actionRow == SpriteBank.RollRow ? RollAnimation.FrameAt(age) : (int)(age / rate);
                // An out-of-range frame ends the action, and this tick shows the idle frame.
                if (frame < 0 || frame >= SpriteBank.Counts[actionRow]) actionRow = -1; else { row = actionRow; column = actionRow == SpriteBank.BarkRow ? bark.MouthFrame(age) : frame; }
            }
            else if (motion.Walking)
            {
                // A new column every 6.3 px times the scale of travel, over 8 columns, so the legs
                // keep pace with the ground.
                row = motion.Direction > 0 ? 1 : 2; column = (int)(motion.DistanceTravelled / (6.3 * preferences.Scale)) % 8;
            }
            else if (!dragging && (hovering || Math.Abs(Cursor.Position.X - (Left + Width / 2)) < 380 && Math.Abs(Cursor.Position.Y - (Top + Height / 2)) < 300))
            {
                Point pointer = Cursor.Position;
                double dx = pointer.X - (Left + Width * 0.50); double dy = pointer.Y - (Top + Height * 0.30);
                if (Math.Abs(dx) + Math.Abs(dy) > 8)
                {
                    // The angle from a point 30 % down the window, clockwise from straight up,
                    // falls into 16 sectors of 22.5° spread over rows 9 and 10. Cursor to the
                    // right: 90°, (90 + 360) / 22.5 = 20, mod 16 = 4, so row 9 column 4. Cursor to
                    // the left: 270° gives 12, so row 10 column 4.
                    int column16 = (int)Math.Round((Math.Atan2(dx, -dy) * 180.0 / Math.PI + 360) / 22.5) % 16;
                    row = 9 + column16 / 8; column = column16 % 8;
                }
            }
            Present(row, column);
            if (now - lastSave > 20 && !dragging) Save();
            Diagnostic(now);
        }

        void Present(int row, int column)
        {
            // The shadow is updated on every call, since the position may have changed. The bitmap
            // is uploaded only when the frame index differs; moves alone go through Location.
            int index = row * 8 + column; if (!IsHandleCreated) return; Frame frame = sprites.Get(row, column);
            DrawShadow(row, frame);
            if (index == lastSprite) return;
            // The frame bitmap is selected into a memory DC compatible with the screen. The
            // finally block restores the old selection and frees both DCs even when the upload
            // throws.
            IntPtr screen = Native.GetDC(IntPtr.Zero); IntPtr memory = Native.CreateCompatibleDC(screen); IntPtr old = IntPtr.Zero;
            try
            {
                old = Native.SelectObject(memory, frame.Handle);
                Native.Point p = new Native.Point(Left, Top); Native.Size s = new Native.Size(Width, Height); Native.Point source = new Native.Point(0, 0);
                Native.Blend blend = new Native.Blend { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                if (!Native.UpdateLayeredWindow(Handle, screen, ref p, ref s, memory, ref source, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
                lastSprite = index;
            }
            finally { if (old != IntPtr.Zero) Native.SelectObject(memory, old); Native.DeleteDC(memory); Native.ReleaseDC(IntPtr.Zero, screen); }
        }

        /// <summary>
        /// A left press cancels every activity and starts a drag. StopShiba(false) keeps zoomies
        /// from snapping back to their start Y. Capture keeps mouse moves arriving when the cursor
        /// leaves the window.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; StopShiba(false); StopBallGame(); support = null; falling = false; verticalSpeed = 0; motion.Walking = false; actionRow = -1; dragging = true; moved = false;
            grabOffset = e.Location; dragOrigin = Cursor.Position; Capture = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e); if (!dragging) return;
            Point pointer = Cursor.Position;
            // The pointer must move at least 5 px (|dx| + |dy|) before the press counts as a drag
            // instead of a click.
            if (!moved && Math.Abs(pointer.X - dragOrigin.X) + Math.Abs(pointer.Y - dragOrigin.Y) < 5) return;
            if (pointer.X != dragOrigin.X) motion.Direction = pointer.X > dragOrigin.X ? 1 : -1; moved = true;
            Point target = new Point(pointer.X - grabOffset.X, pointer.Y - grabOffset.Y);
            // Clamped to the work area of the screen under the cursor, so the pet can be dragged
            // between monitors.
            SetPosition(Motion.Clamp(target, Size, Screen.FromPoint(pointer).WorkingArea)); dragOrigin = pointer;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) { menu.Show(this, e.Location); return; }
            if (e.Button != MouseButtons.Left || !dragging) return;
            bool wasMoved = moved; dragging = false; Capture = false;
            // A press without movement is a click and plays row 3, unless a double click just
            // claimed it.
            if (wasMoved) { dragCount++; ScheduleWalk(); } else if (!suppressClick) { clickCount++; Play(3); }
            suppressClick = false; Save(); Diagnostic(clock.Elapsed.TotalSeconds, true);
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Losing capture ends the drag without click handling.
            base.OnMouseCaptureChanged(e); if (dragging && !Capture) { dragging = false; ScheduleWalk(); Save(); }
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The mouse-up after a double click would play row 3; suppressClick stops it so row 4
            // stays.
            base.OnMouseDoubleClick(e); if (e.Button == MouseButtons.Left) { suppressClick = true; Play(4); }
        }
        void DisplayChanged(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Queued with BeginInvoke to run on the form's thread. It clamps the pet into the work
            // area of its current screen.
            BeginInvoke(new Action(() => { StopShiba(true); motion.Walking = false; SetPosition(Motion.Clamp(Location, Size, Screen.FromControl(this).WorkingArea)); ScheduleWalk(); Save(); }));
        }
        void SessionChanged(object sender, SessionSwitchEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Only a lock suspends the pet; any other session reason resumes it. lastTick is reset
            // so the first dt afterwards is near zero.
            BeginInvoke(new Action(() => { suspended = e.Reason == SessionSwitchReason.SessionLock; if (suspended) StopShiba(true); lastTick = clock.Elapsed.TotalSeconds; ScheduleWalk(); }));
        }

        void Diagnostic(double now, bool force = false)
        {
            // Writes a JSON snapshot at most every 1 s, or every 0.08 s during a peek, an antic, a
            // roll or a sit; force bypasses the interval.
            if (diagnosticPath == null || (!force && now < nextDiagnostic)) return; nextDiagnostic = now + (peek != null || HasAntic || actionRow == SpriteBank.RollRow || actionRow == SpriteBank.SitRow ? 0.08 : 1.0);
            try
            {
                // The audio result is escaped for backslashes and quotes, and its line breaks
                // become spaces, to keep the JSON string valid.
                File.WriteAllText(diagnosticPath, string.Format(CultureInfo.InvariantCulture,
                    "{{\"elapsed\":{0:F2},\"x\":{1},\"y\":{2},\"width\":{3},\"height\":{4},\"walking\":{5},\"walkCount\":{6},\"dragCount\":{7},\"clickCount\":{8},\"distance\":{9:F1},\"wanderEnabled\":{10},\"sprite\":{11},\"visible\":{12},\"falling\":{13},\"onWindow\":{14},\"landings\":{15},\"ballGames\":{16},\"barks\":{17},\"playing\":{18},\"audio\":\"{19}\",\"antic\":\"{20}\",\"anticAge\":{21:F2},\"zoomies\":{22},\"bushVisits\":{23},\"finishedAntics\":{24},\"bushVisible\":{25},\"shibaAnticsEnabled\":{26},\"peek\":\"{27}\",\"peekSide\":{28},\"peeks\":{29},\"finishedPeeks\":{30}}}",
                    now, Left, Top, Width, Height, motion.Walking.ToString().ToLowerInvariant(), walkCount, dragCount, clickCount, motion.DistanceTravelled, preferences.Wander.ToString().ToLowerInvariant(), lastSprite, Visible.ToString().ToLowerInvariant(), falling.ToString().ToLowerInvariant(), (support != null).ToString().ToLowerInvariant(), landings, ballGames, barkCount, playing.ToString().ToLowerInvariant(), bark.LastResult.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " "), antic, anticAge, zoomieCount, bushCount, finishedAntics, bush.Visible.ToString().ToLowerInvariant(), preferences.ShibaAntics.ToString().ToLowerInvariant(), peek == null ? "None" : peek.Phase.ToString(), peek == null ? 0 : peek.Side, peekCount, finishedPeeks));
            }
            catch (IOException) { }
        }

        void Cleanup()
        {
            // Idempotent through cleaned. It stops the timer, unsubscribes the static system
            // events and disposes every owned window and resource.
            if (cleaned) return; cleaned = true; timer.Stop(); timer.Dispose(); SystemEvents.DisplaySettingsChanged -= DisplayChanged; SystemEvents.SessionSwitch -= SessionChanged;
            tray.Visible = false; tray.Dispose(); menu.Dispose(); sprites.Dispose(); petIcon.Dispose(); ball.Close(); ball.Dispose(); bush.Close(); bush.Dispose(); shadow.Close(); shadow.Dispose(); bark.Stop(); bark.Dispose();
        }

        bool HasAntic { get { return antic != Antic.None; } }

        /// <summary>
        /// The route comes from ZoomiePath, built from the current location, size and walking area,
        /// and runs for ZoomiePath.Duration seconds.
        /// </summary>
        void StartZoomies()
        {
            if (dragging || falling || !Visible) return;
            StopShiba(true);
            StopBallGame();
            actionRow = -1; motion.Walking = false;
            anticStart = Location;
            zoomiePath = new ZoomiePath(Location, Size, WalkingArea(), preferences.Scale);
            antic = Antic.Zoomies; anticAge = 0; zoomieCount++; Diagnostic(clock.Elapsed.TotalSeconds, true);
        }

        void StartBushVisit()
        {
            if (dragging || falling || !Visible) return;
            StopShiba(true);
            StopBallGame();
            actionRow = -1; motion.Walking = false;
            Rectangle area = WalkingArea();
            // The visit is skipped when the area is narrower than the pet plus 90 px times the
            // scale. Current activities have already been stopped by then.
            int gap = (int)Math.Ceiling(90 * preferences.Scale);
            if (area.Width < Width + gap) return;
            anticStart = Location;
            // The target is 65 px times the scale to the right, kept within [area.Left + gap,
            // area.Right - Width], and the left bound wins. Example at scale 1 in 0..1920 with
            // Left 1700: Min(1765, 1728) = 1728.
            int room = Math.Max(area.Left + gap, Math.Min(Left + (int)(65 * preferences.Scale), area.Right - Width));
            bushTarget = new Point(room, Top);
            antic = Antic.Bush; anticAge = 0; bushCount++; Diagnostic(clock.Elapsed.TotalSeconds, true);
        }

        /// <summary>
        /// Also ends any peek. With settle, zoomies return to their start Y. When an antic was
        /// running, the walk, the next antic (70 to 130 s) and the next idle event (20 to 35 s) are
        /// rescheduled.
        /// </summary>
        void StopShiba(bool settle = true)
        {
            StopPeek();
            if (antic == Antic.Zoomies && settle)
                SetPosition(Motion.Clamp(new Point(Left, anticStart.Y), Size, Screen.FromControl(this).WorkingArea));
            bool wasActive = HasAntic; antic = Antic.None; bush.Hide();
            if (wasActive) { actionRow = -1; motion.Walking = false; ScheduleWalk(); nextAntic = clock.Elapsed.TotalSeconds + random.Next(70, 131); nextLife = clock.Elapsed.TotalSeconds + random.Next(20, 36); }
        }

        bool TickShiba(double dt, double now)
        {
            if (!HasAntic) return false;
            // If the supporting window moved or vanished, the antic is aborted and false lets the
            // normal tick, including gravity, run this time.
            if (support != null) { Surface current = surfaces.Find(s => s.Window == support.Window); if (current == null || current.Bounds != support.Bounds) { StopShiba(); return false; } }
            anticAge += dt;
            if (antic == Antic.Zoomies)
            {
                Point target = zoomiePath.Position(anticAge);
                int step = target.X >= Left ? 1 : -1;
                if (target.X != Left) motion.Direction = step;
                motion.DistanceTravelled += Math.Sqrt(Math.Pow(target.X - Left, 2) + Math.Pow(target.Y - Top, 2));
                // Uses the walking rows facing the last horizontal step, at 19 columns per second.
                SetPosition(target); Present(motion.Direction > 0 ? 1 : 2, (int)(anticAge * 19) % 8);
                if (anticAge >= ZoomiePath.Duration) { finishedAntics++; StopShiba(); Present(0, 0); Save(); }
            }
            else
            {
                // Walks linearly for 1.1 s from anticStart.X to bushTarget.X at bushTarget.Y.
                double p = Math.Min(1, anticAge / 1.1);
                int x = (int)Math.Round(anticStart.X + (bushTarget.X - anticStart.X) * p);
                SetPosition(new Point(x, bushTarget.Y));
                if (anticAge < 1.1) Present(bushTarget.X >= anticStart.X ? 1 : 2, (int)(anticAge * 10) % 8);
                else
                {
                    double phase = anticAge - 1.1;
                    // After the walk: column 0 until 0.45 s, then 1 until 0.9 s, then 2 and 3
                    // alternating every 0.5 s until 3.5 s, then 4 until 4.0 s, and 5 after that.
                    int column = phase < 0.45 ? 0 : phase < 0.9 ? 1 : phase < 3.5 ? 2 + (int)((phase - 0.9) * 2) % 2 : phase < 4.0 ? 4 : 5;
                    Present(SpriteBank.LegLiftRow, column);
                }
                // Water flows from age 2.0 to 4.6, the same span as the alternating columns.
                bool water = anticAge >= 2.0 && anticAge < 4.6;
                // Fades in over the first 0.35 s and out over the last 0.65 s before 6.7 s. At age
                // 6.5: 0.2 / 0.65, about 0.31.
                double intensity = Math.Min(1, Math.Min(anticAge / 0.35, (6.7 - anticAge) / 0.65));
                bush.DrawScene(bushTarget, Size, preferences.Scale, anticAge, intensity, water, preferences.AboveWindows);
                if (anticAge >= 6.7) { finishedAntics++; StopShiba(); Present(0, 0); Save(); }
            }
            Diagnostic(now); return true;
        }

        /// <summary>
        /// The toggle and the reschedule happen even when the chosen Start method returns early.
        /// </summary>
        void MaybeStartShiba(double now, bool hover)
        {
            if (preferences.ShibaAntics && preferences.Wander && !hover && !dragging && !falling && !playing && !motion.Walking && actionRow < 0 && now >= nextAntic)
            {
                if (nextIsBush) StartBushVisit(); else StartZoomies();
                nextIsBush = !nextIsBush; nextAntic = now + random.Next(70, 131);
            }
        }

        /// <summary>
        /// Hidden when disabled, hidden, suspended or peeking. Normally the shadow sits at the
        /// feet; while airborne it is projected onto the surface or floor below.
        /// </summary>
        void DrawShadow(int row, Frame frame)
        {
            if (!preferences.Shadow || !Visible || suspended || peek != null) { shadow.Hide(); return; }
            Rectangle work = Screen.FromControl(this).WorkingArea; int floorY = Top + Foot;
            if (dragging || falling)
            {
                int floor = work.Bottom - (Height - Foot); Surface target = Platforms.Below(surfaces, Left + Width / 2, Top + Foot, work.Top + Foot, floor);
                floorY = target == null ? floor : target.Bounds.Top;
            }
            // lift is the gap between that ground line and the frame's lowest opaque pixel, passed
            // to Follow along with a flag set for walking, leg-lift and roll rows.
            double lift = Math.Max(0, floorY - (Top + frame.OpaqueBottom));
            shadow.Follow(this, new Point(Left + Width / 2, floorY), work, preferences.Scale, row == 1 || row == 2 || row == SpriteBank.LegLiftRow || row == SpriteBank.RollRow, lift, preferences.AboveWindows);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e); if (!Visible && shadow != null) shadow.Hide();
        }

        void SetWindowLayer(bool above)
        {
            preferences.AboveWindows = above; ApplyWindowLayer(true); UpdateMenu(); Save();
        }

        /// <summary>
        /// Called every tick with force false, it restacks only when a member window appeared,
        /// vanished, got a new handle or sits in the wrong band.
        /// </summary>
        void ApplyWindowLayer(bool force)
        {
            if (IsDisposed) return;
            Form[] members = { this, ball, bush, shadow };
            foreach (Form member in members)
            {
                IntPtr handle = member.Visible && member.IsHandleCreated ? member.Handle : IntPtr.Zero;
                IntPtr known;
                if (!layerHandles.TryGetValue(member, out known) || known != handle) force = true;
                layerHandles[member] = handle;
                if (handle != IntPtr.Zero && WindowLayers.IsAbove(member) != preferences.AboveWindows) force = true;
            }
            foreach (Form member in members) WindowLayers.SetBand(member, preferences.AboveWindows, force);
            if (!Visible || !IsHandleCreated || !force) return;
            // In the behind mode, scans Platforms.Read from its last entry backward and places the
            // pet against the first window whose extended style lacks bit 8.
            if (!preferences.AboveWindows)
            {
                List<Surface> windows = Platforms.Read();
                for (int i = windows.Count - 1; i >= 0; i--)
                    if ((Native.GetWindowLong(windows[i].Window, -20) & 8) == 0)
                    {
                        WindowLayers.Place(this, windows[i].Window);
                        break;
                    }
            }
            // The ball, bush and shadow are then placed one after another, starting from the pet.
            IntPtr previous = Handle;
            foreach (Form member in new Form[] { ball, bush, shadow })
                if (member.Visible && member.IsHandleCreated) { WindowLayers.Place(member, previous); previous = member.Handle; }
        }

        void StartRoll()
        {
            if (dragging || falling || !Visible) return;
            // Delays the next idle event by 30 to 54 s.
            StopBallGame(); Play(SpriteBank.RollRow); Present(SpriteBank.RollRow, 0); nextLife = clock.Elapsed.TotalSeconds + random.Next(30, 55);
        }

        void MaybeRelaxedSit(double now)
        {
            if (preferences.RelaxedSit && !dragging && !falling && !playing && !HasAntic && !motion.Walking && actionRow < 0 && now >= nextSit) StartRelaxedSit();
        }

        void StartRelaxedSit()
        {
            if (dragging || falling || !Visible) return;
            // The next automatic sit comes 90 to 160 s later, and the next idle event 32 to 47 s
            // later.
            StopBallGame(); Play(SpriteBank.SitRow); Present(SpriteBank.SitRow, 0); nextSit = clock.Elapsed.TotalSeconds + random.Next(90, 161); nextLife = clock.Elapsed.TotalSeconds + 12 + random.Next(20, 36);
        }

        void StartPeek(int side)
        {
            if (dragging || falling || !Visible) return;
            StopShiba(true); StopBallGame(); actionRow = -1; motion.Walking = false; support = null;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Needs a work area wider than the pet plus 40 px times the scale and at least as tall
            // as the pet. By the time of this check, other activities have already stopped.
            if (area.Width < Width + 40 * preferences.Scale || area.Height < Height) return;
            // Side 0 picks the nearer edge: Left 100 from area.Left 0 against Right 292 from
            // area.Right 1920 gives -1.
            if (side == 0) side = Left - area.Left < area.Right - Right ? -1 : 1;
            peek = new PeekPath(Location, Size, area, preferences.Scale, side);
            peekCount++; shadow.Hide(); nextPeek = clock.Elapsed.TotalSeconds + random.Next(110, 191); Diagnostic(clock.Elapsed.TotalSeconds, true);
        }

        /// <summary>
        /// Restores a normal resting state and clamps the pet back into the work area. lastSprite
        /// -1 makes the idle frame drawn here actually upload.
        /// </summary>
        void StopPeek()
        {
            if (peek == null) return;
            peek = null; lastSprite = -1;
            support = null; falling = false; verticalSpeed = 0; motion.Walking = false;
            SetPosition(Motion.Clamp(Location, Size, Screen.FromControl(this).WorkingArea)); ScheduleWalk();
            nextPeek = clock.Elapsed.TotalSeconds + random.Next(110, 191);
            if (Visible && !IsDisposed && IsHandleCreated) Present(0, 0);
        }

        void MaybePeek(double now, bool hover)
        {
            if (preferences.EdgePeek && preferences.Wander && !hover && !dragging && !falling && !playing && !HasAntic && !motion.Walking && actionRow < 0 && now >= nextPeek) StartPeek(0);
        }

        /// <summary>
        /// The Walk phase reuses row 4 column 2. The other phases use walking rows, with facing
        /// reversed during Return. PeekRenderer composes that frame with an idle frame into a
        /// temporary Frame, which is disposed after drawing.
        /// </summary>
        bool TickPeek(double dt, double now)
        {
            if (peek == null) return false;
            peek.Tick(dt); SetPosition(peek.Host); shadow.Hide();
            if (peek.Phase == PeekPhase.Done) { finishedPeeks++; StopPeek(); Save(); Diagnostic(now, true); return true; }
            int liveSide = peek.Phase == PeekPhase.Return ? -peek.Side : peek.Side;
            int row = peek.Phase == PeekPhase.Walk ? 4 : (liveSide > 0 ? 1 : 2);
            int column = peek.Phase == PeekPhase.Walk ? 2 : (int)(peek.Distance / (6.3 * preferences.Scale)) % 8;
            using (Frame frame = new Frame(PeekRenderer.Render(peek, sprites.Get(row, column).Bitmap, sprites.Get(0, (int)(now * 6) % 6).Bitmap)))
                DrawPeekFrame(frame);
            // lastSprite -1 makes the next Present upload again, since peek frames bypass its
            // cache.
            lastSprite = -1; Diagnostic(now); return true;
        }

        /// <summary>
        /// The same upload as Present, but without the frame cache or the shadow.
        /// </summary>
        void DrawPeekFrame(Frame frame)
        {
            IntPtr screen = Native.GetDC(IntPtr.Zero), memory = Native.CreateCompatibleDC(screen), old = Native.SelectObject(memory, frame.Handle);
            try
            {
                Native.Point target = new Native.Point(Left, Top), source = new Native.Point(0, 0); Native.Size size = new Native.Size(Width, Height);
                Native.Blend blend = new Native.Blend { Alpha = 255, Format = 1 };
                if (!Native.UpdateLayeredWindow(Handle, screen, ref target, ref size, memory, ref source, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Native.SelectObject(memory, old); Native.DeleteDC(memory); Native.ReleaseDC(IntPtr.Zero, screen); }
        }

        void AddLanguageAndStartup()
        {
            startupItem = Add("Windows-ის ჩატვირთვისას გაშვება", delegate {
                // Toggles this executable's entry under the Run key; a failure is reported in a
                // message box in the chosen language.
                try { StartupRegistration.SetEnabled("Software\\Microsoft\\Windows\\CurrentVersion\\Run", Application.ExecutablePath, !StartupRegistration.IsEnabled("Software\\Microsoft\\Windows\\CurrentVersion\\Run", Application.ExecutablePath)); }
                catch (Exception error) { MessageBox.Show(Words.Get("ავტომატური გაშვება ვერ შეიცვალა: ", preferences.Language) + error.Message, "TelvoVex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                UpdateMenu();
            });
            ToolStripMenuItem language = new ToolStripMenuItem("Language / ენა");
            georgianItem = new ToolStripMenuItem("ქართული"); englishItem = new ToolStripMenuItem("English");
            georgianItem.Click += delegate { preferences.Language = "ka"; UpdateMenu(); Save(); };
            englishItem.Click += delegate { preferences.Language = "en"; UpdateMenu(); Save(); };
            language.DropDownItems.Add(georgianItem); language.DropDownItems.Add(englishItem); menu.Items.Add(language);
        }

        void UpdateLanguageAndStartup()
        {
            // Words.Apply receives the whole menu collection and the chosen language.
            Words.Apply(menu.Items, preferences.Language);
            tray.Text = Words.Get("Zalsaria — მარჯვენა კლიკი: მენიუ", preferences.Language);
            if (startupItem == null) return;
            // A failed registry read just leaves the startup item unchecked.
            try { startupItem.Checked = StartupRegistration.IsEnabled("Software\\Microsoft\\Windows\\CurrentVersion\\Run", Application.ExecutablePath); }
            catch { startupItem.Checked = false; }
            // Georgian is checked for any language except "en".
            georgianItem.Checked = preferences.Language != "en"; englishItem.Checked = preferences.Language == "en";
        }
    }
}
