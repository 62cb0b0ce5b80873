/*
 * Hosts a photo catalog in a window with two views, a library grid and a develop view, and turns
 * ribbon clicks, key presses, backstage items and dropped files into changes to shared state.
 * Selection is held by the library grid's lead and selection and mirrored to the develop
 * filmstrip; Current, Selected and Targets are all derived from it and from the filtered, sorted
 * View list that Requery rebuilds. Photo edits go through Change or BeginEdit/EndEdit, which
 * snapshot state, record one history step and call AfterChange to mark the catalog dirty,
 * invalidate thumbnails and refresh both grids. Import and export run on worker tasks that post
 * progress to job cards through the Dispatcher, and the _importing and _exporting flags turn away
 * a second run while one is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Lens
{
    public class LensWindow : AppWindow
    {
        /// <summary>
        /// Key under which this window's recent files are read and written through Recent, and
        /// which the backstage recent panel is built from.
        /// </summary>
        public const string AppKey = "Lens";

        /// <summary>
        /// Replaced as a whole by OpenCatalog, NewCatalog and StartWith; each replacement is
        /// followed by ApplyCatalog, which resets history, thumbnails, filter and both views for
        /// the new catalog.
        /// </summary>
        public Catalog Cat = new Catalog();
        /// <summary>
        /// Cleared whenever a catalog is applied and whenever photos are removed from the catalog,
        /// so recorded steps only ever refer to photos still present.
        /// </summary>
        public readonly History Hist = new History();
        public readonly ThumbCache Thumbs;

        /// <summary>
        /// Reset to a new Filter by ApplyCatalog; its IsActive and Source values decide whether
        /// rating, flag and label changes trigger a Requery.
        /// </summary>
        public Filter Filter = new Filter();
        /// <summary>
        /// Result of Cat.Query for the current filter and sort, rebuilt by Requery. Selected,
        /// SelectAll, Step and the first-photo fallbacks all work on this list, so photos hidden by
        /// the filter never become targets.
        /// </summary>
        public List<Photo> View = new List<Photo>();
        /// <summary>
        /// Either "Library" or "Develop", compared as a string throughout; only ShowMode assigns
        /// it, and StoreViewState copies it into the catalog so the mode is restored on the next
        /// open.
        /// </summary>
        public string Mode = "Library";
        /// <summary>
        /// Loaded from PresetStore in the constructor and written back after every save, rename or
        /// delete of a user preset.
        /// </summary>
        public List<Preset> UserPresets = new List<Preset>();
        public readonly List<Preset> BuiltInPresets = Preset.BuiltIns();

        // views
        private LibraryView _lib;
        private DevelopView _dev;
        /// <summary>
        /// Holds both views in one cell; ShowMode collapses one and shows the other.
        /// </summary>
        private readonly Grid _viewHost = new Grid();
        /// <summary>
        /// Shares the views' grid row and sits above them. With a null background (set in
        /// BuildBody) only its child cards take mouse hits; clicks on empty areas reach the views
        /// underneath.
        /// </summary>
        private readonly Grid _overlay = new Grid { IsHitTestVisible = true };
        /// <summary>
        /// Stack of progress cards for imports, exports and sample painting, anchored to the bottom
        /// right of the overlay.
        /// </summary>
        private readonly StackPanel _jobs = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 0),
        };
        private Segmented _modeSwitch;
        /// <summary>
        /// Status-bar texts created in BuildStatus and filled by UpdateStatus; they stay null until
        /// BuildStatus has run.
        /// </summary>
        private TextBlock _stCount, _stPhoto, _stCatalog;
        private TextBlock _catTitle;

        // copy & sync
        private DevelopSettings _clipboard;
        /// <summary>
        /// Passed unchanged as the groups argument of CopyFrom on every paste; SyncSettings uses
        /// the value returned by its dialog instead.
        /// </summary>
        private int _clipboardGroups = 31;

        // active edit (slider drags batch into one history step)
        private List<Photo> _editPhotos;
        /// <summary>
        /// Snapshot taken by BeginEdit, index-aligned with _editPhotos, and handed to Hist.Record
        /// as the before-state when the drag ends.
        /// </summary>
        private List<PhotoState> _editBefore;

        /// <summary>
        /// Applied to both views at once by TogglePanels, so switching modes keeps the same panel
        /// state.
        /// </summary>
        private bool _panelsHidden;

        /// <summary>
        /// Raised by RaiseSelection after any selection or query change; BuildStatus subscribes
        /// UpdateStatus to it.
        /// </summary>
        public event Action SelectionChanged;
        /// <summary>
        /// Raised from AfterChange with the photos whose state was recorded, undone or redone.
        /// </summary>
        public event Action<IList<Photo>> PhotosChanged;
        /// <summary>
        /// Raised by ApplyCatalog and SaveAs; BuildBody subscribes the catalog title update.
        /// </summary>
        public event Action CatalogChanged;

        /// <summary>
        /// Construction order matters: BuildBody creates the library view, develop view and mode
        /// switch that the ribbon, status bar and StartWith all use, and StartWith runs last
        /// because it applies a catalog into those views. Size example: a 1366 × 728 work area
        /// gives Width 1334 and Height 696, and since it is under 1500 × 900 the window also starts
        /// maximized.
        /// </summary>
        public LensWindow(string file)
            : base("Dratazo Lens", true)
        {
            UI.InstallStyles();
            Thumbs = new ThumbCache(Dispatcher);
            UserPresets = PresetStore.LoadUser();
            MinWidth = 980;
            MinHeight = 600;
            var wa = SystemParameters.WorkArea;
            Width = Math.Min(1480, wa.Width - 32);
            Height = Math.Min(940, wa.Height - 32);
            // Maximizes when the work area is narrower than 1500 or shorter than 900, either one
            // alone being enough.
            if (wa.Width < 1500 || wa.Height < 900) WindowState = WindowState.Maximized;

            BuildBody();
            BuildRibbon();
            // The ribbon starts collapsed.
            Ribbon.SetOpen(false, false);
            BuildBackstage();
            BuildStatus();
            BuildShortcuts();
            AddQuickAction("\uE74E", "Save catalog (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", Undo);
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", Redo);

            AllowDrop = true;
            PreviewDragOver += OnDragOver;
            PreviewDrop += OnDrop;
            PreviewKeyDown += OnKey;
            Closing += OnClosing;
            Closed += delegate { Thumbs.Stop(); };
            Hist.Changed += delegate { };
            // Only a thumbnail for the Current photo is passed on to the library view; readiness
            // of any other photo is ignored here.
            Thumbs.Ready += delegate(Photo p)
            {
                if (p == Current && _lib != null) _lib.OnThumbReady(p);
            };

            StartWith(file);
        }

        /// <summary>
        /// Picks a catalog in this order: the argument if it is an existing .cwlens file, else the
        /// first existing .cwlens in the recent list (skipped in test mode), else the default
        /// catalog file if present, else a new empty catalog at the default path. A folder or image
        /// argument is then imported at Loaded priority, after the window has loaded and the
        /// catalog has been applied.
        /// </summary>
        private void StartWith(string arg)
        {
            var ext = arg == null ? "" : Path.GetExtension(arg).ToLowerInvariant();
            // If the argument catalog fails to open, the code falls through to the recent and
            // default choices.
            if (arg != null && ext == ".cwlens" && File.Exists(arg))
            { if (OpenCatalog(arg)) return; }

            string last = null;
            if (!LensPaths.TestMode)
                foreach (var r in Recent.Get(AppKey)) if (r.EndsWith(".cwlens", StringComparison.OrdinalIgnoreCase) && File.Exists(r)) { last = r; break; }
            if (last == null && File.Exists(LensPaths.DefaultCatalog)) last = LensPaths.DefaultCatalog;

            // The fallback catalog is not written to disk here; setting FilePath lets a later Save
            // write to the default path without asking for one.
            if (last == null || !OpenCatalog(last))
            {
                Cat = new Catalog { FilePath = LensPaths.DefaultCatalog };
                ApplyCatalog();
            }

            if (arg != null && (Directory.Exists(arg) || (File.Exists(arg) && ImageIO.IsImage(arg))))
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate { ImportPaths(new[] { arg }); }));
        }

        /// <summary>
        /// Returns true once the catalog is loaded, applied and added to the recent list. If
        /// Catalog.Load throws, the assignment never happens and the previous catalog stays in
        /// place; the user sees the exception message and false is returned.
        /// </summary>
        public bool OpenCatalog(string path)
        {
            try
            {
                Cat = Catalog.Load(path);
                ApplyCatalog();
                if (!LensPaths.TestMode) Recent.Add(AppKey, path);
                return true;
            }
            catch (Exception ex)
            {
                // In test mode the full exception text is also written to error.txt in the data
                // folder, with any failure of that write ignored.
                if (LensPaths.TestMode)
                    try { File.WriteAllText(Path.Combine(LensPaths.DataDir, "error.txt"), ex.ToString()); } catch { }
                MessageBox.Show(this, "Couldn't open the catalog:\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Resets everything tied to the previous catalog. History and thumbnails are cleared
        /// before the query runs; the current photo is restored from Cat.CurrentId, or else the
        /// first photo in View; Develop mode is restored only when the catalog was saved in Develop
        /// and a current photo exists, otherwise Library is shown.
        /// </summary>
        private void ApplyCatalog()
        {
            Hist.Clear();
            Thumbs.Clear();
            Filter = new Filter();
            // A catalog with no path is shown as "My Photos".
            DocumentName = Path.GetFileNameWithoutExtension(Cat.FilePath ?? "My Photos");
            Dirty = false;
            _lib.ApplyCatalogView();
            Requery(animate: false);
            var cur = Cat.Get(Cat.CurrentId);
            if (cur == null && View.Count > 0) cur = View[0];
            if (cur != null) SelectOnly(cur);
            if (CatalogChanged != null) CatalogChanged();
            ShowMode(Cat.Mode == "Develop" && cur != null ? "Develop" : "Library", false);
            UpdateStatus();
        }

        /// <summary>
        /// A catalog without a path goes through SaveAs, which sets the path and calls back into
        /// Save. StoreViewState runs before writing so mode, current photo and thumbnail size are
        /// saved too. Returns false after showing a message if the write throws.
        /// </summary>
        public bool Save()
        {
            if (string.IsNullOrEmpty(Cat.FilePath)) return SaveAs();
            try
            {
                StoreViewState();
                Cat.Save(Cat.FilePath);
                Dirty = false;
                if (!LensPaths.TestMode) Recent.Add(AppKey, Cat.FilePath);
                Toast("Catalog saved");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't save the catalog:\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Cancelling the dialog returns false and leaves the path unchanged. The suggested name
        /// comes from the current file name, or "My Photos.cwlens" when there is no path.
        /// </summary>
        public bool SaveAs()
        {
            var path = Dialogs.SaveFile("Lens catalog (*.cwlens)|*.cwlens", Path.GetFileName(Cat.FilePath ?? "My Photos.cwlens"));
            if (path == null) return false;
            Cat.FilePath = path;
            DocumentName = Path.GetFileNameWithoutExtension(path);
            if (CatalogChanged != null) CatalogChanged();
            return Save();
        }

        /// <summary>
        /// Copies view state into the catalog before it is written; with no current photo the id
        /// stored is the empty string.
        /// </summary>
        private void StoreViewState()
        {
            Cat.Mode = Mode;
            Cat.CurrentId = Current != null ? Current.Id : "";
            Cat.ThumbSize = _lib.ThumbSize;
        }

        /// <summary>
        /// Nothing happens unless ConfirmDiscard allows leaving the current catalog and a file is
        /// chosen. A failure of the first write is ignored, so the new empty catalog is still
        /// applied and listed as recent.
        /// </summary>
        private void NewCatalog()
        {
            if (!ConfirmDiscard(Save)) return;
            var path = Dialogs.SaveFile("Lens catalog (*.cwlens)|*.cwlens", "New catalog.cwlens");
            if (path == null) return;
            Cat = new Catalog { FilePath = path };
            try { Cat.Save(path); } catch { }
            ApplyCatalog();
            if (!LensPaths.TestMode) Recent.Add(AppKey, path);
            Toast("New catalog created");
        }

        private void OpenCatalogDialog()
        {
            if (!ConfirmDiscard(Save)) return;
            var path = Dialogs.OpenFile("Lens catalog (*.cwlens)|*.cwlens");
            if (path != null) OpenCatalog(path);
        }

        /// <summary>
        /// Cancels the close when ConfirmDiscard does not allow it. After that, only when Dirty is
        /// false and the catalog file already exists, the file is quietly rewritten so mode,
        /// current photo and thumbnail size are stored; this step is skipped in test mode and
        /// errors are ignored.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!ConfirmDiscard(Save)) { e.Cancel = true; return; }
            if (!Dirty && Cat.FilePath != null && File.Exists(Cat.FilePath) && !LensPaths.TestMode)
                try { StoreViewState(); Cat.Save(Cat.FilePath); } catch { }
        }

        public void MarkDirty() { Dirty = true; }

        // ------------------------------------------------------ layout

        private void BuildBody()
        {
            // Two rows: an auto-height strip with the mode switch, buttons and catalog title, then
            // a row where the views and the job overlay share one cell.
            var pal = Theme.Current;
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());

            var strip = new Border
            {
                Background = Theme.B(pal.Window), BorderBrush = Theme.B(pal.Border),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 8, 12, 8),
            };
            var strip2 = new DockPanel();
            _modeSwitch = new Segmented(92, "Library", "Develop");
            // Segment 0 maps to Library and segment 1 to Develop.
            _modeSwitch.Changed += delegate(int i) { ShowMode(i == 0 ? "Library" : "Develop", true); };
            DockPanel.SetDock(_modeSwitch, Dock.Left);
            strip2.Children.Add(_modeSwitch);

            var right = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(right, Dock.Right);
            right.Children.Add(UI.TextButton("\uE710", "Import", "Import a folder of photos (Ctrl+Shift+I)", Import));
            var exp = UI.TextButton("\uEDE1", "Export", "Export the selected photos (Ctrl+Shift+E)", ExportSelected);
            exp.Margin = new Thickness(6, 0, 0, 0);
            right.Children.Add(exp);
            var panels = UI.IconButton("\uE89F", "Show or hide side panels (Tab)", TogglePanels);
            panels.Margin = new Thickness(6, 0, 0, 0);
            right.Children.Add(panels);
            strip2.Children.Add(right);

            // Added last to the DockPanel, so it fills the space left between the mode switch and
            // the right-hand buttons.
            _catTitle = Theme.Heading("", 16);
            _catTitle.Margin = new Thickness(18, 0, 0, 1);
            _catTitle.Foreground = Theme.B(pal.SubText);
            strip2.Children.Add(_catTitle);
            strip.Child = strip2;
            root.Children.Add(strip);

            _lib = new LibraryView(this);
            _dev = new DevelopView(this);
            _viewHost.Children.Add(_lib);
            _viewHost.Children.Add(_dev);
            // The develop view starts collapsed; ShowMode swaps visibility later.
            _dev.Visibility = Visibility.Collapsed;
            Grid.SetRow(_viewHost, 1);
            root.Children.Add(_viewHost);

            _overlay.Children.Add(_jobs);
            _overlay.IsHitTestVisible = true;
            _overlay.Background = null;
            Grid.SetRow(_overlay, 1);
            root.Children.Add(_overlay);

            Body = root;
            // Keeps the title in step with DocumentName each time a catalog is applied or saved
            // under a new name.
            CatalogChanged += delegate { _catTitle.Text = DocumentName; };
        }

        /// <summary>
        /// Has to run after BuildBody because it takes the library's size slider; from here on
        /// every SelectionChanged refreshes the status texts.
        /// </summary>
        private void BuildStatus()
        {
            _stCount = AddStatus("", false);
            _stPhoto = AddStatus("", false);
            _stCatalog = AddStatus("", true);
            AddStatusElement(_lib.SizeSlider, true);
            SelectionChanged += UpdateStatus;
        }

        /// <summary>
        /// Returns early until the status texts exist. Example: 12 photos in View out of 40, 3
        /// selected and a filter active gives "12 of 40 photos · 3 selected · filtered". The photo
        /// text adds dimensions only when Width is above zero.
        /// </summary>
        public void UpdateStatus()
        {
            if (_stCount == null) return;
            int sel = Selected.Count;
            string c = View.Count + " of " + Cat.Photos.Count + " photo" + (Cat.Photos.Count == 1 ? "" : "s");
            if (sel > 1) c += "  ·  " + sel + " selected";
            if (Filter.IsActive) c += "  ·  filtered";
            _stCount.Text = c;
            var cur = Current;
            _stPhoto.Text = cur == null ? "" : cur.Name + (cur.Width > 0 ? "  ·  " + cur.Width + " × " + cur.Height : "");
            _stCatalog.Text = Path.GetFileName(Cat.FilePath ?? "");
        }

        // ------------------------------------------------------ backstage

        private void BuildBackstage()
        {
            // Each backstage item calls the same method as its ribbon button or shortcut.
            BackstageItems.Add(new BackstageItem("\uE8A5", "New catalog", NewCatalog));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open catalog", OpenCatalogDialog));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save catalog", delegate { Save(); }));
            BackstageItems.Add(new BackstageItem("\uE792", "Save catalog as", delegate { SaveAs(); }));
            BackstageItems.Add(new BackstageItem("\uE710", "Import folder", Import));
            BackstageItems.Add(new BackstageItem("\uEDE1", "Export photos", ExportSelected));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", Close));
            // Builds a fresh panel each time it is called, so the name, path and counts reflect
            // the catalog at that moment.
            BackstageHome = delegate
            {
                var pal = Theme.Current;
                var body = new StackPanel();
                var current = Theme.Text("This catalog", 16, null);
                current.FontWeight = FontWeights.SemiBold;
                current.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(current);
                var card = new Border
                {
                    Background = Theme.B(UI.Raised), BorderBrush = Theme.B(pal.Border),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(18, 14, 18, 14), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left,
                };
                var cc = new StackPanel();
                cc.Children.Add(Theme.Heading(DocumentName, 22));
                var path = Theme.Text(Cat.FilePath ?? "(not saved yet)", 12, Theme.B(pal.SubText));
                path.Margin = new Thickness(0, 2, 0, 10);
                path.TextTrimming = TextTrimming.CharacterEllipsis;
                cc.Children.Add(path);
                // Counts cover the whole catalog, not the filtered View.
                int edited = Cat.Photos.Count(x => x.Edited);
                int picks = Cat.Photos.Count(x => x.Flag == PhotoFlag.Pick);
                cc.Children.Add(Theme.Text(Cat.Photos.Count + " photos  ·  " + Cat.Folders().Count + " folders  ·  "
                    + Cat.Collections.Count + " collections  ·  " + picks + " picks  ·  " + edited + " edited", 13, Theme.B(pal.Text)));
                var note = Theme.Text("Lens never changes your original files. Ratings, keywords and edits live in this catalog; exports are new files.", 12, Theme.B(pal.SubText));
                note.TextWrapping = TextWrapping.Wrap;
                note.Margin = new Thickness(0, 10, 0, 0);
                cc.Children.Add(note);
                card.Child = cc;
                body.Children.Add(card);
                // A recent entry first closes the backstage, then opens the chosen catalog only if
                // ConfirmDiscard allows leaving the current one.
                body.Children.Add(Recent.Panel(AppKey, delegate(string r)
                {
                    HideBackstage();
                    if (ConfirmDiscard(Save)) OpenCatalog(r);
                }));
                return body;
            };
        }

        // ------------------------------------------------------ ribbon

        private static void SetRailGlyph(RibbonTab t, string glyph)
        {
            // Replaces the text of the first TextBlock in the tab header's StackPanel; does
            // nothing when the header has any other shape.
            if (t.Header.Content is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is TextBlock tb) tb.Text = glyph;
        }

        private void BuildRibbon()
        {
            // The Library tab: import, selection, collection and sort commands.
            var lib = Ribbon.AddTab("Library"); SetRailGlyph(lib, "\uE80A");
            var photos = lib.AddGroup("Photos");
            photos.AddLarge("\uE710", "Import folder", "Add a folder of photos to the catalog (Ctrl+Shift+I)", delegate { Import(); });
            photos.AddLarge("\uE72C", "Re-scan folders", "Look for new photos in the imported folders", delegate { Rescan(); });
            photos.AddLarge("\uEDE1", "Export", "Export the selected photos (Ctrl+Shift+E)", delegate { ExportSelected(); });
            var sel = lib.AddGroup("Select");
            sel.AddSmall("\uE8B3", "Select all", "Ctrl+A", delegate { SelectAll(); });
            sel.AddSmall("\uE8E6", "Select none", "Ctrl+D", delegate { SelectNone(); });
            // Picks are taken from View, so flagged photos hidden by the filter are not selected.
            sel.AddSmall("\uE7C1", "Select picks", null, delegate { Select(View.Where(x => x.Flag == PhotoFlag.Pick).ToList()); });
            var col = lib.AddGroup("Collections");
            col.AddSmall("\uE8F1", "New collection…", "Make a collection (adds the selected photos)", delegate { NewCollection(); });
            col.AddSmall("\uE710", "Add to collection…", "Add the selected photos to a collection", delegate { AddToCollectionMenu(null); });
            col.AddSmall("\uE74D", "Remove from this collection", "Only removes them from the collection", delegate { RemoveFromCurrentCollection(); });
            var sort = lib.AddGroup("Sort by");
            sort.AddSmall("\uE787", "Capture date", null, delegate { SetSort(SortKey.Date, false); });
            sort.AddSmall("\uE8D2", "File name", null, delegate { SetSort(SortKey.Name, false); });
            sort.AddSmall("\uE734", "Rating", null, delegate { SetSort(SortKey.Rating, false); });
            // Keeps the current sort key and flips only its direction.
            sort.AddSmall("\uE8CB", "Reverse order", null, delegate { SetSort(Cat.Sort, !Cat.SortDesc); });

            var photo = Ribbon.AddTab("Photo"); SetRailGlyph(photo, "\uE734");
            var rate = photo.AddGroup("Rating");
            var stars = new List<UIElement>();
            // Builds six rating buttons for 0 to 5 stars. The loop variable is copied into r
            // because a for variable is shared across iterations; without the copy every button
            // would rate with the value left after the loop ends.
            for (int i = 0; i <= 5; i++)
            {
                int r = i;
                var b = new Button
                {
                    Content = i == 0 ? Theme.Text("0", 12.5, null) : Theme.Text(new string('★', i), 11.5, null),
                    Padding = new Thickness(7, 4, 7, 4),
                    ToolTip = i == 0 ? "No stars (0)" : i + " star" + (i > 1 ? "s" : "") + " (" + i + ")",
                    Focusable = false,
                };
                b.Click += delegate { SetRating(r); };
                stars.Add(b);
            }
            rate.AddRow(stars.ToArray());
            var flag = photo.AddGroup("Flag");
            flag.AddSmall("\uE7C1", "Pick (P)", "Flag as pick", delegate { SetFlag(PhotoFlag.Pick); });
            flag.AddSmall("\uE711", "Reject (X)", "Flag as rejected", delegate { SetFlag(PhotoFlag.Reject); });
            flag.AddSmall("\uE7C1", "Unflag (U)", "Remove the flag", delegate { SetFlag(PhotoFlag.None); });
            var labels = photo.AddGroup("Colour label");
            var dots = new List<UIElement>();
            for (int i = 0; i <= 5; i++)
            {
                int k = i;
                // Index 0 clears the label; tooltips for labels 1 to 4 show keys 6 to 9, matching
                // the digit handling in OnKey.
                var b = new Button { Width = 30, Height = 28, Padding = new Thickness(0), Focusable = false, ToolTip = UI.LabelNames[i] + (i >= 1 && i <= 4 ? " (" + (i + 5) + ")" : "") };
                b.Content = i == 0 ? (object)Theme.Icon("\uE711", 10) : new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = Theme.B(UI.LabelColors[i]) };
                // Ribbon buttons always set the label; only keyboard digits toggle it off.
                b.Click += delegate { SetLabel(k, false); };
                dots.Add(b);
            }
            labels.AddRow(dots.ToArray());
            var keys = photo.AddGroup("Keywords");
            keys.AddSmall("\uE70F", "Add keywords…", "Add keywords to the selected photos", delegate { AddKeywordsPrompt(); });
            var rot = photo.AddGroup("Rotate");
            rot.AddSmall("\uE7AD", "Rotate left", "Ctrl+[", delegate { RotateSelected(-1); });
            rot.AddSmall("\uE7AD", "Rotate right", "Ctrl+]", delegate { RotateSelected(1); });
            var fileG = photo.AddGroup("File");
            fileG.AddSmall("\uE8E5", "Show in Explorer", null, delegate { ShowInExplorer(); });
            fileG.AddSmall("\uE74D", "Remove from catalog", "Delete key. The files stay on disk.", delegate { RemoveSelected(); });

            // The Develop tab; each view toggle first switches to Develop when needed so the
            // toggle acts on a visible view.
            var dev = Ribbon.AddTab("Develop"); SetRailGlyph(dev, "\uE790");
            var edit = dev.AddGroup("Edit");
            edit.AddLarge("\uE790", "Open in Develop", "Space or D", delegate { ShowMode("Develop", true); });
            edit.AddLarge("\uE8B3", "Auto tone", "Let Lens set exposure, whites and blacks", delegate { AutoTone(); });
            edit.AddLarge("\uE777", "Reset", "Back to the original look (Ctrl+Shift+R)", delegate { ResetSelected(); });
            var settings = dev.AddGroup("Settings");
            settings.AddSmall("\uE8C8", "Copy settings", "Ctrl+Shift+C", delegate { CopySettings(); });
            settings.AddSmall("\uE77F", "Paste settings", "Ctrl+Shift+V (crop is kept)", delegate { PasteSettings(); });
            settings.AddSmall("\uE895", "Sync settings to selection…", "Ctrl+Shift+S", delegate { SyncSettings(); });
            settings.AddSmall("\uE74E", "Save preset…", "Save the current look as a preset", delegate { SavePreset(); });
            var view = dev.AddGroup("View");
            view.AddSmall("\uE89A", "Before / after", "\\", delegate { if (Mode != "Develop") ShowMode("Develop", true); _dev.ToggleBefore(); });
            view.AddSmall("\uE89F", "Split view", "Y", delegate { if (Mode != "Develop") ShowMode("Develop", true); _dev.ToggleSplit(); });
            view.AddSmall("\uE7A8", "Crop tool", "R", delegate { if (Mode != "Develop") ShowMode("Develop", true); _dev.ToggleCrop(); });

            var exp = Ribbon.AddTab("Export"); SetRailGlyph(exp, "\uEDE1");
            var eg = exp.AddGroup("Export");
            eg.AddLarge("\uEDE1", "Export selected…", "Ctrl+Shift+E", delegate { ExportSelected(); });
            eg.AddLarge("\uE8C8", "Export again", "Use the previous export settings", delegate { ExportAgain(); });
            eg.AddLarge("\uE8E5", "Open export folder", null, delegate { OpenExportFolder(); });

            // The View tab; no rail glyph is set for it.
            var vw = Ribbon.AddTab("View");
            var mods = vw.AddGroup("Modules");
            mods.AddSmall("\uE80A", "Library grid", "G", delegate { ShowMode("Library", true); });
            mods.AddSmall("\uE790", "Develop", "D", delegate { ShowMode("Develop", true); });
            var pan = vw.AddGroup("Panels");
            pan.AddSmall("\uE89F", "Show / hide side panels", "Tab", delegate { TogglePanels(); });
            pan.AddSmall("\uE8A3", "Bigger thumbnails", "Ctrl+=", delegate { _lib.StepThumbSize(1); });
            pan.AddSmall("\uE71F", "Smaller thumbnails", "Ctrl+-", delegate { _lib.StepThumbSize(-1); });
            pan.AddSmall("\uE71C", "Clear filters", null, delegate { _lib.ClearFilters(); });
        }

        // ------------------------------------------------------ shortcuts

        private void BuildShortcuts()
        {
            // Registers Ctrl and Ctrl+Shift chords. Redo answers to both Ctrl+Y and Ctrl+Shift+Z.
            // OnKey leaves Ctrl and Alt chords other than Ctrl+A and Ctrl+D unhandled.
            Shortcut(Key.S, ModifierKeys.Control, () => Save());
            Shortcut(Key.O, ModifierKeys.Control, OpenCatalogDialog);
            Shortcut(Key.N, ModifierKeys.Control, NewCatalog);
            Shortcut(Key.Z, ModifierKeys.Control, Undo);
            Shortcut(Key.Y, ModifierKeys.Control, Redo);
            Shortcut(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, Redo);
            Shortcut(Key.I, ModifierKeys.Control | ModifierKeys.Shift, Import);
            Shortcut(Key.E, ModifierKeys.Control | ModifierKeys.Shift, ExportSelected);
            Shortcut(Key.C, ModifierKeys.Control | ModifierKeys.Shift, CopySettings);
            Shortcut(Key.V, ModifierKeys.Control | ModifierKeys.Shift, PasteSettings);
            Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, SyncSettings);
            Shortcut(Key.R, ModifierKeys.Control | ModifierKeys.Shift, ResetSelected);
            Shortcut(Key.OemOpenBrackets, ModifierKeys.Control, () => RotateSelected(-1));
            Shortcut(Key.OemCloseBrackets, ModifierKeys.Control, () => RotateSelected(1));
            Shortcut(Key.OemPlus, ModifierKeys.Control, () => _lib.StepThumbSize(1));
            Shortcut(Key.OemMinus, ModifierKeys.Control, () => _lib.StepThumbSize(-1));
        }

        /// <summary>
        /// True while a text or password box has keyboard focus; OnKey then ignores the key so
        /// letters and digits reach the field instead of acting as shortcuts.
        /// </summary>
        private static bool Typing()
        {
            return Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is PasswordBox;
        }

        /// <summary>
        /// Runs on PreviewKeyDown, so it sees keys before the focused control. Does nothing while
        /// the backstage is open or a text field has focus. Most single-key shortcuts need no
        /// modifiers at all: Shift+3, for example, is not plain and does not rate.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (BackstageOpen || Typing()) return;
            var mod = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            bool plain = mod == ModifierKeys.None;
            bool shift = mod == ModifierKeys.Shift;
            if ((mod & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
            {
                if (k == Key.A && mod == ModifierKeys.Control) { SelectAll(); e.Handled = true; }
                else if (k == Key.D && mod == ModifierKeys.Control) { SelectNone(); e.Handled = true; }
                return;
            }
            // Top-row and keypad digits 0 to 5 map straight to ratings: D3 minus D0 gives 3.
            if (k >= Key.D0 && k <= Key.D5 && plain) { SetRating((int)k - (int)Key.D0); e.Handled = true; return; }
            if (k >= Key.NumPad0 && k <= Key.NumPad5 && plain) { SetRating((int)k - (int)Key.NumPad0); e.Handled = true; return; }
            // Digits 6 to 9 map to labels 1 to 4 (D6 gives 1, D9 gives 4) and toggle: pressing a
            // label every target already has removes it.
            if (k >= Key.D6 && k <= Key.D9 && plain) { SetLabel((int)k - (int)Key.D6 + 1, true); e.Handled = true; return; }
            if (k >= Key.NumPad6 && k <= Key.NumPad9 && plain) { SetLabel((int)k - (int)Key.NumPad6 + 1, true); e.Handled = true; return; }
            switch (k)
            {
                case Key.G:
                    if (plain) { ShowMode("Library", true); e.Handled = true; }
                    break;
                case Key.D:
                case Key.E:
                    if (plain) { ShowMode("Develop", true); e.Handled = true; }
                    break;
                case Key.Tab:
                    if (plain) { TogglePanels(); e.Handled = true; }
                    break;
                case Key.P:
                    if (plain) { SetFlag(PhotoFlag.Pick); e.Handled = true; }
                    break;
                case Key.X:
                    if (plain) { SetFlag(PhotoFlag.Reject); e.Handled = true; }
                    break;
                case Key.U:
                    if (plain) { SetFlag(PhotoFlag.None); e.Handled = true; }
                    break;
                case Key.Delete:
                    // Delete removes photos from the catalog only in Library mode.
                    if (plain && Mode == "Library") { RemoveSelected(); e.Handled = true; }
                    break;
                case Key.Space:
                case Key.Return:
                    // In Library, Space or Return opens the current photo in Develop; in Develop
                    // the key goes to the develop view, which reports whether it used it.
                    if (plain && Mode == "Library" && Current != null) { ShowMode("Develop", true); e.Handled = true; }
                    else if (Mode == "Develop") e.Handled = _dev.HandleKey(k);
                    break;
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    // In Library, arrows move the grid's lead and Shift extends the selection. In
                    // Develop, only plain Left and Right step through View; Up and Down are left
                    // unhandled.
                    if (Mode == "Library")
                    {
                        if (plain || shift)
                        {
                            int dx = k == Key.Right ? 1 : k == Key.Left ? -1 : 0;
                            int dy = k == Key.Down ? 1 : k == Key.Up ? -1 : 0;
                            _lib.Grid.MoveLead(dx, dy, shift);
                            e.Handled = true;
                        }
                    }
                    else if (Mode == "Develop" && plain && (k == Key.Left || k == Key.Right))
                    {
                        Step(k == Key.Left ? -1 : 1);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    if (Mode == "Develop")
                    {
                        // The develop view gets the first chance at Escape; if it does not use it,
                        // the window returns to Library.
                        if (!_dev.HandleKey(k)) ShowMode("Library", true);
                        e.Handled = true;
                    }
                    break;
                default:
                    // Any other plain key in Develop is offered to the develop view.
                    if (Mode == "Develop" && plain) e.Handled = _dev.HandleKey(k);
                    break;
            }
        }

        // ------------------------------------------------------ state

        public Photo Current { get { return _lib != null ? _lib.Grid.Lead : null; } }

        /// <summary>
        /// Members of the grid selection that are in View, in View order. When that is empty the
        /// current photo is used, so commands still act on the lead photo with nothing explicitly
        /// selected. Empty before the library view exists.
        /// </summary>
        public List<Photo> Selected
        {
            get
            {
                if (_lib == null) return new List<Photo>();
                var sel = _lib.Grid.Selection;
                var list = View.Where(sel.Contains).ToList();
                if (list.Count == 0 && Current != null) list.Add(Current);
                return list;
            }
        }

        /// <summary>What edits and ratings apply to right now: the selection
        /// in Library, while in Develop just the open photo.</summary>
        public List<Photo> Targets
        {
            // In Develop with no current photo this is empty, which makes every caller return
            // early.
            get { return Mode == "Develop" ? (Current != null ? new List<Photo> { Current } : new List<Photo>()) : Selected; }
        }

        /// <summary>
        /// Rebuilds View from the catalog with the current filter and sort and hands it to both
        /// grids. The old lead and selection are captured before the grids get the new items. If
        /// the old lead is still in View, that selection is restored; otherwise Develop falls back
        /// to the first photo so it always has one open. The filmstrip is then narrowed to just the
        /// current photo.
        /// </summary>
        public void Requery(bool animate)
        {
            if (_lib == null) return;
            var keep = Current;
            var sel = _lib.Grid.Selection.ToList();
            View = Cat.Query(Filter, Cat.Sort, Cat.SortDesc);
            _lib.Grid.SetItems(View, animate);
            _dev.Film.SetItems(View, animate: false);
            if (keep != null && View.Contains(keep)) _lib.Grid.Select(sel, keep, false);
            else if (View.Count > 0 && Mode == "Develop") _lib.Grid.Select(new[] { View[0] }, View[0], false);
            _dev.Film.Select(new Photo[] { Current }.Where(x => x != null), Current, false);
            _lib.RefreshNav();
            _lib.UpdateEmptyState();
            RaiseSelection();
        }

        private void RaiseSelection() { if (SelectionChanged != null) SelectionChanged(); }

        /// <summary>
        /// Keeps the two grids in step: a change in the filmstrip is copied to the library grid
        /// only when the filmstrip has a lead, and any other change is copied from the library grid
        /// to the filmstrip. The filmstrip is then scrolled to its lead.
        /// </summary>
        public void OnGridSelection(ThumbGrid source)
        {
            if (source == _dev.Film)
            {
                var l = _dev.Film.Lead;
                if (l != null) _lib.Grid.Select(_dev.Film.Selection, l, false);
            }
            else _dev.Film.Select(_lib.Grid.Selection, _lib.Grid.Lead, false);
            if (_dev.Film.Lead != null) _dev.Film.ScrollIntoView(_dev.Film.Lead, true);
            RaiseSelection();
        }

        /// <summary>
        /// Makes p the only selected photo and the lead in both grids and scrolls both to it; null
        /// is ignored.
        /// </summary>
        public void SelectOnly(Photo p)
        {
            if (p == null) return;
            _lib.Grid.Select(new[] { p }, p, false);
            _dev.Film.Select(new[] { p }, p, false);
            _lib.Grid.ScrollIntoView(p, false);
            _dev.Film.ScrollIntoView(p, true);
            RaiseSelection();
        }

        /// <summary>
        /// The first photo becomes the lead, or no lead when the list is empty.
        /// </summary>
        public void Select(List<Photo> photos)
        {
            _lib.Grid.Select(photos, photos.FirstOrDefault(), false);
            _dev.Film.Select(photos, photos.FirstOrDefault(), false);
            RaiseSelection();
        }

        private void SelectAll() { Select(View); }

        /// <summary>
        /// Clears the library selection and lead, so Current becomes null, while the filmstrip
        /// keeps showing the previous current photo selected.
        /// </summary>
        private void SelectNone()
        {
            var cur = Current;
            _lib.Grid.Select(new Photo[0], null, false);
            _dev.Film.Select(cur == null ? new Photo[0] : new[] { cur }, cur, false);
            RaiseSelection();
        }

        /// <summary>
        /// Moves the current photo by d within View, clamped to its ends. Example: with 10 photos
        /// and the last one current, d = 1 gives to = 9, equal to at, so nothing changes. With no
        /// current photo, at is 0 and the clamped target is selected even when it equals at. A
        /// current photo missing from View gives at = -1, so d = 1 lands on the first photo.
        /// </summary>
        public void Step(int d)
        {
            if (View.Count == 0) return;
            int at = Current == null ? 0 : View.IndexOf(Current);
            int to = Math.Max(0, Math.Min(View.Count - 1, at + d));
            if (to != at || Current == null) SelectOnly(View[to]);
        }

        // ------------------------------------------------------ modes

        public void ShowMode(string mode, bool animate)
        {
            if (mode == "Develop" && Current == null)
            {
                if (View.Count == 0) { if (animate) Toast("Import some photos first"); mode = "Library"; }
                else SelectOnly(View[0]);
            }
            bool change = mode != Mode || (_lib.Visibility == Visibility.Visible) != (mode == "Library");
            Mode = mode;
            _modeSwitch.Select(mode == "Library" ? 0 : 1, false);
            var to = mode == "Library" ? (FrameworkElement)_lib : _dev;
            var from = mode == "Library" ? (FrameworkElement)_dev : _lib;
            if (change)
            {
                from.Visibility = Visibility.Collapsed;
                to.Visibility = Visibility.Visible;
                if (animate)
                {
                    Anim.FadeIn(to, 200);
                    Anim.SlideIn(to, 0, 10, 260, 0);
                }
            }
            if (mode == "Develop")
            {
                _dev.Activate();
            }
            else
            {
                _dev.Deactivate();
                if (Current != null) _lib.Grid.ScrollIntoView(Current, animate);
                // Focus is queued at Input priority, which is below layout and render, so the grid
                // gets it after the visibility change has been processed.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate { _lib.Grid.Focus(); });
            }
            UpdateStatus();
        }

        /// <summary>
        /// Flips one flag and applies it to both views, so panels stay hidden or shown across mode
        /// switches.
        /// </summary>
        private void TogglePanels()
        {
            _panelsHidden = !_panelsHidden;
            _lib.SetPanels(!_panelsHidden);
            _dev.SetPanels(!_panelsHidden);
        }

        // ------------------------------------------------------ undo

        /// <summary>Runs a change on the photos and records it as one step.</summary>
        public void Change(string label, IList<Photo> photos, Action change)
        {
            // A null or empty list is a no-op. Snapshots are taken before the change runs; if
            // Hist.Record does not record a step, AfterChange is skipped, so nothing is marked
            // dirty or refreshed.
            if (photos == null || photos.Count == 0) return;
            var before = History.Snap(photos);
            change();
            if (Hist.Record(label, photos, before)) AfterChange(photos, before);
        }

        /// <summary>
        /// With a before list (new edits), only photos whose Settings.Key() changed get their
        /// thumbnails invalidated, so ratings, flags, labels and keywords do not trigger a
        /// re-render. Undo and redo pass null, which invalidates every affected photo. The before
        /// list must be index-aligned with photos.
        /// </summary>
        private void AfterChange(IList<Photo> photos, List<PhotoState> before)
        {
            Dirty = true;
            for (int i = 0; i < photos.Count; i++)
                if (before == null || before[i].Settings.Key() != photos[i].Settings.Key())
                    Thumbs.Invalidate(photos[i]);
            if (PhotosChanged != null) PhotosChanged(photos);
            _lib.Grid.Refresh();
            _dev.Film.Refresh();
            _lib.RefreshNav();
        }

        /// <summary>Start of a drag that will be one history step on release.</summary>
        public void BeginEdit(IList<Photo> photos)
        {
            // The list is copied so later changes to the caller's list do not alter what gets
            // recorded. A second BeginEdit before EndEdit replaces the earlier snapshot.
            _editPhotos = new List<Photo>(photos);
            _editBefore = History.Snap(_editPhotos);
        }

        public void EndEdit(string label)
        {
            // Does nothing without a matching BeginEdit. The fields are cleared before recording,
            // so Editing is already false when AfterChange notifies listeners.
            if (_editPhotos == null) return;
            var photos = _editPhotos;
            var before = _editBefore;
            _editPhotos = null;
            _editBefore = null;
            if (Hist.Record(label, photos, before)) AfterChange(photos, before);
        }

        public bool Editing { get { return _editPhotos != null; } }

        /// <summary>
        /// Refused during a drag: an undo in the middle would be followed by EndEdit recording a
        /// step whose before-state predates the undo.
        /// </summary>
        private void Undo()
        {
            if (Editing) return;
            var s = Hist.Undo();
            if (s == null) { Toast("Nothing to undo"); return; }
            AfterChange(s.Photos, null);
            Toast("Undo " + s.Label);
        }

        private void Redo()
        {
            if (Editing) return;
            var s = Hist.Redo();
            if (s == null) { Toast("Nothing to redo"); return; }
            AfterChange(s.Photos, null);
            Toast("Redo " + s.Label);
        }

        // ------------------------------------------------------ ratings, flags, labels

        public void SetRating(int r)
        {
            // Applies to Targets. Example toast: 3 photos rated 4 gives "Rated 3 photos ★★★★". The
            // requery that follows matters when a filter or rating sort may move or hide the rated
            // photos.
            var t = Targets;
            if (t.Count == 0) return;
            Change(r == 0 ? "Clear rating" : "Rating " + r, t, delegate { foreach (var p in t) p.Rating = r; });
            Toast(t.Count > 1 ? "Rated " + t.Count + " photos " + (r == 0 ? "0" : new string('★', r)) : (r == 0 ? "No stars" : new string('★', r)));
            RequeryIfFiltered();
        }

        public void SetFlag(PhotoFlag f)
        {
            var t = Targets;
            if (t.Count == 0) return;
            Change(f == PhotoFlag.Pick ? "Pick" : f == PhotoFlag.Reject ? "Reject" : "Unflag", t,
                delegate { foreach (var p in t) p.Flag = f; });
            Toast(f == PhotoFlag.Pick ? "Flagged as pick" : f == PhotoFlag.Reject ? "Rejected" : "Unflagged");
            RequeryIfFiltered();
        }

        public void SetLabel(int label, bool toggle = false)
        {
            var t = Targets;
            if (t.Count == 0) return;
            // With toggle set and every target already carrying this label, the value becomes 0.
            // Example: two photos both on label 2, key 7 pressed, so every target is cleared.
            bool all = t.All(p => p.Label == label);
            int v = toggle && all ? 0 : label;
            Change("Label " + UI.LabelNames[v], t, delegate { foreach (var p in t) p.Label = v; });
            Toast(v == 0 ? "Label removed" : UI.LabelNames[v] + " label");
            RequeryIfFiltered();
        }

        /// <summary>Rating from a thumbnail's own stars: rates the whole
        /// selection when the thumbnail is part of it, otherwise that thumbnail alone.</summary>
        public void SetRatingFor(Photo p, int r)
        {
            // A thumbnail inside the selection rates the whole Selected list; any other thumbnail
            // rates only itself, so the list is never empty.
            var t = _lib.Grid.Selection.Contains(p) ? Selected : new List<Photo> { p };
            Change("Rating " + r, t, delegate { foreach (var x in t) x.Rating = r; });
            RequeryIfFiltered();
        }

        private void RequeryIfFiltered()
        {
            // Requeries only when the change can affect View: an active filter, a picks or edited
            // source, or sorting by rating.
            if (Filter.IsActive || Filter.Source == SourceKind.Picks || Filter.Source == SourceKind.Edited || Cat.Sort == SortKey.Rating)
                Requery(true);
        }

        public void AddKeywords(IList<Photo> photos, IEnumerable<string> words)
        {
            // Trims words, drops blanks and removes case-insensitive duplicates, keeping the first
            // spelling. Example: " sky", "Sky ", "", "sea" gives ["sky", "sea"]. Each word is
            // added only where HasKeyword reports it missing.
            var add = words.Select(w => w.Trim()).Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (add.Count == 0 || photos.Count == 0) return;
            Change("Add keyword", photos, delegate
            {
                foreach (var p in photos)
                    foreach (var w in add)
                        if (!p.HasKeyword(w)) p.Keywords.Add(w);
            });
        }

        public void RemoveKeyword(IList<Photo> photos, string word)
        {
            Change("Remove keyword", photos, delegate
            {
                // Removes every case-insensitive match, so "Sky" also removes "sky".
                foreach (var p in photos) p.Keywords.RemoveAll(k => string.Equals(k, word, StringComparison.OrdinalIgnoreCase));
            });
        }

        private void AddKeywordsPrompt()
        {
            var t = Targets;
            if (t.Count == 0) return;
            // The prompt names the photo for a single target and gives a count otherwise; a null
            // result (cancel) adds nothing, and the text is split on commas.
            var words = Dialogs.Prompt(this, "Add keywords",
                "Keywords for " + (t.Count == 1 ? t[0].Name : t.Count + " photos") + " (separate with commas)", "");
            if (words != null) AddKeywords(t, words.Split(new[] { ',' }));
        }

        // ------------------------------------------------------ rotate

        private void RotateSelected(int dir)
        {
            var t = Targets;
            Change(dir < 0 ? "Rotate left" : "Rotate right", t, delegate
            {
                // Keeps Rot in 0..3 even for negative steps: Rot 0 with dir -1 gives -1 % 4 = -1,
                // plus 4 is 3, mod 4 is 3.
                foreach (var p in t) p.Settings.Rot = ((p.Settings.Rot + dir) % 4 + 4) % 4;
            });
        }

        // ------------------------------------------------------ copy & sync

        public void ResetSelected()
        {
            // In Develop only the open photo is reset; in Library the whole selection. Each photo
            // gets a fresh DevelopSettings object.
            var t = Mode == "Develop" ? Targets : Selected;
            if (t.Count == 0) return;
            Change("Reset", t, delegate { foreach (var p in t) p.Settings = new DevelopSettings(); });
            Toast(t.Count > 1 ? "Reset " + t.Count + " photos" : "Reset to original");
        }

        private void AutoTone()
        {
            var cur = Current;
            if (cur == null) return;
            // Pixel source, first found wins: the develop view's proxy, then the cached thumbnail
            // base, then a load from disk. A failed load abandons auto tone silently. Only the
            // current photo is changed, even with several selected.
            PixelBuffer basis = _dev.ProxyFor(cur) ?? Thumbs.BaseOf(cur);
            if (basis == null)
            {
                try { basis = ThumbCache.LoadBase(cur); } catch { return; }
            }
            Change("Auto tone", new List<Photo> { cur }, delegate { Processor.AutoTone(basis, cur.Settings); });
            Toast("Auto tone");
        }

        public void CopySettings()
        {
            var cur = Current;
            if (cur == null) return;
            // Cloned so later edits to the photo do not change what gets pasted.
            _clipboard = cur.Settings.Clone();
            Toast("Copied settings from " + cur.Name);
        }

        public void PasteSettings()
        {
            if (_clipboard == null) { Toast("Copy settings first (Ctrl+Shift+C)"); return; }
            var t = Selected;
            // In Library the whole selection receives the paste. In Develop with at most one
            // selected only the open photo does; with several selected in Develop the whole
            // selection does.
            if (Mode == "Develop" && t.Count <= 1) t = Targets;
            var src = _clipboard;
            var groups = _clipboardGroups;
            Change("Paste settings", t, delegate { foreach (var p in t) p.Settings.CopyFrom(src, groups); });
            Toast("Pasted settings to " + (t.Count == 1 ? t[0].Name : t.Count + " photos") + " (crop kept)");
        }

        public void SyncSettings()
        {
            // The lead photo is the source and every other selected photo a target. A dialog
            // result of 0 cancels. The source settings are cloned before the change so every
            // target copies the same values.
            var source = Current;
            var targets = Selected.Where(p => p != source).ToList();
            if (source == null || targets.Count == 0) { Toast("Select the photos to sync with, then the source photo last"); return; }
            int groups = LensDialogs.SyncDialog(this, source, targets.Count);
            if (groups == 0) return;
            var src = source.Settings.Clone();
            Change("Sync settings", targets, delegate { foreach (var p in targets) p.Settings.CopyFrom(src, groups); });
            Toast("Synced " + targets.Count + " photo" + (targets.Count == 1 ? "" : "s") + " with " + source.Name);
        }

        // ------------------------------------------------------ presets

        public void ApplyPreset(Preset pr)
        {
            // Uses the same target rule as ResetSelected: only the open photo in Develop, the
            // selection in Library.
            var t = Mode == "Develop" ? Targets : Selected;
            if (t.Count == 0) return;
            Change("Preset " + pr.Name, t, delegate { foreach (var p in t) pr.ApplyTo(p.Settings); });
            Toast(pr.Name + (t.Count > 1 ? " on " + t.Count + " photos" : ""));
        }

        public void SavePreset()
        {
            var cur = Current;
            if (cur == null) return;
            var name = Dialogs.Prompt(this, "Save preset", "Name for this look", "My look");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // A user preset with exactly the same name (case-sensitive) is replaced. Write
            // failures are ignored, so the preset still exists for this session.
            UserPresets.RemoveAll(p => p.Name == name);
            UserPresets.Add(new Preset(name, false, cur.Settings.Clone()));
            try { PresetStore.SaveUser(UserPresets); } catch { }
            _dev.RefreshPresets();
            Toast("Preset saved: " + name);
        }

        public void DeletePreset(Preset p)
        {
            // Changes are saved immediately and the develop view's preset list refreshed; write
            // errors are ignored.
            UserPresets.Remove(p);
            try { PresetStore.SaveUser(UserPresets); } catch { }
            _dev.RefreshPresets();
            Toast("Preset removed");
        }

        /// <summary>Renames a saved (user) preset.</summary>
        public void RenamePreset(Preset p)
        {
            var name = Dialogs.Prompt(this, "Rename preset", "New name", p.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            // The new name is not checked against other presets, so two presets can end up with
            // the same name.
            p.Name = name.Trim();
            try { PresetStore.SaveUser(UserPresets); } catch { }
            _dev.RefreshPresets();
        }

        // ------------------------------------------------------ collections

        public void NewCollection()
        {
            var name = Dialogs.Prompt(this, "New collection", "Collection name", "New collection");
            if (string.IsNullOrWhiteSpace(name)) return;
            // The new collection starts with Selected, which means the current photo alone when
            // nothing is selected. Collection edits set Dirty directly and are not recorded in
            // history, so they cannot be undone.
            var c = new PhotoCollection { Name = name.Trim() };
            foreach (var p in Selected) c.PhotoIds.Add(p.Id);
            Cat.Collections.Add(c);
            Dirty = true;
            _lib.RefreshNav();
            Toast("Collection “" + c.Name + "”" + (c.PhotoIds.Count > 0 ? " with " + c.PhotoIds.Count + " photos" : ""));
        }

        public void AddToCollection(PhotoCollection c, IEnumerable<Photo> photos)
        {
            int added = 0;
            // Ids already in the collection are skipped; when nothing new is added the catalog is
            // not marked dirty.
            foreach (var p in photos) if (!c.PhotoIds.Contains(p.Id)) { c.PhotoIds.Add(p.Id); added++; }
            if (added == 0) { Toast("Already in “" + c.Name + "”"); return; }
            Dirty = true;
            _lib.RefreshNav();
            Toast("Added " + added + " to “" + c.Name + "”");
        }

        public void AddToCollectionMenu(FrameworkElement anchor)
        {
            var sel = Selected;
            if (sel.Count == 0) return;
            var items = new List<object>();
            foreach (var c in Cat.Collections)
            {
                var cc = c;
                // One item per existing collection; the separator is added only when at least one
                // exists, followed by the new-collection item.
                items.Add(Menus.Item("\uE8F1", c.Name, delegate { AddToCollection(cc, sel); }));
            }
            if (items.Count > 0) items.Add(new Separator());
            items.Add(Menus.Item("\uE710", "New collection…", NewCollection));
            var menu = new ContextMenu();
            foreach (var m in items) menu.Items.Add(m);
            // With no anchor the menu opens at the mouse pointer.
            if (anchor != null) { menu.PlacementTarget = anchor; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; }
            else menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void RemoveFromCurrentCollection()
        {
            // Works only while the filter shows a collection; SourceKey is that collection's id.
            // The requery drops the removed photos from View.
            if (Filter.Source != SourceKind.Collection) { Toast("Open a collection first"); return; }
            var c = Cat.Collection(Filter.SourceKey);
            if (c == null) return;
            var sel = Selected;
            foreach (var p in sel) c.PhotoIds.Remove(p.Id);
            Dirty = true;
            Requery(true);
            Toast("Removed " + sel.Count + " from “" + c.Name + "”");
        }

        public void RenameCollection(PhotoCollection c)
        {
            var name = Dialogs.Prompt(this, "Rename collection", "Collection name", c.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            c.Name = name.Trim();
            Dirty = true;
            _lib.RefreshNav();
        }

        public void DeleteCollection(PhotoCollection c)
        {
            // Deleting the collection being shown also resets the filter to all photos, so View is
            // not left pointing at a collection that no longer exists.
            if (MessageBox.Show(this, "Delete the collection “" + c.Name + "”?\nThe photos stay in the catalog.",
                AppName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            Cat.Collections.Remove(c);
            if (Filter.Source == SourceKind.Collection && Filter.SourceKey == c.Id) { Filter.Source = SourceKind.All; Filter.SourceKey = ""; }
            Dirty = true;
            Requery(true);
        }

        // ------------------------------------------------------ catalog membership

        private void RemoveSelected()
        {
            var sel = Selected;
            if (sel.Count == 0) return;
            if (MessageBox.Show(this, "Remove " + (sel.Count == 1 ? "“" + sel[0].Name + "”" : sel.Count + " photos")
                + " from the catalog?\n\nThe files stay on your disk; only Lens forgets them (ratings and edits are lost).", AppName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // History is cleared because recorded steps may refer to the removed photos.
            Cat.Remove(sel);
            Hist.Clear();
            Dirty = true;
            Requery(true);
            Toast("Removed " + sel.Count + " from the catalog");
        }

        public void RemoveFolder(string folder)
        {
            // Matches the photo folder exactly, ignoring case, so photos in subfolders stay in the
            // catalog. Any folder filter is reset, not only one showing this folder, and history
            // is cleared as in RemoveSelected.
            var inFolder = Cat.Photos.Where(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToList();
            if (MessageBox.Show(this, "Remove the folder “" + Path.GetFileName(folder) + "” (" + inFolder.Count
                + " photos) from the catalog?\nThe files stay on disk.", AppName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            Cat.Remove(inFolder);
            Cat.Roots.RemoveAll(r => string.Equals(r, folder, StringComparison.OrdinalIgnoreCase));
            if (Filter.Source == SourceKind.Folder) { Filter.Source = SourceKind.All; Filter.SourceKey = ""; }
            Hist.Clear();
            Dirty = true;
            Requery(true);
        }

        public void ShowInExplorer()
        {
            var p = Current;
            if (p == null) return;
            // Opens Explorer with the photo's file selected; failures are ignored.
            try { Process.Start("explorer.exe", "/select,\"" + p.Path + "\""); } catch { }
        }

        /// <summary>
        /// Stores key and direction in the catalog, so they are saved with it.
        /// </summary>
        public void SetSort(SortKey k, bool desc)
        {
            Cat.Sort = k;
            Cat.SortDesc = desc;
            _lib.UpdateSortButton();
            Requery(true);
        }

        // ------------------------------------------------------ import

        public void Import()
        {
            // The folder picker starts in the parent of the most recently added root, or in the
            // user's Pictures folder when no roots exist.
            var parent = Cat.Roots.Count > 0 ? Path.GetDirectoryName(Cat.Roots[Cat.Roots.Count - 1]) : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var folder = FolderPicker.Pick(this, "Import photos from a folder", parent);
            if (folder != null) ImportPaths(new[] { folder });
        }

        private void Rescan()
        {
            if (Cat.Roots.Count == 0) { Toast("No folders imported yet"); return; }
            // Only roots that still exist are scanned; since ImportPaths skips paths already in
            // the catalog, only new files are added.
            ImportPaths(Cat.Roots.Where(Directory.Exists).ToArray());
        }

        /// <summary>
        /// Set while an import runs and cleared in its completion handler, including after a failed
        /// or stopped import.
        /// </summary>
        private bool _importing;

        /// <summary>Scans folders (recursively) and reads every photo off the
        /// UI thread with a live count, then adds them to the catalog.</summary>
        public void ImportPaths(string[] paths)
        {
            // The set of known paths is built on the UI thread before the task starts, so the
            // worker never reads Cat.Photos. Folder arguments are scanned recursively and recorded
            // as roots with the trailing backslash trimmed; single image files are added without
            // becoming roots.
            if (_importing) { Toast("An import is already running"); return; }
            _importing = true;
            var card = AddJob("Importing");
            card.SetText(null, "Looking for photos…");
            var cts = new CancellationTokenSource();
            card.Cancel = delegate { cts.Cancel(); };
            var roots = new List<string>();
            var added = new List<Photo>();
            var known = new HashSet<string>(Cat.Photos.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
            TaskUi.OnUi(Task.Factory.StartNew(delegate
            {
                var files = new List<string>();
                foreach (var p in paths)
                {
                    if (Directory.Exists(p))
                    {
                        files.AddRange(Importer.Scan(p, recursive: true));
                        roots.Add(Path.GetFullPath(p).TrimEnd('\\'));
                    }
                    else if (File.Exists(p) && ImageIO.IsImage(p)) files.Add(p);
                }
                // Drops files already in the catalog by full path, then duplicates found through
                // overlapping folders, ignoring case.
                files = files.Where(f => !known.Contains(Path.GetFullPath(f)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var batch = new List<Photo>();
                var sw = Stopwatch.StartNew();
                // Unreadable files are skipped. Finished photos are handed to the UI thread when
                // more than 250 ms have passed since the last hand-over, or at the last file.
                // Example: 400 files, hand-over after file 120 shows progress 0.3 and "120 of 400
                // · name". Cancellation is checked before each file; photos already handed over
                // stay in the catalog.
                for (int i = 0; i < files.Count && !cts.IsCancellationRequested; i++)
                {
                    try { batch.Add(ImageIO.ReadPhoto(files[i])); } catch { }
                    if (sw.ElapsedMilliseconds > 250 || i == files.Count - 1)
                    {
                        sw.Restart();
                        var b = batch; batch = new List<Photo>();
                        int done = i + 1, total = files.Count;
                        string name = Path.GetFileName(files[i]);
                        // Invoke blocks the worker until the UI thread has added the batch, so
                        // Cat, added and the grids change only on the UI thread. Each batch shares
                        // one import time.
                        Dispatcher.Invoke(delegate
                        {
                            var now = DateTime.Now;
                            foreach (var p in b)
                            {
                                p.Imported = now;
                                Cat.Add(p);
                                added.Add(p);
                            }
                            card.SetProgress((double)done / total);
                            card.SetText(null, done + " of " + total + "  ·  " + name);
                            if (b.Count > 0) { Requery(animate: false); _lib.Grid.PulseAppear(b); }
                        });
                    }
                }
                return files.Count;
            }), Dispatcher, delegate(Task<int> t)
            {
                // Runs on the UI thread after the task ends. New roots are added once each,
                // ignoring case; the catalog is marked dirty only if photos or roots were added; a
                // first photo is selected when none was current. A faulted task reports "Import
                // failed".
                _importing = false;
                foreach (var r in roots)
                    if (!Cat.Roots.Any(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase))) Cat.Roots.Add(r);
                if (added.Count > 0 || roots.Count > 0) Dirty = true;
                Requery(animate: false);
                if (added.Count > 0 && Current == null) SelectOnly(View.FirstOrDefault());
                string msg = t.IsFaulted ? "Import failed" : added.Count == 0 ? "No new photos found"
                    : "Imported " + added.Count + " photo" + (added.Count == 1 ? "" : "s");
                card.Finish(cts.IsCancellationRequested ? "Import stopped" : "Import finished",
                    msg, null, null);
                CloseJobLater(card, 2200);
                Toast(msg);
            });
        }

        /// <summary>Paints sample scenes to disk and imports them, with the
        /// animated library growing as the jobs card fills.</summary>
        public void ImportSamples()
        {
            // Painting runs on a background thread, so it does not keep the process alive, and
            // progress is posted to the card. Files that already exist are not painted again, and
            // any error on one file moves on to the next. When all are done the card is removed
            // and the folder is imported on the UI thread.
            var dir = Path.Combine(LensPaths.DataDir, "Sample photos");
            var card = AddJob("Painting sample photos");
            card.SetText(null, "Original scenes rendered by Lens");
            var specs = Samples.Library(12, 2000);
            var t = new Thread(delegate()
            {
                for (int i = 0; i < specs.Count; i++)
                {
                    try
                    {
                        if (!File.Exists(Path.Combine(dir, specs[i].Name + specs[i].Ext)))
                            Samples.Write(specs[i], dir);
                    }
                    catch { }
                    int n = i + 1;
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        card.SetProgress((double)n / specs.Count);
                        card.SetText(null, n + " of " + specs.Count);
                    });
                }
                Dispatcher.BeginInvoke((Action)delegate
                {
                    RemoveJob(card);
                    ImportPaths(new[] { dir });
                });
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // ------------------------------------------------------ jobs cards

        public ProgressCard AddJob(string title)
        {
            // Cards stack in the bottom-right overlay and slide in as they are added.
            var card = new ProgressCard(title) { Margin = new Thickness(0, 8, 18, 16) };
            _jobs.Children.Add(card);
            Anim.SlideIn(card, 30, 0, 260, 0);
            return card;
        }

        public void CloseJobLater(ProgressCard c, int ms)
        {
            // One-shot timer: it stops itself on the first tick and then removes the card.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += delegate { t.Stop(); RemoveJob(c); };
            t.Start();
        }

        public void RemoveJob(ProgressCard c)
        {
            // Stops taking clicks at once, then fades and slides right by 30 over 220 ms; the card
            // leaves the panel only when the fade completes.
            c.IsHitTestVisible = false;
            Anim.FadeOut(c, 220, delegate { _jobs.Children.Remove(c); });
            var tt = Anim.Translate(c);
            tt.BeginAnimation(TranslateTransform.XProperty, Anim.To(30, 220));
        }

        // ------------------------------------------------------ export

        private bool _exporting;
        /// <summary>
        /// Options of the last export in this session; when null, the last saved options are loaded
        /// instead.
        /// </summary>
        private ExportOptions _lastExport;

        public void ExportSelected()
        {
            var sel = Selected;
            if (sel.Count == 0) { Toast("Select photos to export"); return; }
            // A null dialog result means the user cancelled.
            var o = LensDialogs.ExportDialog(this, sel, _lastExport ?? ExportOptions.LoadLast());
            if (o == null) return;
            RunExport(sel, o);
        }

        private void ExportAgain()
        {
            var sel = Selected;
            if (sel.Count == 0) { Toast("Select photos to export"); return; }
            // Re-exports the selection with the previous options and no dialog.
            RunExport(sel, _lastExport ?? ExportOptions.LoadLast());
        }

        private void OpenExportFolder()
        {
            var o = _lastExport ?? ExportOptions.LoadLast();
            // Opens the last export folder only if it exists; otherwise a toast says nothing has
            // been exported.
            if (Directory.Exists(o.Folder))
                try { Process.Start("explorer.exe", "\"" + o.Folder + "\""); } catch { }
            else Toast("Nothing exported yet");
        }

        /// <summary>
        /// Only one export at a time. Options are remembered, and saved as last unless in test
        /// mode. The photo list and cloned settings are captured on the UI thread; the worker
        /// builds a detached Photo per file from those copies, so ExportEngine never touches
        /// catalog photos. The same used set is passed for every photo of the run.
        /// </summary>
        public void RunExport(List<Photo> photos, ExportOptions o)
        {
            if (_exporting) { Toast("An export is already running"); return; }
            _exporting = true;
            _lastExport = o;
            if (!LensPaths.TestMode) o.SaveAsLast();
            var card = AddJob("Exporting");
            var cts = new CancellationTokenSource();
            card.Cancel = delegate { cts.Cancel(); };
            var list = new List<Photo>(photos);
            // Snapshot the corrections so exporting never fights the live views.
            var snap = list.Select(p => p.Settings.Clone()).ToList();
            int ok = 0; var errors = new List<string>();
            TaskUi.OnUi(Task.Factory.StartNew(delegate
            {
                var used = new HashSet<string>();
                for (int i = 0; i < list.Count && !cts.IsCancellationRequested; i++)
                {
                    var p = list[i];
                    int n = i + 1;
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        card.SetText(null, n + " of " + list.Count + "  ·  " + p.Name);
                        // Progress sits halfway through the current photo: the 2nd of 4 shows (2 -
                        // 0.5) / 4 = 0.375.
                        card.SetProgress((n - 0.5) / list.Count);
                    });
                    try
                    {
                        var job = new Photo
                        {
                            Path = p.Path, Orientation = p.Orientation, Rating = p.Rating,
                            Camera = p.Camera, DateTaken = p.DateTaken, FileDate = p.FileDate,
                            Settings = snap[i],
                        };
                        ExportEngine.ExportOne(job, o, n, used);
                        ok++;
                    }
                    catch (Exception ex) { errors.Add(p.Name + ": " + ex.Message); }
                    // Forces a full collection after each photo.
                    GC.Collect();
                }
            }), Dispatcher, delegate(Task t)
            {
                // Runs on the UI thread after the loop; ok and errors were only written by the
                // worker and are read here once it has finished. Example message: "Exported 3 of 4
                // to Travel". At most 10 error lines are shown.
                _exporting = false;
                string msg = "Exported " + ok + " of " + list.Count + " to " + Path.GetFileName(o.Folder.TrimEnd('\\'));
                string folder = o.Folder;
                card.Finish(cts.IsCancellationRequested ? "Export stopped" : errors.Count > 0 ? "Export finished with problems" : "Export finished",
                    msg, "Open folder", delegate { try { Process.Start("explorer.exe", "\"" + folder + "\""); } catch { } });
                CloseJobLater(card, 5000);
                Toast(msg);
                if (errors.Count > 0)
                    MessageBox.Show(this, string.Join("\n", errors.Take(10).ToArray()), "Some photos couldn't be exported", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        // ------------------------------------------------------ drag & drop

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; }
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            e.Handled = true;
            // The first dropped .cwlens file is opened, if ConfirmDiscard allows, and everything
            // else in that drop is ignored. Otherwise folders and image files are imported and any
            // other files are skipped.
            var cat = paths.FirstOrDefault(f => f.EndsWith(".cwlens", StringComparison.OrdinalIgnoreCase));
            if (cat != null) { if (ConfirmDiscard(Save)) OpenCatalog(cat); return; }
            var pics = paths.Where(f => Directory.Exists(f) || ImageIO.IsImage(f)).ToArray();
            if (pics.Length > 0) ImportPaths(pics);
        }

        // ------------------------------------------------------ test hooks

        public void RunHook(string hook)
        {
            // Named test commands. "export" opens the export dialog once the app is idle and
            // discards its result, so nothing is exported. "multi" selects the first four photos
            // in View.
            switch (hook)
            {
                case "split": ShowMode("Develop", animate: false); _dev.ToggleSplit(); break;
                case "crop": ShowMode("Develop", animate: false); _dev.ToggleCrop(); break;
                case "before": ShowMode("Develop", animate: false); _dev.ToggleBefore(); break;
                case "export": Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)delegate { LensDialogs.ExportDialog(this, Selected, ExportOptions.LoadLast()); }); break;
                case "ribbon": Ribbon.SetOpen(true, false); break;
                case "backstage": ShowBackstage(); break;
                case "multi": Select(View.Take(4).ToList()); break;
                case "dump":
                    {
                        // Appends one line with time, mode, current photo, develop state and View
                        // count to state.txt in the data folder, once now and then every two
                        // seconds on a timer that the shown code never stops.
                        Action dump = delegate
                        {
                            File.AppendAllText(Path.Combine(LensPaths.DataDir, "state.txt"), DateTime.Now.ToString("HH:mm:ss.fff")
                                + " mode=" + Mode + " current=" + (Current == null ? "-" : Current.Name) + " dev=" + _dev.DebugState
                                + " view=" + View.Count + "\r\n");
                        };
                        dump();
                        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                        t.Tick += delegate { dump(); };
                        t.Start();
                        break;
                    }
            }
        }
    }
}
