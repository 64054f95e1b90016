/*
 * Builds a dockable WPF panel entirely in code. It drives one text-recovery job against the host
 * drawing document: the user selects outlined text, recognizes it into lines with candidate fonts,
 * edits them, and rebuilds editable text. The panel also offers extract-only, merge/split,
 * font-pack, licence and update actions. The constructor loads the licence config, builds the
 * visual tree, then starts a 900 ms selection poll and background warm-ups. Long work runs in
 * Task.Run and comes back to the UI thread through Dispatcher.BeginInvoke. While such a task uses
 * the single shared Job, the _busy flag set by SetBusy blocks the other actions and the poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalviVan
{
    /// <summary>
    /// The whole panel lives in this control. Fields below are filled in once by Build and the
    /// three page builders, so the handlers and helpers that dereference them without a null check
    /// assume Build has already run.
    /// </summary>
    public class DockerUI : UserControl
    {
        // ---------------- 配色：苹果风 × 多巴胺 ----------------
        static readonly SolidColorBrush Bg          = Brush("#0A1024"); // 深夜蓝黑底
        /// <summary>
        /// Every static brush comes from Brush, Gradient or Gradient2, which freeze it, so one
        /// instance can be shared by many elements. The eight-digit #AARRGGBB form gives Card,
        /// CardHover and Line a partial alpha, so they read as translucent whites over the dark
        /// backdrop.
        /// </summary>
        static readonly SolidColorBrush Card        = Brush("#1FFFFFFF");
        static readonly SolidColorBrush CardHover   = Brush("#33FFFFFF");
        static readonly SolidColorBrush Line        = Brush("#40FFFFFF");
        /// <summary>
        /// Accent runs from (0,0) to (1,0.35), so its three colours sweep left to right with a
        /// slight downward slant. AccentHover uses the same geometry with lighter stops and is
        /// swapped in by Btn on MouseEnter.
        /// </summary>
        static readonly Brush           Accent      = Gradient("#6EE7FF", "#A78BFA", "#F0ABFC"); // 青 → 紫 → 粉
        static readonly Brush           AccentHover = Gradient("#96EDFF", "#BCA4FF", "#F7C2FF");
        static readonly SolidColorBrush AccentText  = Brush("#9EDFFF");
        static readonly SolidColorBrush TextBrush   = Brush("#FFFFFF");
        static readonly SolidColorBrush Muted       = Brush("#BECAE2");
        /// <summary>
        /// OnAccent is the dark text used wherever Accent is the fill: the selected tab in SkinTab,
        /// primary buttons in Btn, and the brand mark.
        /// </summary>
        static readonly SolidColorBrush OnAccent    = Brush("#08122B");  // 亮色强调按钮上的深字色
        // —— 浮雕玻璃质感 ——
        static readonly SolidColorBrush Glass        = Brush("#14FFFFFF");           // 玻璃面板底
        static readonly SolidColorBrush GlassLine    = Brush("#33FFFFFF");
        /// <summary>
        /// GlassRim fades diagonally from a brighter to a dimmer white, which lights the top-left
        /// edge of cards, the tab bar, the licence bar and the action bar.
        /// </summary>
        static readonly Brush           GlassRim     = Gradient2("#6BFFFFFF", "#26FFFFFF"); // 顶缘发光边
        /// <summary>
        /// SetLog and UpdateLicense switch text to Warn for failed or unusable states; Muted or
        /// AccentText mark success.
        /// </summary>
        static readonly SolidColorBrush Warn        = Brush("#FF7A7A");

        // ---------------- 模板：复选框 / 滑块 / 进度条 / 下拉框 ----------------
        // 深色底上，CheckBox/Slider/ProgressBar 默认皮肤发白、绿/紫里外不搭，
        // 统一用一份代码模板重画：粉紫霓虹 + 子弹白文字 + 下拉列表深色背景子弹白字

        const string CheckTemplate =
            "<ControlTemplate TargetType=\"CheckBox\" " +
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition/></Grid.ColumnDefinitions>" +
            "<Border x:Name=\"bx\" Width=\"14\" Height=\"14\" CornerRadius=\"4\" Background=\"#26FFFFFF\" BorderBrush=\"#52FFFFFF\" BorderThickness=\"1\" VerticalAlignment=\"Center\"/>" +
            "<Path x:Name=\"mk\" Visibility=\"Collapsed\" Data=\"M1,5 L4.5,8.5 9,2\" Stroke=\"#6EE7FF\" StrokeThickness=\"1.8\" StrokeEndLineCap=\"Round\" StrokeStartLineCap=\"Round\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>" +
            "<ContentPresenter Grid.Column=\"1\" Margin=\"8,0,0,0\" VerticalAlignment=\"Center\" TextElement.Foreground=\"#FFFFFF\"/>" +
            "</Grid>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"mk\" Property=\"Visibility\" Value=\"Visible\"/><Setter TargetName=\"bx\" Property=\"BorderBrush\" Value=\"#6EE7FF\"/></Trigger>" +
            "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bx\" Property=\"BorderBrush\" Value=\"#7C5CFF\"/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>";

        /// <summary>
        /// Each template string is parsed at runtime with XamlReader.Parse inside an empty catch,
        /// so a malformed template just leaves the control with its stock look. The slider keeps
        /// the required PART_Track and puts invisible RepeatButtons bound to
        /// Slider.DecreaseLarge/IncreaseLarge on each side, so clicking the groove still steps the
        /// value.
        /// </summary>
        const string SliderTemplate =
            "<ControlTemplate TargetType=\"Slider\" " +
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Grid Height=\"18\" VerticalAlignment=\"Center\">" +
            "<Border Height=\"3\" CornerRadius=\"2\" Background=\"#40FFFFFF\" VerticalAlignment=\"Center\"/>" +
            "<Track x:Name=\"PART_Track\">" +
            "<Track.DecreaseRepeatButton><RepeatButton Command=\"Slider.DecreaseLarge\" Opacity=\"0\" Focusable=\"False\"/></Track.DecreaseRepeatButton>" +
            "<Track.Thumb><Thumb Width=\"14\" Height=\"14\" Cursor=\"Hand\"><Thumb.Template><ControlTemplate TargetType=\"Thumb\"><Ellipse Fill=\"#6EE7FF\"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
            "<Track.IncreaseRepeatButton><RepeatButton Command=\"Slider.IncreaseLarge\" Opacity=\"0\" Focusable=\"False\"/></Track.IncreaseRepeatButton>" +
            "</Track></Grid></ControlTemplate>";

        /// <summary>
        /// ProgressBar looks up PART_Track and PART_Indicator to size the filled part, and
        /// PART_GlowRect is the element it animates while IsIndeterminate. Build always sets
        /// IsIndeterminate, so the moving glow is what the user sees.
        /// </summary>
        const string BarTemplate =
            "<ControlTemplate TargetType=\"ProgressBar\" " +
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Grid>" +
            "<Border CornerRadius=\"2\" Background=\"#26FFFFFF\"/>" +
            "<Border x:Name=\"PART_Track\"/>" +
            "<Border x:Name=\"PART_Indicator\" HorizontalAlignment=\"Left\" CornerRadius=\"2\">" +
            "<Border.Background><LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,0\"><GradientStop Color=\"#7C5CFF\" Offset=\"0\"/><GradientStop Color=\"#38D6E6\" Offset=\"0.6\"/><GradientStop Color=\"#FFC46B\" Offset=\"1\"/></LinearGradientBrush></Border.Background></Border>" +
            "<Border x:Name=\"PART_GlowRect\" HorizontalAlignment=\"Left\" CornerRadius=\"2\">" +
            "<Border.Background><LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,0\"><GradientStop Color=\"#7C5CFF\" Offset=\"0\"/><GradientStop Color=\"#38D6E6\" Offset=\"0.6\"/><GradientStop Color=\"#FFC46B\" Offset=\"1\"/></LinearGradientBrush></Border.Background></Border>" +
            "</Grid></ControlTemplate>";

        /// <summary>
        /// A transparent ToggleButton covers the whole box and binds IsChecked two-way to
        /// IsDropDownOpen, so a press anywhere opens PART_Popup. The ContentPresenter shows
        /// SelectionBoxItem, the current choice. MinWidth bound to ActualWidth keeps the list at
        /// least as wide as the box, and the ScrollViewer caps it at 230 units tall.
        /// </summary>
        const string ComboTemplate =
            "<ControlTemplate TargetType=\"ComboBox\" " +
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Grid>" +
            "<Border x:Name=\"bd\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"7\"/>" +
            "<ContentPresenter Margin=\"9,0,26,0\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" TextElement.Foreground=\"#FFFFFF\" Content=\"{TemplateBinding SelectionBoxItem}\"/>" +
            "<Path Data=\"M0,0 L7,0 3.5,5 Z\" Fill=\"#C9D6EE\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,9,0\"/>" +
            "<ToggleButton x:Name=\"toggle\" Opacity=\"0\" Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\"/>" +
            "<Popup x:Name=\"PART_Popup\" Placement=\"Bottom\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" AllowsTransparency=\"True\" PopupAnimation=\"Fade\">" +
            "<Border Background=\"#F7141C33\" BorderBrush=\"#59FFFFFF\" BorderThickness=\"1\" CornerRadius=\"10\" Margin=\"0,5,0,0\" Padding=\"3\" MinWidth=\"{TemplateBinding ActualWidth}\"><ScrollViewer MaxHeight=\"230\" VerticalScrollBarVisibility=\"Auto\"><ItemsPresenter/></ScrollViewer></Border>" +
            "</Popup></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"BorderBrush\" Value=\"#6EE7FF\"/></Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate>";

        // ---------------- 界面元素 ----------------
        TextBlock _selText, _hintText;
        /// <summary>
        /// _logText is the one status line every action writes through SetLog; _licText shows the
        /// licence text from UpdateLicense.
        /// </summary>
        TextBlock _logText, _licText;
        /// <summary>
        /// The full recognized text lands here, and OnRebuild passes whatever the user left in it
        /// to Job.Rebuild.
        /// </summary>
        TextBox _resultBox;
        /// <summary>
        /// RenderLines refills this panel with one LineCard per recognized line, or a single
        /// placeholder label when there are none.
        /// </summary>
        StackPanel _glyphList;
        /// <summary>
        /// Holds the glyph strip image from RenderPreview; ApplyZoom scales it through
        /// LayoutTransform.
        /// </summary>
        System.Windows.Controls.Border _previewWrap;
        ProgressBar _bar;
        /// <summary>
        /// SyncButtons sets IsEnabled and Opacity on these two from _busy and the job's glyph
        /// count.
        /// </summary>
        System.Windows.Controls.Border _btnRecognize, _btnRebuild;
        CheckBox _keepBox;
        TextBlock _fontTip;
        /// <summary>
        /// True while a background task owns _job. Action handlers return at once when it is set,
        /// and the polling tick skips, so two tasks never touch the job together.
        /// </summary>
        bool _busy;

        // 选项栈 & 标签页
        StackPanel _pageRestore;   // 转曲恢复（识别 / 还原）
        /// <summary>
        /// SelectTab shows exactly one of the three pages and collapses the other two.
        /// </summary>
        StackPanel _pageExtract;   // 文字提取（复制检查）
        StackPanel _pageMerge;     // 合并拆分
        System.Windows.Controls.Border _tabRestore, _tabExtract, _tabMerge;
        int _tabIndex;
        /// <summary>
        /// One Job serves all three pages. Recognize and extract both call Clear first, so running
        /// either replaces the other's results.
        /// </summary>
        readonly Job _job = new Job();

        /// <summary>
        /// These options are read only in ApplyOptions, which copies them into _job before
        /// recognize and rebuild.
        /// </summary>
        ComboBox _rangeCombo, _spacingCombo, _langCombo;
        CheckBox _vertBox, _singleFontBox, _spaceBox, _cjkBox, _hideBox;

        // 文字提取页
        TextBox _extractBox;
        TextBlock _extractTip;
        TextBlock _mergeLog;
        /// <summary>
        /// _updateLink starts collapsed and is shown only after OnCheckUpdate finds a newer version
        /// that has a download URL.
        /// </summary>
        TextBlock _lineCountText, _zoomText, _updateLink;
        CheckBox _paraBox;
        TextBox _unifyBox;
        Slider _zoomSlider;
        /// <summary>
        /// The action bar sits in the last chrome row. Its _actHost grid stacks the three
        /// UniformGrids in one cell so only the current tab's buttons show.
        /// </summary>
        System.Windows.Controls.Border _actionBar;
        System.Windows.Controls.Grid _actHost;
        System.Windows.Controls.Primitives.UniformGrid _actRestore, _actExtract, _actMerge;
        /// <summary>
        /// Set by OnCheckUpdate when a newer version is found; OnDoUpdate reads its Url.
        /// </summary>
        UpdateInfo _pendingUpdate;

        // 授权状态圆点（授权条左侧）
        System.Windows.Controls.Border _licDot;
        /// <summary>
        /// RenderPreview calls this in a finally block to free the GDI bitmap that GetHbitmap
        /// creates, since WPF copies the pixels and never releases that handle itself.
        /// </summary>
        [DllImport("gdi32.dll")]
        extern static bool DeleteObject(IntPtr hObject);

        public DockerUI()
        {
            // Config load failures are swallowed so the panel still builds. It runs first so
            // licence state and URLs exist before UpdateLicense and WarmVerify read them.
            try { License.LoadConfig(OcrClient.AddonDir); } catch { }
            Build();
            // UpdateLicense writes _licText, which exists only after Build, so this order is
            // required.
            UpdateLicense();
            StartPolling();
            WarmUpFonts();
            // WarmVerify goes last; when its background check finishes it calls UpdateLicense
            // again to replace the label set above.
            WarmVerify();
        }

        /// <summary>
        /// 启动后台复验授权，完成后刷新授权状态。
        /// </summary>
        void WarmVerify()
        {
            if (!License.IsOnlineActivated()) return;          // 手动码没有复验号，跳过
            // With no verify URL there is nowhere to check against, so the startup re-check is
            // skipped.
            if (License.VerifyUrl == null || License.VerifyUrl.Length == 0) return;
            // The network check runs on a pool thread, and any exception is swallowed. The label
            // refresh is posted back whatever the outcome, since _licText may only be touched on
            // the dispatcher thread.
            Task.Run(delegate
            {
                try { string why; License.OnlineVerify(out why); }   // 可能很慢（联网），放后台
                catch { }
                Dispatcher.BeginInvoke(new Action(delegate { UpdateLicense(); }),
                    DispatcherPriority.Background);
            });
        }

        // ---------------- 启动预热：后台把本机字体扫进缓存 ----------------
        // 放后台线程预先扫，等用户真按下识别时已经是热的。
        void WarmUpFonts()
        {
            // Fire-and-forget: errors are ignored, and a cold cache just costs time on the first
            // real match.
            Task.Run(delegate
            {
                try { FontMatcher.WarmUp(); }
                catch { }
            });
        }

        // ---------------- UI 构建辅助 ----------------
        static SolidColorBrush Brush(string hex)
        {
            // ColorConverter accepts both #RRGGBB and #AARRGGBB. Freezing makes the brush
            // immutable, which is what lets the static fields be shared across many elements.
            Color c = (Color)ColorConverter.ConvertFromString(hex);
            SolidColorBrush b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        static Brush Gradient(string a, string b, string c)
        {
            LinearGradientBrush g = new LinearGradientBrush();
            // Stops at 0, 0.52 and 1.0 put the middle colour just past centre along the slanted
            // axis.
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(1, 0.35);
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(a), 0.0));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(b), 0.52));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c), 1.0));
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Two stops on a (0,0)–(1,1) diagonal; used only for GlassRim.
        /// </summary>
        static Brush Gradient2(string a, string b)
        {
            LinearGradientBrush g = new LinearGradientBrush();
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(1, 1);
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(a), 0.0));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(b), 1.0));
            g.Freeze();
            return g;
        }

        void Build()
        {
            Background = Bg;
            FontFamily = new FontFamily("Microsoft YaHei UI, 微软雅黑, Segoe UI");
            Foreground = TextBrush;

            // Horizontal scrolling is disabled so content is measured to the panel's width and
            // wrapping labels wrap instead of widening the view.
            ScrollViewer scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroll.Padding = new Thickness(16, 14, 16, 14);

            StackPanel root = new StackPanel();
            scroll.Content = root;

            // 外层行列：顶部色带 / 滚动区 / 底部动作栏
            System.Windows.Controls.Grid chrome = new System.Windows.Controls.Grid();
            // Row 0 (Auto) holds the 3-unit accent strip and row 2 (Auto) the action bar. Row 1 is
            // star-sized and takes the remaining height, so only the middle scrolls while the
            // action bar stays pinned.
            chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            chrome.RowDefinitions.Add(new RowDefinition());
            chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 顶部渐变色带（常驻第 0 行）
            System.Windows.Controls.Border topBar = new System.Windows.Controls.Border();
            topBar.Height = 3; topBar.Background = Accent;
            chrome.Children.Add(topBar);

            // 滚动内容（第 1 行）
            System.Windows.Controls.Grid.SetRow(scroll, 1);
            chrome.Children.Add(scroll);

            // 底部常驻动作栏（第 2 行，三页共用）
            _actionBar = new System.Windows.Controls.Border();
            _actionBar.BorderBrush = GlassRim; _actionBar.BorderThickness = new Thickness(0, 1, 0, 0);
            // The action bar's own background is an inline translucent brush that Brush freezes
            // like the static ones.
            _actionBar.Background = Brush("#1AFFFFFF");
            _actionBar.Padding = new Thickness(14, 10, 14, 10);
            System.Windows.Controls.Grid.SetRow(_actionBar, 2);
            chrome.Children.Add(_actionBar);

            // 动作栏内容容器：三张网格叠放，按当前标签只显示对应那一张
            _actHost = new System.Windows.Controls.Grid();
            _actionBar.Child = _actHost;
            // UniformGrid splits the width evenly: two equal buttons for restore and merge, one
            // full-width button for extract.
            _actRestore = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            _actExtract = new System.Windows.Controls.Primitives.UniformGrid { Columns = 1 };
            _actMerge   = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            // All three grids share _actHost's single cell. SelectTab collapses two of them so
            // their buttons neither draw nor take clicks.
            _actHost.Children.Add(_actRestore);
            _actHost.Children.Add(_actExtract);
            _actHost.Children.Add(_actMerge);

            // Stretching the content lets the composite grid fill the whole docker rather than
            // sizing to its content.
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            // Left transparent so the backdrop layered beneath it in the composite grid shows
            // through.
            chrome.Background = Brushes.Transparent;   // 透明底，露出下方背景层

            // ---------------- 滚动区域内容 ----------------
            StackPanel content = new StackPanel();

            // --- 顶部品牌栏 ---
            System.Windows.Controls.Grid brand = new System.Windows.Controls.Grid();
            // Brand columns: mark, star-sized name that absorbs spare width, then the version pill
            // and the author pill at natural width on the right.
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            brand.ColumnDefinitions.Add(new ColumnDefinition());
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            System.Windows.Controls.Border mark = new System.Windows.Controls.Border();
            mark.Width = 26; mark.Height = 26; mark.CornerRadius = new CornerRadius(9);
            mark.Background = Accent; mark.VerticalAlignment = VerticalAlignment.Center; mark.Margin = new Thickness(0, 0, 8, 0);
            TextBlock markText = Label("字", 12, OnAccent, FontWeights.Bold);
            markText.HorizontalAlignment = HorizontalAlignment.Center; markText.VerticalAlignment = VerticalAlignment.Center;
            mark.Child = markText;
            brand.Children.Add(mark);

            TextBlock name = Label("字回 GalviVan", 18, TextBrush, FontWeights.Bold);
            name.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(name, 1);
            brand.Children.Add(name);

            System.Windows.Controls.Border version = new System.Windows.Controls.Border();
            version.BorderBrush = Line; version.BorderThickness = new Thickness(1);
            version.CornerRadius = new CornerRadius(9); version.Padding = new Thickness(8, 2, 8, 2);
            version.VerticalAlignment = VerticalAlignment.Center; version.Margin = new Thickness(0, 0, 8, 0);
            // The version pill and the footer both read Updater.Version, so they always match the
            // number OnCheckUpdate compares against.
            version.Child = Label("v" + Updater.Version, 10, Muted, FontWeights.Normal);
            System.Windows.Controls.Grid.SetColumn(version, 2);
            brand.Children.Add(version);

            // 作者（右侧常驻，安静水印：占位不大、措辞淡）
            System.Windows.Controls.Border author = new System.Windows.Controls.Border();
            author.BorderBrush = Line; author.BorderThickness = new Thickness(1);
            author.CornerRadius = new CornerRadius(9); author.Padding = new Thickness(8, 2, 8, 2);
            author.VerticalAlignment = VerticalAlignment.Center;
            author.Child = Label("作者：林舟", 10, Muted, FontWeights.Normal);
            System.Windows.Controls.Grid.SetColumn(author, 3);
            brand.Children.Add(author);

            content.Children.Add(brand);

            // --- 授权状态条 ---
            System.Windows.Controls.Border licBar = new System.Windows.Controls.Border();
            licBar.Background = Brush("#1FFFFFFF"); licBar.BorderBrush = GlassRim;
            licBar.BorderThickness = new Thickness(1); licBar.CornerRadius = new CornerRadius(12);
            licBar.Padding = new Thickness(11, 8, 11, 8);
            licBar.Margin = new Thickness(0, 10, 0, 12);
            // Licence bar columns: status dot, star-sized status text, then the activate and buy
            // links at natural width.
            System.Windows.Controls.Grid licGrid = new System.Windows.Controls.Grid();
            licGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            licGrid.ColumnDefinitions.Add(new ColumnDefinition());
            licGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            licGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // 授权状态圆点
            System.Windows.Controls.Border licDot = new System.Windows.Controls.Border();
            licDot.Width = 6; licDot.Height = 6; licDot.CornerRadius = new CornerRadius(3);
            licDot.Background = AccentText; licDot.VerticalAlignment = VerticalAlignment.Center;
            licDot.Margin = new Thickness(0, 0, 8, 0);
            _licDot = licDot;
            licGrid.Children.Add(licDot);
            _licText = Label("检查授权…", 11.5, TextBrush, FontWeights.SemiBold);
            _licText.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(_licText, 1);
            licGrid.Children.Add(_licText);

            // Both links only call handlers; OnActivate is also reached from EnsureLicensed when
            // an action is blocked.
            TextBlock activateLink = Link("输入激活码", delegate { OnActivate(); });
            activateLink.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(activateLink, 2);
            activateLink.Margin = new Thickness(10, 0, 10, 0);
            licGrid.Children.Add(activateLink);

            TextBlock buyLink = Link("立即购买", delegate { OnBuy(); });
            buyLink.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(buyLink, 3);
            licGrid.Children.Add(buyLink);

            licBar.Child = licGrid;
            content.Children.Add(licBar);

            root.Children.Add(content);

            // --- 标签页切换条（三键互斥）：转曲恢复 · 文字提取 · 合并拆分 ---
            System.Windows.Controls.Border tabBar = new System.Windows.Controls.Border();
            tabBar.Background = Brush("#12FFFFFF"); tabBar.BorderBrush = GlassRim;
            tabBar.BorderThickness = new Thickness(1); tabBar.CornerRadius = new CornerRadius(12);
            tabBar.Padding = new Thickness(4);
            System.Windows.Controls.Grid tabGrid = new System.Windows.Controls.Grid();
            // Three star columns of equal width, one per tab; TabButton's margins add the gaps
            // between them.
            for (int ti = 0; ti < 3; ti++) tabGrid.ColumnDefinitions.Add(new ColumnDefinition());
            _tabRestore = TabButton("转曲恢复", 0);
            _tabExtract = TabButton("文字提取", 1);
            _tabMerge = TabButton("合并拆分", 2);
            System.Windows.Controls.Grid.SetColumn(_tabRestore, 0); tabGrid.Children.Add(_tabRestore);
            System.Windows.Controls.Grid.SetColumn(_tabExtract, 1); tabGrid.Children.Add(_tabExtract);
            System.Windows.Controls.Grid.SetColumn(_tabMerge, 2); tabGrid.Children.Add(_tabMerge);
            tabBar.Child = tabGrid;
            // Add sets the element's Margin before appending it to the panel.
            Add(root, tabBar, new Thickness(0, 0, 0, 12));

            // ---------------- 三页内容 ----------------
            _pageRestore = new StackPanel();
            _pageExtract = new StackPanel();
            _pageMerge = new StackPanel();
            // Pages are appended in tab order after the tab bar; progress bar, log and footer
            // follow, so those three sit below whichever page is visible.
            root.Children.Add(_pageRestore);
            root.Children.Add(_pageExtract);
            root.Children.Add(_pageMerge);

            // The page builders add their buttons into _actRestore, _actExtract and _actMerge, so
            // those grids must be created first, as they are above.
            BuildRestorePage(_pageRestore);
            BuildExtractPage(_pageExtract);
            BuildMergePage(_pageMerge);

            // --- 进度条 + 状态文字（识别/提取通用）---
            _bar = new ProgressBar();
            // The bar is always indeterminate; no handler reports a percentage, and it only shows
            // or hides through SetBusy.
            _bar.IsIndeterminate = true; _bar.Height = 3;
            _bar.Foreground = Accent; _bar.Background = Card;
            _bar.BorderThickness = new Thickness(0);
            // 进度条默认色是绿的，按模板重画一份
            try
            {
                _bar.Template = (ControlTemplate)XamlReader.Parse(BarTemplate);
            }
            catch { }
            // Hidden until SetBusy(true).
            _bar.Visibility = Visibility.Collapsed;
            Add(root, _bar, new Thickness(0, 2, 0, 8));

            _logText = Label("", 11, Muted, FontWeights.Normal);
            _logText.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(_logText);

            // --- 底部版本号 ---
            TextBlock foot = Label("v" + Updater.Version + " · CorelDRAW 版 · 支持 CorelDRAW 2019 及以后", 10, Muted, FontWeights.Normal);
            foot.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(foot);

            // ---------------- 整窗背景：深夜渐变 + 柔光光斑 ----------------
            Grid backdrop = new Grid();
            // Glow ellipses have negative offsets and heavy blur. Clipping keeps them inside the
            // panel instead of bleeding past its edges.
            backdrop.ClipToBounds = true;
            Border baseBg = new Border();
            {
                // A diagonal three-stop base gradient; the glow blobs on the canvas are layered
                // over it.
                LinearGradientBrush g = new LinearGradientBrush();
                g.StartPoint = new Point(0, 0); g.EndPoint = new Point(1, 1);
                g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#0B1230"), 0.0));
                g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#241452"), 0.45));
                g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#071E2E"), 1.0));
                g.Freeze();
                baseBg.Background = g;
            }
            backdrop.Children.Add(baseBg);

            // 透明 Canvas 承载 4 团柔光
            System.Windows.Controls.Canvas trip = new System.Windows.Controls.Canvas();
            trip.ClipToBounds = true;
            backdrop.Children.Add(trip);

            // Arguments are size, colour, left, top and peak alpha. Negative left/top push a blob
            // partly off the canvas, so only a soft corner of it shows.
            trip.Children.Add(Glow(340, "#7C5CFF", -120, -110, 0.6));
            trip.Children.Add(Glow(280, "#22D3EE", 200, 90, 0.5));
            trip.Children.Add(Glow(320, "#F0ABFC", 60, 560, 0.4));
            trip.Children.Add(Glow(240, "#34D399", -70, 760, 0.28));

            // 把原来的 UI（顶栏/滚动区/动作栏三行）叠在背景上方
            Grid composite = new Grid();
            // Grid draws later children on top, so the backdrop goes in first and the chrome rows
            // second.
            composite.Children.Add(backdrop);
            composite.Children.Add(chrome);
            Content = composite;

            // Called only after every page and action grid exists, so the null guards in SelectTab
            // pass and SyncButtons finds both restore buttons.
            SelectTab(0);
            SyncButtons();
        }

        // 光斑：模糊的径向渐变圆
        static System.Windows.Shapes.Ellipse Glow(double size, string hex,
            double left, double top, double alpha)
        {
            // Alpha scales each stop: with alpha 0.6 the centre is (byte)(255*0.6)=153, the 0.55
            // stop is (byte)(255*0.6*0.42)=64, and the rim is 0, giving a soft falloff.
            Color c = (Color)ColorConverter.ConvertFromString(hex);
            RadialGradientBrush rg = new RadialGradientBrush();
            rg.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)(255 * alpha), c.R, c.G, c.B), 0.0));
            rg.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)(255 * alpha * 0.42), c.R, c.G, c.B), 0.55));
            rg.GradientStops.Add(new GradientStop(
                Color.FromArgb(0, c.R, c.G, c.B), 1.0));
            rg.Freeze();

            System.Windows.Shapes.Ellipse e = new System.Windows.Shapes.Ellipse();
            e.Width = size; e.Height = size; e.Fill = rg;
            // Radius 55 blurs the circle's edge away. Performance bias trades blur quality for
            // cheaper rendering of four large blurred shapes.
            BlurEffect bl = new BlurEffect(); bl.Radius = 55; bl.RenderingBias = RenderingBias.Performance;
            e.Effect = bl;
            System.Windows.Controls.Canvas.SetLeft(e, left);
            System.Windows.Controls.Canvas.SetTop(e, top);
            return e;
        }

        /// <summary>
        /// Margins give 3-unit gaps between tabs but none at the outer edges: index 0 has no left
        /// margin and index 2 no right margin. The index is kept in Tag and read back in the click
        /// handler.
        /// </summary>
        System.Windows.Controls.Border TabButton(string caption, int index)
        {
            System.Windows.Controls.Border b = new System.Windows.Controls.Border();
            b.CornerRadius = new CornerRadius(9); b.Padding = new Thickness(0, 8, 0, 8);
            b.Margin = new Thickness(index == 0 ? 0 : 3, 0, (index == 2) ? 0 : 3, 0);
            b.Cursor = Cursors.Hand; b.Background = Brushes.Transparent;
            TextBlock t = new TextBlock();
            t.Text = caption; t.FontSize = 12.5; t.FontWeight = FontWeights.SemiBold;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Foreground = Muted;
            b.Child = t;
            b.Tag = index;
            b.MouseLeftButtonUp += delegate { SelectTab((int)b.Tag); };
            return b;
        }

        /// <summary>
        /// _tabIndex is stored even before the pages exist. The early return protects calls made
        /// before Build has created the pages.
        /// </summary>
        void SelectTab(int index)
        {
            _tabIndex = index;
            if (_pageRestore == null) return;
            _pageRestore.Visibility = (index == 0) ? Visibility.Visible : Visibility.Collapsed;
            _pageExtract.Visibility = (index == 1) ? Visibility.Visible : Visibility.Collapsed;
            _pageMerge.Visibility = (index == 2) ? Visibility.Visible : Visibility.Collapsed;
            SkinTab(_tabRestore, index == 0);
            SkinTab(_tabExtract, index == 1);
            SkinTab(_tabMerge, index == 2);

            // 底部动作栏：三张预建网格按当前标签切显隐
            if (_actRestore != null)
            {
                _actRestore.Visibility = (index == 0) ? Visibility.Visible : Visibility.Collapsed;
                _actExtract.Visibility = (index == 1) ? Visibility.Visible : Visibility.Collapsed;
                _actMerge.Visibility = (index == 2) ? Visibility.Visible : Visibility.Collapsed;
            }
            SyncButtons();
        }

        /// <summary>
        /// The selected tab gets the Accent fill with dark OnAccent text; the others are
        /// transparent with Muted text.
        /// </summary>
        void SkinTab(System.Windows.Controls.Border b, bool on)
        {
            if (b == null) return;
            b.Background = on ? Accent : (Brush)Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            TextBlock t = b.Child as TextBlock;
            if (t != null) t.Foreground = on ? (Brush)OnAccent : (Brush)Muted;
        }

        void BuildRestorePage(StackPanel page)
        {
            // --- 当前选区卡片 ---
            StackPanel body;
            // Section returns the card and hands back its inner body panel through the out
            // parameter, so rows are added to body, not to the card.
            System.Windows.Controls.Border selCard = Section("当前选区", "", out body);
            _selText = Label("尚未选中曲线", 12, TextBrush, FontWeights.SemiBold);
            body.Children.Add(_selText);
            _hintText = Label("在画布上选中已转曲的文字，再点下方的「识别」。", 10.5, Muted, FontWeights.Normal);
            _hintText.TextWrapping = TextWrapping.Wrap;
            _hintText.Margin = new Thickness(0, 3, 0, 0);
            body.Children.Add(_hintText);
            Add(page as StackPanel, selCard, new Thickness(0, 0, 0, 10));

            // --- 识别参数 ---
            System.Windows.Controls.Border optCard = Section("识别参数", "默认值适用于多数转曲稿", out body);
            // The combo is assigned inline while being wrapped. ApplyOptions turns its
            // SelectedIndex 0–2 directly into Job.Scope.
            body.Children.Add(OptionRow("识别范围", _rangeCombo = Combo(new[] { "选中的对象", "当前页面", "整篇文档（逐页）" }, 0)));
            body.Children.Add(OptionRow("字间距", _spacingCombo = Combo(new[] { "用字距还原", "用空格填充" }, 0)));
            // 文字方向 · 字体处理
            System.Windows.Controls.Grid optGrid = new System.Windows.Controls.Grid();
            // A two-by-two grid: row 0 holds vertical text and single font, row 1 holds keep
            // spaces and CJK/Latin spacing. The second column of each row is set with SetColumn(…,
            // 1).
            optGrid.Margin = new Thickness(2, 2, 0, 0);
            optGrid.ColumnDefinitions.Add(new ColumnDefinition());
            optGrid.ColumnDefinitions.Add(new ColumnDefinition());
            optGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            optGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _vertBox = Check("竖排文字（右→左逐列）", false);
            _vertBox.Margin = new Thickness(0, 0, 0, 7);
            optGrid.Children.Add(_vertBox);
            _singleFontBox = Check("整段同一字体（更快）", false);
            _singleFontBox.Margin = new Thickness(0, 0, 0, 7);
            System.Windows.Controls.Grid.SetColumn(_singleFontBox, 1);
            optGrid.Children.Add(_singleFontBox);
            _spaceBox = Check("保留空格（含英文）", true);
            _spaceBox.Margin = new Thickness(0, 0, 0, 2);
            System.Windows.Controls.Grid.SetRow(_spaceBox, 1);
            optGrid.Children.Add(_spaceBox);
            _cjkBox = Check("中英文间加空格", false);
            _cjkBox.Margin = new Thickness(0, 0, 0, 2);
            System.Windows.Controls.Grid.SetRow(_cjkBox, 1);
            System.Windows.Controls.Grid.SetColumn(_cjkBox, 1);
            optGrid.Children.Add(_cjkBox);
            body.Children.Add(optGrid);
            Add(page as StackPanel, optCard, new Thickness(0, 0, 0, 10));

            // --- 识别结果（可编辑）---
            System.Windows.Controls.Border resCard = Section("识别结果", "按字形顺序排列，个别字认错可手改", out body);
            System.Windows.Controls.Border resWrap = new System.Windows.Controls.Border();
            resWrap.Background = Brush("#0DFFFFFF"); resWrap.BorderBrush = Line;
            resWrap.BorderThickness = new Thickness(1); resWrap.CornerRadius = new CornerRadius(9);
            resWrap.Padding = new Thickness(9, 6, 9, 6);
            _resultBox = new TextBox();
            _resultBox.FontSize = 15;
            _resultBox.Foreground = TextBrush; _resultBox.CaretBrush = TextBrush;
            _resultBox.Background = Brushes.Transparent; _resultBox.BorderThickness = new Thickness(0);
            _resultBox.Padding = new Thickness(0);
            // Editing the result text re-evaluates button state; SyncButtons keys only on _busy
            // and the glyph count, not on the text.
            _resultBox.TextChanged += delegate { SyncButtons(); };
            resWrap.Child = _resultBox;
            body.Children.Add(resWrap);
            Add(page as StackPanel, resCard, new Thickness(0, 0, 0, 10));

            // --- 底部动作栏按钮（识别 / 还原）---
            _btnRecognize = Btn("识 别", true, delegate { OnRecognize(); });
            _btnRecognize.Margin = new Thickness(0, 0, 5, 0);
            _actRestore.Children.Add(_btnRecognize);
            _btnRebuild = Btn("还原为文字", false, delegate { OnRebuild(); });
            _btnRebuild.Margin = new Thickness(5, 0, 0, 0);
            _actRestore.Children.Add(_btnRebuild);

            // --- 字形预览条 ---
            _previewWrap = CardBorder();
            _previewWrap.Padding = new Thickness(6);
            _previewWrap.Visibility = Visibility.Collapsed;
            Add(page as StackPanel, _previewWrap, new Thickness(0, 0, 0, 10));

            // --- 字体补装提示 + 补装按钮 ---
            System.Windows.Controls.Border fpCard = CardBorder();
            StackPanel fpBody = new StackPanel();
            TextBlock fpTitle = Label("本机没有原字体？", 11.5, TextBrush, FontWeights.SemiBold);
            fpBody.Children.Add(fpTitle);
            TextBlock fpDesc = Label("字回只比对本机已装的字体，没法凭字形反推出没装的字体名。装一批免费可商用字库"
                + "（思源黑体等）能提高命中率；自己有的字体放进字体目录也能一键装机。", 10.5, Muted, FontWeights.Normal);
            fpDesc.TextWrapping = TextWrapping.Wrap;
            fpDesc.Margin = new Thickness(0, 4, 0, 6);
            fpBody.Children.Add(fpDesc);
            System.Windows.Controls.Grid fpRow = new System.Windows.Controls.Grid();
            fpRow.ColumnDefinitions.Add(new ColumnDefinition());
            fpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _fontTip = Label("", 10.5, Muted, FontWeights.Normal);
            _fontTip.TextTrimming = TextTrimming.CharacterEllipsis;
            _fontTip.VerticalAlignment = VerticalAlignment.Center;
            fpRow.Children.Add(_fontTip);
            // The font-pack link starts a background install; _fontTip shows the cache folder
            // afterwards and UpdateFontTip's summary after each recognize.
            TextBlock fpBtn = Link("补装字体", delegate { OnFontPack(); });
            System.Windows.Controls.Grid.SetColumn(fpBtn, 1);
            fpBtn.Margin = new Thickness(10, 0, 0, 0);
            fpRow.Children.Add(fpBtn);
            fpBody.Children.Add(fpRow);
            fpCard.Child = fpBody;
            Add(page as StackPanel, fpCard, new Thickness(0, 0, 0, 10));

            // --- 行数 + 匹配字体 ---
            System.Windows.Controls.Grid metaRow = new System.Windows.Controls.Grid();
            metaRow.Margin = new Thickness(2, 0, 0, 6);
            metaRow.ColumnDefinitions.Add(new ColumnDefinition());
            metaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // RenderLines replaces this with the current line count.
            _lineCountText = Label("0 行文字", 12.5, TextBrush, FontWeights.Bold);
            metaRow.Children.Add(_lineCountText);

            // 「匹配字体」按钮
            TextBlock matchLink = Link("匹配字体", delegate { OnMatchFonts(); });
            System.Windows.Controls.Grid.SetColumn(matchLink, 1);
            metaRow.Children.Add(matchLink);
            Add(page as StackPanel, metaRow, new Thickness(0, 0, 0, 6));

            // 合成段落——选中多行时把行间距一致、左对齐的行合成一个段落文本
            _paraBox = Check("合成段落：行距一致、左对齐的多行生成一个段落文本", false);
            _paraBox.Margin = new Thickness(2, 0, 0, 6);
            page.Children.Add(_paraBox);

            // 「统一字体」——全文字体不一致时一键拉齐
            System.Windows.Controls.Grid unifyRow = new System.Windows.Controls.Grid();
            unifyRow.Margin = new Thickness(2, 0, 0, 8);
            unifyRow.ColumnDefinitions.Add(new ColumnDefinition());
            unifyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            System.Windows.Controls.Border unifyWrap = new System.Windows.Controls.Border();
            unifyWrap.Background = Card; unifyWrap.BorderBrush = Line;
            unifyWrap.BorderThickness = new Thickness(1); unifyWrap.CornerRadius = new CornerRadius(7);
            unifyWrap.Padding = new Thickness(8, 5, 8, 5);
            // OnUnifyFont reads this box. Text trimmed to empty reapplies each line's own matched
            // font; anything else is applied to every line.
            _unifyBox = new TextBox();
            _unifyBox.FontSize = 11.5;
            _unifyBox.Foreground = TextBrush; _unifyBox.CaretBrush = TextBrush;
            _unifyBox.Background = Brushes.Transparent; _unifyBox.BorderThickness = new Thickness(0);
            _unifyBox.Padding = new Thickness(0);
            unifyWrap.Child = _unifyBox;
            unifyRow.Children.Add(unifyWrap);
            System.Windows.Controls.Border unifyBtn = Btn("统一", false, delegate { OnUnifyFont(); });
            unifyBtn.Margin = new Thickness(8, 0, 0, 0);
            unifyBtn.Padding = new Thickness(16, 7, 16, 7);
            System.Windows.Controls.Grid.SetColumn(unifyBtn, 1);
            unifyRow.Children.Add(unifyBtn);
            Add(page as StackPanel, unifyRow, new Thickness(0, 0, 0, 4));
            TextBlock unifyTip = Label("全部统一为…（搜索字体，留空=用各行的匹配结果）", 10, Muted, FontWeights.Normal);
            Add(page as StackPanel, unifyTip, new Thickness(2, 0, 0, 8));

            // 对比图放大控件（默认 100%，可自行调节）
            System.Windows.Controls.Grid zoomRow = new System.Windows.Controls.Grid();
            zoomRow.Margin = new Thickness(2, 0, 0, 8);
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition());
            zoomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            TextBlock zoomLabel = Label("对比图大小", 11.5, Muted, FontWeights.Normal);
            zoomLabel.VerticalAlignment = VerticalAlignment.Center;
            zoomRow.Children.Add(zoomLabel);
            _zoomSlider = new Slider();
            // The value is a percentage from 40 to 300. It is set to 100 before ValueChanged is
            // hooked, so building the slider does not call ApplyZoom.
            _zoomSlider.Minimum = 40; _zoomSlider.Maximum = 300; _zoomSlider.Value = 100;
            _zoomSlider.Height = 20;
            try { _zoomSlider.Template = (ControlTemplate)XamlReader.Parse(SliderTemplate); }
            catch { }
            _zoomSlider.VerticalAlignment = VerticalAlignment.Center;
            _zoomSlider.Margin = new Thickness(8, 0, 8, 0);
            _zoomSlider.ValueChanged += delegate { ApplyZoom(); };
            System.Windows.Controls.Grid.SetColumn(_zoomSlider, 1);
            zoomRow.Children.Add(_zoomSlider);
            _zoomText = Label("100%", 10.5, Muted, FontWeights.Normal);
            _zoomText.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(_zoomText, 2);
            zoomRow.Children.Add(_zoomText);
            Add(page as StackPanel, zoomRow, new Thickness(0, 0, 0, 8));

            System.Windows.Controls.Border listCard = CardBorder();
            listCard.Padding = new Thickness(6, 6, 6, 6);
            // Per-line cards from RenderLines go into this panel.
            _glyphList = new StackPanel();
            listCard.Child = _glyphList;
            Add(page as StackPanel, listCard, new Thickness(0, 0, 0, 10));

            // Passed to Job.Rebuild as its keep-original flag.
            _keepBox = Check("保留原曲线（原始对象可见）", false);
            _keepBox.Margin = new Thickness(2, 0, 0, 8);
            page.Children.Add(_keepBox);

            // 更多选项
            System.Windows.Controls.Border advCard = CardBorder();
            StackPanel adv = new StackPanel();
            TextBlock advTitle = Link("更多选项", delegate { });
            advTitle.FontSize = 11;
            adv.Children.Add(advTitle);
            StackPanel advBody = new StackPanel();
            advBody.Margin = new Thickness(0, 8, 0, 0);
            adv.Children.Add(advBody);
            advBody.Children.Add(OptionRow("语言", _langCombo = Combo(
                new[] { "中文 + English", "仅中文", "仅英文" }, 0)));
            // Checked by default; ApplyOptions copies it into Job.HideOriginals.
            _hideBox = Check("恢复后隐藏原转曲对象", true);
            _hideBox.Margin = new Thickness(2, 0, 0, 4);
            advBody.Children.Add(_hideBox);
            TextBlock advNote = Label("原路径始终保留。只恢复部分行时，原稿保持可见。", 10, Muted, FontWeights.Normal);
            advNote.TextWrapping = TextWrapping.Wrap;
            advNote.Margin = new Thickness(2, 0, 0, 8);
            advBody.Children.Add(advNote);
            StackPanel advRow = new StackPanel();
            advRow.Orientation = System.Windows.Controls.Orientation.Horizontal;
            advRow.Margin = new Thickness(2, 0, 0, 6);
            TextBlock refreshLink = Link("刷新本机字体", delegate { OnRefreshFonts(); });
            TextBlock checkLink = Link("检查更新", delegate { OnCheckUpdate(); });
            checkLink.Margin = new Thickness(14, 0, 0, 0);
            TextBlock websiteLink = Link("官方网站", delegate { OnWebsite(); });
            websiteLink.Margin = new Thickness(14, 0, 0, 0);
            TextBlock doLink = Link("立即更新", delegate { OnDoUpdate(); });
            doLink.Margin = new Thickness(14, 0, 0, 0);
            doLink.Visibility = Visibility.Collapsed;   // 检查到新版本后才显示
            _updateLink = doLink;
            advRow.Children.Add(refreshLink);
            advRow.Children.Add(checkLink);
            advRow.Children.Add(websiteLink);
            advRow.Children.Add(doLink);
            advBody.Children.Add(advRow);
            TextBlock advTip = Label("低把握结果需校对；字体候选需与原稿对照确认。", 10, Muted, FontWeights.Normal);
            advTip.TextWrapping = TextWrapping.Wrap;
            advBody.Children.Add(advTip);

            advCard.Child = adv;
            Add(page as StackPanel, advCard, new Thickness(0, 0, 0, 4));

        }

        void BuildExtractPage(StackPanel page)
        {
            // --- 功能说明 ---
            StackPanel body;
            // The extract page only reads: it runs the same Recognize as the restore tab and shows
            // the text in a read-only box.
            System.Windows.Controls.Border desc = Section("怎么用", "只取文字，不改画布、不还原对象", out body);
            TextBlock b1 = Label("在画布上选中转曲文字，点底部「提取文字」。结果可直接复制粘贴到别处。", 10.5, Muted, FontWeights.Normal);
            b1.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(b1);
            Add(page as StackPanel, desc, new Thickness(0, 0, 0, 10));

            // --- 结果 ---
            System.Windows.Controls.Border resCard = Section("提取结果", "可直接全选复制", out body);
            System.Windows.Controls.Border box = new System.Windows.Controls.Border();
            box.Background = Brush("#0DFFFFFF"); box.BorderBrush = Line;
            box.BorderThickness = new Thickness(1); box.CornerRadius = new CornerRadius(9);
            box.Padding = new Thickness(9, 7, 9, 7);
            // Read-only but still selectable, so the user can copy part of the text by hand;
            // AcceptsReturn and Wrap let multi-line results show as lines.
            _extractBox = new TextBox();
            _extractBox.FontSize = 13.5; _extractBox.AcceptsReturn = true;
            _extractBox.TextWrapping = TextWrapping.Wrap; _extractBox.Height = 150;
            _extractBox.IsReadOnly = true;
            _extractBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _extractBox.Foreground = TextBrush; _extractBox.Background = Brushes.Transparent;
            _extractBox.BorderThickness = new Thickness(0);
            box.Child = _extractBox;
            body.Children.Add(box);

            _extractTip = Label("", 10.5, Muted, FontWeights.Normal);
            _extractTip.TextWrapping = TextWrapping.Wrap;
            _extractTip.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(_extractTip);
            Add(page as StackPanel, resCard, new Thickness(0, 0, 0, 10));

            // --- 复制按钮（页内）+ 提取文字（底部动作栏）---
            System.Windows.Controls.Border copyBtn = Btn("复制文本", false, delegate { OnCopyText(); });
            Add(page as StackPanel, copyBtn, new Thickness(0, 0, 0, 4));
            System.Windows.Controls.Border extractBtn = Btn("提取文字", true, delegate { OnExtract(); });
            _actExtract.Children.Add(extractBtn);
        }

        void BuildMergePage(StackPanel page)
        {
            // --- 功能说明 ---
            StackPanel body;
            // The merge page has no options; its two buttons act on the current selection
            // synchronously and report to _mergeLog.
            System.Windows.Controls.Border desc = Section("合并 / 拆分", "合并：多段可编辑文字 → 一段；拆分：一段 → 每字一个对象", out body);
            TextBlock b1 = Label("先在图稿上选中需要处理的文字对象，再点底部对应按钮。", 10.5, Muted, FontWeights.Normal);
            b1.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(b1);
            Add(page as StackPanel, desc, new Thickness(0, 0, 0, 10));

            // --- 日志 ---
            StackPanel logBody;
            System.Windows.Controls.Border logCard = Section("处理日志", "", out logBody);
            _mergeLog = Label("", 10.5, Muted, FontWeights.Normal);
            _mergeLog.TextWrapping = TextWrapping.Wrap;
            logBody.Children.Add(_mergeLog);
            Add(page as StackPanel, logCard, new Thickness(0, 0, 0, 4));

            // --- 底部动作栏按钮（合并 + 按字拆分）---
            System.Windows.Controls.Border mergeBtn = Btn("合并为一个对象", true, delegate { OnMergeText(); });
            mergeBtn.Margin = new Thickness(0, 0, 5, 0);
            _actMerge.Children.Add(mergeBtn);
            System.Windows.Controls.Border splitBtn = Btn("按字拆分", false, delegate { OnSplitText(); });
            splitBtn.Margin = new Thickness(5, 0, 0, 0);
            _actMerge.Children.Add(splitBtn);
        }

        CheckBox Check(string caption, bool on)
        {
            // Each checkbox parses its own copy of CheckTemplate. The template fixes the caption
            // colour to white, which is why Foreground is also set to white here.
            CheckBox cb = new CheckBox();
            cb.Content = caption;
            cb.IsChecked = on;
            cb.FontSize = 11.5;
            cb.Foreground = TextBrush;
            cb.VerticalContentAlignment = VerticalAlignment.Center;
            try
            {
                cb.Template = (ControlTemplate)XamlReader.Parse(CheckTemplate);
            }
            catch { }
            return cb;
        }

        /// <summary>
        /// Every combo is 150 wide, so option rows line up. SelectedIndex is set before the
        /// template is applied.
        /// </summary>
        ComboBox Combo(string[] items, int index)
        {
            ComboBox c = new ComboBox();
            foreach (string it in items) c.Items.Add(it);
            c.SelectedIndex = index; c.FontSize = 11.5; c.Width = 150; c.Height = 26;
            c.Background = Brush("#26FFFFFF"); c.Foreground = TextBrush; c.BorderBrush = Line;
            c.VerticalContentAlignment = VerticalAlignment.Center;
            try
            {
                c.Template = (ControlTemplate)XamlReader.Parse(ComboTemplate);
            }
            catch { }

            // 弹出列表逐项容器：背景透明 + 文字白 + 悬停/选中态高亮
            // （逐项容器不继承列表背景，必须走 ItemContainerStyle）
            try
            {
                // Item containers do not inherit the popup's background, so a style is needed. The
                // selected trigger comes after the hover trigger, so when both apply the selected
                // colour wins.
                Style itemStyle = new Style(typeof(ComboBoxItem));
                itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
                itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 6, 9, 6)));
                itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
                Trigger hover = new Trigger();
                hover.Property = ComboBoxItem.IsMouseOverProperty; hover.Value = true;
                hover.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#2EFFFFFF")));
                itemStyle.Triggers.Add(hover);
                Trigger sel = new Trigger();
                sel.Property = ComboBoxItem.IsSelectedProperty; sel.Value = true;
                sel.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#4D6EE7FF")));
                itemStyle.Triggers.Add(sel);
                c.ItemContainerStyle = itemStyle;
            }
            catch { }
            return c;
        }

        Grid OptionRow(string caption, ComboBox combo)
        {
            // Auto label column plus a star column for the combo, which is left-aligned so it
            // keeps its 150 width instead of stretching.
            Grid row = new Grid();
            row.Margin = new Thickness(2, 0, 0, 8);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock label = Label(caption, 11.5, Muted, FontWeights.Normal);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            combo.HorizontalAlignment = HorizontalAlignment.Left;
            combo.Margin = new Thickness(8, 0, 0, 0);
            System.Windows.Controls.Grid.SetColumn(combo, 1);
            row.Children.Add(combo);
            return row;
        }

        void ApplyOptions()
        {
            // Every read is null-guarded. A combo with no selection (-1) falls back to 0, and
            // SpacingMode is 1 only when the second item is chosen.
            _job.Scope = (_rangeCombo != null && _rangeCombo.SelectedIndex >= 0) ? _rangeCombo.SelectedIndex : 0;
            _job.ForceVertical = _vertBox != null && _vertBox.IsChecked == true;
            _job.SingleFont = _singleFontBox != null && _singleFontBox.IsChecked == true;
            _job.SpacingMode = (_spacingCombo != null && _spacingCombo.SelectedIndex == 1) ? 1 : 0;
            _job.KeepSpaces = _spaceBox != null && _spaceBox.IsChecked == true;
            _job.CjkLatinSpace = _cjkBox != null && _cjkBox.IsChecked == true;
            _job.HideOriginals = _hideBox != null && _hideBox.IsChecked == true;
            _job.ParagraphMode = _paraBox != null && _paraBox.IsChecked == true;
            int lang = (_langCombo != null && _langCombo.SelectedIndex >= 0) ? _langCombo.SelectedIndex : 0;
            // Language index 2 maps to "en-US", index 1 to "zh-Hans-CN", and index 0 to an empty
            // string.
            _job.OcrLang = (lang == 2) ? "en-US" : ((lang == 1) ? "zh-Hans-CN" : "");
        }

        // ---------------- UI 小工具 ----------------
        static TextBlock Label(string text, double size, Brush fg, FontWeight w)
        {
            // Labels default to NoWrap; callers that need wrapping set TextWrapping after
            // creation.
            return new TextBlock
            {
                Text = text, FontSize = size, Foreground = fg, FontWeight = w,
                TextWrapping = TextWrapping.NoWrap
            };
        }

        static void Add(Panel p, UIElement e, Thickness m)
        {
            // Only FrameworkElements have a Margin, so other UIElements are appended unchanged.
            if (e is FrameworkElement) ((FrameworkElement)e).Margin = m;
            p.Children.Add(e);
        }

        static System.Windows.Controls.Border CardBorder()
        {
            // Direction 270 with depth 3 puts the shadow straight below the card; the low opacity
            // keeps it soft over the dark background.
            System.Windows.Controls.Border b = new System.Windows.Controls.Border();
            // 像素级玻璃：浅色面 + 1px 发光顶边 + 柔和投影 = 浮雕感
            b.Background = Glass; b.BorderBrush = GlassRim;
            b.BorderThickness = new Thickness(1); b.CornerRadius = new CornerRadius(16);
            b.Padding = new Thickness(13, 11, 13, 12);
            // 投影：让玻璃卡片浮起来
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.BlurRadius = 14; shadow.ShadowDepth = 3; shadow.Direction = 270;
            shadow.Opacity = 0.22; shadow.Color = Colors.Black;
            b.Effect = shadow;
            return b;
        }

        // 带标题的分组卡片（浮雕玻璃 + 子标题）
        static System.Windows.Controls.Border Section(string title, string sub, out StackPanel body)
        {
            // Padding here overrides the CardBorder default. The subtitle line is added only when
            // sub is non-empty, and body is always created and placed last.
            System.Windows.Controls.Border card = CardBorder();
            card.Padding = new Thickness(12, 9, 12, 11);
            StackPanel panel = new StackPanel();
            panel.Children.Add(Label(title, 11.5, TextBrush, FontWeights.Bold));
            if (sub != null && sub.Length > 0)
            {
                TextBlock s = Label(sub, 10.0, Muted, FontWeights.Normal);
                s.Margin = new Thickness(0, 2, 0, 0);
                s.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(s);
            }
            body = new StackPanel();
            body.Margin = new Thickness(0, 7, 0, 0);
            panel.Children.Add(body);
            card.Child = panel;
            return card;
        }

        System.Windows.Controls.Border Btn(string caption, bool primary, Action onClick)
        {
            // A Border acts as the button. Primary uses the Accent fill and dark text; secondary
            // uses Glass with white text.
            System.Windows.Controls.Border b = new System.Windows.Controls.Border();
            b.CornerRadius = new CornerRadius(14);
            b.Cursor = Cursors.Hand;
            b.Padding = new Thickness(10, 11, 10, 11);
            if (primary)
            {
                b.Background = Accent; b.BorderBrush = Brush("#66FFFFFF"); b.BorderThickness = new Thickness(1);
            }
            else
            {
                b.Background = Glass; b.BorderBrush = Brush("#59FFFFFF"); b.BorderThickness = new Thickness(1);
            }
            TextBlock t = new TextBlock();
            t.Text = caption; t.FontSize = 13.5; t.FontWeight = FontWeights.SemiBold;
            t.Foreground = primary ? (Brush)OnAccent : (Brush)TextBrush;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            b.Child = t;
            Brush normal = primary ? Accent : (Brush)Glass;
            // Hover only lightens enabled buttons, but leaving always restores the normal fill.
            // The click runs on MouseLeftButtonUp only when the button is enabled and an action
            // was given.
            b.MouseEnter += delegate { if (b.IsEnabled) b.Background = primary ? AccentHover : (Brush)CardHover; };
            b.MouseLeave += delegate { b.Background = normal; };
            b.MouseLeftButtonUp += delegate { if (b.IsEnabled && onClick != null) onClick(); };
            return b;
        }

        static TextBlock Link(string caption, Action onClick)
        {
            // A plain underlined TextBlock acting as a link; it has no enabled state, so handlers
            // reached from it check _busy themselves.
            TextBlock t = new TextBlock();
            t.Text = caption; t.FontSize = 11.5; t.FontWeight = FontWeights.SemiBold;
            t.Foreground = AccentText; t.Cursor = Cursors.Hand;
            t.TextDecorations = TextDecorations.Underline;
            t.MouseLeftButtonUp += delegate { if (onClick != null) onClick(); };
            return t;
        }

        // ---------------- 授权 ----------------
        void UpdateLicense()
        {
            string why;
            int left;
            // License.Usable supplies the display text in why; the remaining count in left is not
            // shown here.
            bool ok = License.Usable(out why, out left);
            if (_licText != null)
            {
                _licText.Text = why;
                // 已激活 = 强调色；其他可用状态 = 白字；不可用 = 警示色
                _licText.Foreground = ok ? (why.StartsWith("已激活") ? (Brush)AccentText : TextBrush) : Warn;
            }
        }

        /// <summary>
        /// 开始识别前的授权校验：当前不可用时，联网版先复验一次，
        /// 仍不通过则弹出激活框。返回 true 表示可以继续。
        /// </summary>
        bool EnsureLicensed()
        {
            string why;
            int left;
            // The fast path: when the licence is already usable no network call is made.
            if (License.Usable(out why, out left)) return true;

            /* 当前不可用——若是联网版，先强制复验一次再拦 */
            if (License.IsOnlineActivated()
                && License.VerifyUrl != null && License.VerifyUrl.Length > 0)
            {
                try
                {
                    string note;
                    if (License.OnlineVerify(out note)
                        && License.Usable(out why, out left))
                        return true;                 // 复验通过，放行
                    // When the re-check fails, the server's note replaces the local reason, so the
                    // log shows why it failed.
                    if (note != null && note.Length > 0) why = note;
                }
                catch { }
            }

            // The activation dialog is modal, so execution waits here. The return value is a fresh
            // Usable check, so activating inside the dialog lets the blocked action continue
            // immediately.
            SetLog(why + "，请输入激活码后继续使用。", false);
            OnActivate();                            // 直接弹出输入框，省得用户再找入口
            UpdateLicense();
            return License.Usable(out why, out left);
        }

        void OnBuy()
        {
            // With a buy URL, the shell opens it and the method returns. If there is none or the
            // launch throws, it falls through to a message box with the contact text or a fixed
            // fallback.
            if (License.BuyUrl != null && License.BuyUrl.Length > 0)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(License.BuyUrl) { UseShellExecute = true });
                    return;
                }
                catch { }
            }
            string where = (License.Contact != null && License.Contact.Length > 0)
                ? License.Contact : "请联系插件作者购买激活码";
            MessageBox.Show(where, "购买字回", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        void OnActivate()
        {
            // A separate modal window built in code; SizeToContent.Height lets the panel set its
            // height at the fixed 430 width.
            Window w = new Window();
            w.Title = "激活 字回"; w.Width = 430; w.SizeToContent = SizeToContent.Height;
            w.ResizeMode = ResizeMode.NoResize; w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.Background = Bg; w.ShowInTaskbar = false;

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(20, 18, 20, 18);
            TextBlock hint = Label("激活码", 16, TextBrush, FontWeights.Bold);
            panel.Children.Add(hint);
            TextBlock tip = Label("不需要机器码，直接把激活码粘贴到下框即可；换电脑、重装系统都能激活。"
                + "一张码只能用一次（联网版记账），重装后提示「使用过」就让店主在后台点「重置」。", 11, Muted, FontWeights.Normal);
            tip.TextWrapping = TextWrapping.Wrap;
            tip.Margin = new Thickness(0, 6, 0, 10);
            panel.Children.Add(tip);

            TextBox box = new TextBox();
            box.FontSize = 12.5; box.Height = 34; box.Margin = new Thickness(0, 10, 0, 6);
            // CharacterCasing.Upper turns typed letters to upper case as they are entered.
            box.TextAlignment = TextAlignment.Center; box.CharacterCasing = CharacterCasing.Upper;
            box.Background = Card; box.Foreground = Accent; box.CaretBrush = Accent;
            box.BorderBrush = Line; box.BorderThickness = new Thickness(1);
            box.Padding = new Thickness(6);
            box.ToolTip = "形如 ZH-20271231-K7M2-XXXX-XXXX-XXXX-XXXX";
            panel.Children.Add(box);

            TextBlock err = Label("", 11, Warn, FontWeights.Normal);
            err.TextWrapping = TextWrapping.Wrap;
            err.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(err);

            // The click logic is attached separately because a lambda in okBtn's own initializer
            // could not reference okBtn before it is assigned. The button caption depends on
            // whether a verify URL is configured.
            Border okBtn = Btn(License.VerifyUrl != null && License.VerifyUrl.Length > 0 ? "联网激活" : "确认激活", true, delegate { });
            okBtn.MouseLeftButtonUp += delegate
            {
                string code = box.Text;
                // The button is disabled and a wait message shown before the request goes to a
                // pool thread.
                okBtn.IsEnabled = false;
                err.Text = "正在联网校验，请稍候…";
                /* 联网请求可能卡住（断网/服务器无响应），放后台线程，结束后回 UI 线程收尾。 */
                Task.Run(delegate
                {
                    string why;
                    bool ok = License.OnlineActivate(code, out why);
                    // The result is marshalled back to the dialog's thread. Success refreshes the
                    // licence label, closes the dialog and logs; failure shows the reason and
                    // re-enables the button for another try.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (ok)
                        {
                            UpdateLicense();
                            w.Close();
                            SetLog("激活成功", true);
                        }
                        else
                        {
                            err.Text = why; okBtn.IsEnabled = true;
                        }
                    }), DispatcherPriority.Background);
                });
            };
            panel.Children.Add(okBtn);

            Border cancelBtn = Btn("稍后再说", false, delegate { w.Close(); });
            cancelBtn.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(cancelBtn);

            w.Content = panel;
            // Setting Owner keeps the dialog tied to the host window; without a window the dialog
            // opens unowned.
            Window owner = Window.GetWindow(this);
            if (owner != null) w.Owner = owner;
            w.ShowDialog();
            // Runs after ShowDialog returns, however the dialog was closed.
            UpdateLicense();
        }

        // ---------------- 操作 ----------------
        void OnRecognize()
        {
            if (_busy) return;
            if (!EnsureLicensed()) return;
            // Old results are cleared and the options re-read before the selection is captured, so
            // stale glyphs and settings never mix with the new run.
            _job.Clear();
            ApplyOptions();
            _resultBox.Text = "";
            _glyphList.Children.Clear();
            _previewWrap.Visibility = Visibility.Collapsed;

            // When RefreshSelection reports nothing usable, its Message is logged and the method
            // stops before going busy.
            if (!_job.RefreshSelection())
            {
                SetLog(_job.Message, false);
                UpdateSelCard();
                return;
            }
            UpdateSelCard();
            SetBusy(true, "正在识别文字…");

            // Recognition runs on a pool thread. An exception is turned into Job.Message and
            // written to the error log instead of escaping the task.
            Task t = Task.Run(delegate
            {
                try { _job.Recognize(); }
                catch (Exception ex)
                {
                    _job.Message = "识别出错：" + ex.Message;
                    WriteErrLog("Recognize", ex);
                }
            });
            // ContinueWith runs once the task ends either way. The UI updates are posted to the
            // dispatcher, busy is cleared first, then text, line cards, preview, selection card,
            // font tip and the log.
            t.ContinueWith(delegate(Task prev)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    _resultBox.Text = _job.Text;
                    RenderLines();
                    RenderPreview();
                    UpdateSelCard();
                    UpdateFontTip();
                    SetLog(_job.Message, _job.OcrOk);
                }), DispatcherPriority.Background);
            });
        }

        void OnFontPack()
        {
            if (_busy) return;
            SetBusy(true, "正在补装字体，第一次会下载几十 MB，请稍候…");
            Task.Run(delegate
            {
                string msg = "";
                try
                {
                    // InstallPack calls the progress delegate from the worker, so each message is
                    // posted to the dispatcher before touching _logText.
                    msg = FontPack.InstallPack(OcrClient.AddonDir,
                        delegate(string s)
                        {
                            /* 下载过程中把进度推回主线程的状态栏，别让用户以为冻住了 */
                            Dispatcher.BeginInvoke(new Action(delegate { SetLog(s, true); }),
                                DispatcherPriority.Background);
                        });
                }
                catch (Exception ex)
                {
                    msg = "补装字体出错：" + ex.Message;
                    WriteErrLog("FontPack", ex);
                }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    SetLog(msg, true);
                    // After an install, _fontTip shows the font cache folder in place of the last
                    // match summary.
                    if (_fontTip != null) _fontTip.Text = "字体缓存：" + FontPack.CacheDir();
                }), DispatcherPriority.Background);
            });
        }

        // 识别后提示：有多少字在本机找不到合适字体，最接近的是哪一款
        void UpdateFontTip()
        {
            if (_fontTip == null) return;
            int missing = 0;
            string best = "";
            float bestScore = 0f;
            // Only glyphs flagged FontMissing are counted, and the best score is taken only among
            // their candidates. Keys are split at '|' and only the part before it is shown.
            foreach (Glyph g in _job.Glyphs)
            {
                if (g.FontMissing)
                {
                    missing++;
                    if (g.FamilyScores != null)
                        foreach (KeyValuePair<string, float> kv in g.FamilyScores)
                        {
                            if (kv.Value > bestScore)
                            {
                                bestScore = kv.Value;
                                best = kv.Key.Split('|')[0];
                            }
                        }
                }
            }
            // Example: two missing glyphs whose candidates include "A|x"=0.62 and "B|y"=0.71 give
            // best "B" and (int)Math.Round(71.0)=71%. With no glyphs at all the tip is cleared.
            if (_job.Glyphs.Count == 0) { _fontTip.Text = ""; return; }
            if (missing == 0) { _fontTip.Text = "字体都在本机，匹配正常"; return; }
            string msg = "有 " + missing + " 个字没匹配到合适字体";
            if (best.Length > 0) msg += "，最接近 " + best + "（" + (int)Math.Round(bestScore * 100) + "%）";
            msg += "，本机可能缺原字体";
            _fontTip.Text = msg;
        }

        void OnRebuild()
        {
            if (_busy) return;
            if (!EnsureLicensed()) return;
            string err = null;
            int n = 0;
            ApplyOptions();
            // Rebuild runs synchronously on the UI thread. It returns the number of characters
            // restored and may set err; any exception becomes err and is logged.
            try { n = _job.Rebuild(_resultBox.Text, _keepBox.IsChecked == true, out err); }
            catch (Exception ex)
            {
                err = "还原出错：" + ex.Message;
                WriteErrLog("Rebuild", ex);
            }
            // An empty err means success, and the message becomes the restored count. The log is
            // shown as success only when n is above zero.
            if (err == null || err.Length == 0) err = "已还原 " + n + " 个字";
            SetLog(err, n > 0);
            if (n > 0) UpdateSelCard();
        }

        void OnExtract()
        {
            if (_busy) return;
            if (!EnsureLicensed()) return;
            _job.Clear();
            ApplyOptions();
            // Same flow as OnRecognize, but a selection failure is also shown in the extract
            // page's own tip.
            if (!_job.RefreshSelection())
            {
                if (_extractTip != null) _extractTip.Text = _job.Message;
                SetLog(_job.Message, false);
                UpdateSelCard();
                return;
            }
            UpdateSelCard();
            SetBusy(true, "正在提取文字…");

            Task t = Task.Run(delegate
            {
                try { _job.Recognize(); }
                catch (Exception ex)
                {
                    _job.Message = "识别出错：" + ex.Message;
                    WriteErrLog("Extract", ex);
                }
            });
            t.ContinueWith(delegate(Task prev)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    // The restore tab shows what the job now holds, so a rebuild uses this text.
                    _resultBox.Text = _job.Text;
                    RenderLines();
                    RenderPreview();
                    string txt = _job.Text;
                    // With more than one line, the lines' texts are joined with CRLF; otherwise
                    // the job's whole Text is used as is.
                    if (_job.Lines != null && _job.Lines.Count > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < _job.Lines.Count; i++)
                        {
                            if (i > 0) sb.Append("\r\n");
                            sb.Append(_job.Lines[i].Text);
                        }
                        txt = sb.ToString();
                    }
                    if (_extractBox != null) _extractBox.Text = txt;
                    string msg = _job.Message;
                    // The message gains the line count and, when set, the first line's font name,
                    // for example "… · 3 行 · 字体约 X".
                    if (_job.Lines != null && _job.Lines.Count > 0)
                    {
                        msg = msg + " · " + _job.Lines.Count + " 行";
                        string font = _job.Lines[0].FontName;
                        if (!string.IsNullOrEmpty(font)) msg = msg + " · 字体约 " + font;
                    }
                    if (_extractTip != null) _extractTip.Text = msg;
                    SetLog(msg, _job.OcrOk);
                }), DispatcherPriority.Background);
            });
        }

        void OnCopyText()
        {
            // A null box or null text counts as empty, and nothing is copied.
            string txt = (_extractBox != null && _extractBox.Text != null) ? _extractBox.Text : "";
            if (txt.Length == 0) { SetLog("没有可复制的文字，请先提取", false); return; }
            try
            {
                // The second argument asks the clipboard to keep the text after this process
                // exits.
                Clipboard.SetDataObject(txt, true);
                SetLog("已复制到剪贴板", true);
            }
            catch (Exception ex) { SetLog("复制失败：" + ex.Message, false); }
        }

        void OnMergeText()
        {
            if (_busy) return;
            int merged = 0;
            string msg = "";
            // Merge and split run synchronously on the UI thread. The returned message goes to
            // both the page log and the shared status line, marked as success only when the count
            // is positive.
            try { msg = _job.MergeSelected(out merged); }
            catch (Exception ex) { msg = "合并出错：" + ex.Message; WriteErrLog("Merge", ex); }
            if (_mergeLog != null) _mergeLog.Text = msg;
            SetLog(msg, merged > 0);
        }

        void OnSplitText()
        {
            if (_busy) return;
            int split = 0;
            string msg = "";
            try { msg = _job.SplitSelected(out split); }
            catch (Exception ex) { msg = "拆分出错：" + ex.Message; WriteErrLog("Split", ex); }
            if (_mergeLog != null) _mergeLog.Text = msg;
            SetLog(msg, split > 0);
        }

        // 刷新本机字体缓存（装了/卸了新字体后，让插件重新读一次本机字体家族清单）
        void OnRefreshFonts()
        {
            if (_busy) return;
            SetBusy(true, "正在重扫本机字体…");
            Task.Run(delegate
            {
                string note = "";
                try
                {
                    // Reset clears the cached font list before WarmUp rescans it, so fonts
                    // installed or removed since startup are picked up; the new candidate count is
                    // reported.
                    FontMatcher.Reset();
                    FontMatcher.WarmUp();
                    note = "本机字体已更新，可用字体 " + FontMatcher.CandidateCount + " 款";
                }
                catch (Exception ex) { note = "刷新字体出错：" + ex.Message; WriteErrLog("RefreshFonts", ex); }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    SetLog(note, true);
                }), DispatcherPriority.Background);
            });
        }

        void OnCheckUpdate()
        {
            if (_busy) return;
            SetBusy(true, "正在检查更新…");
            Task.Run(delegate
            {
                UpdateInfo info = null;
                // Three outcomes: a null or failed result logs an error, no new version hides the
                // update link, and a new version is stored in _pendingUpdate and shown with its
                // notes.
                try { info = Updater.Check(); }
                catch (Exception ex) { WriteErrLog("CheckUpdate", ex); }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    if (info == null || !info.Ok)
                    {
                        SetLog(info == null ? "检查更新失败" : info.Error, false);
                        return;
                    }
                    if (!info.HasNew)
                    {
                        SetLog("已是最新版本（" + Updater.Version + "）", true);
                        if (_updateLink != null) _updateLink.Visibility = Visibility.Collapsed;
                        return;
                    }
                    _pendingUpdate = info;
                    string msg = "发现新版本 " + info.Version + "（当前 " + Updater.Version + "）";
                    if (!string.IsNullOrEmpty(info.Notes)) msg = msg + "：" + info.Notes;
                    SetLog(msg, true);
                    // The update link appears only when the new version has a download URL, since
                    // OnDoUpdate needs one.
                    if (_updateLink != null && !string.IsNullOrEmpty(info.Url))
                        _updateLink.Visibility = Visibility.Visible;
                }), DispatcherPriority.Background);
            });
        }

        void OnDoUpdate()
        {
            if (_busy) return;
            UpdateInfo info = _pendingUpdate;
            if (info == null || string.IsNullOrEmpty(info.Url))
            {
                SetLog("没有可用的下载地址，请先在 授权配置.txt 里填好 更新地址", false);
                return;
            }
            SetBusy(true, "正在下载新版本…");
            // The URL is copied to a local before the worker starts, so the worker does not read
            // _pendingUpdate again.
            string url = info.Url;
            Task.Run(delegate
            {
                string msg = "";
                bool ok = false;
                try
                {
                    // Download, Prepare and Run must happen in this order: Prepare needs the
                    // downloaded zip, and Run launches the script Prepare returns. Each progress
                    // callback is marshalled to the UI thread.
                    string zip = Updater.Download(url, delegate(int pct, long got, long total)
                    {
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // Sizes are shown in whole KB by integer division, for example
                            // 1,536,000 bytes gives 1500KB.
                            if (_logText != null) _logText.Text = "正在下载… " + pct + "%（" + (got / 1024) + "KB / " + (total / 1024) + "KB）";
                        }), DispatcherPriority.Background);
                    });
                    string script = Updater.Prepare(zip, OcrClient.AddonDir, delegate(string s)
                    {
                        Dispatcher.BeginInvoke(new Action(delegate { SetLog(s, true); }), DispatcherPriority.Background);
                    });
                    ok = Updater.Run(script);
                    msg = ok ? "新版本已准备好：关闭 CorelDRAW 后会自动替换（会弹一次管理员确认），替换完重新打开 CorelDRAW 即生效"
                             : "启动更新脚本失败：" + Updater.LastError;
                }
                catch (Exception ex) { msg = "更新失败：" + ex.Message; WriteErrLog("DoUpdate", ex); }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    SetLog(msg, ok);
                }), DispatcherPriority.Background);
            });
        }

        void OnWebsite()
        {
            string url = License.Website;
            if (string.IsNullOrEmpty(url))
            {
                SetLog("还没有配置官网地址：在插件目录的 授权配置.txt 里填 官网=https://…", false);
                return;
            }
            // Process.Start receives the configured URL string directly; launch errors are
            // reported in the log.
            try { Process.Start(url); SetLog("已打开官网：" + url, true); }
            catch (Exception ex) { SetLog("打开官网失败：" + ex.Message, false); }
        }

        void RenderLines()
        {
            // The list is rebuilt from scratch each time, so any edits in progress in old cards
            // are dropped.
            _glyphList.Children.Clear();
            if (_job.Lines == null || _job.Lines.Count == 0)
            {
                TextBlock empty = Label("还没有识别结果", 11.5, Muted, FontWeights.Normal);
                _glyphList.Children.Add(empty);
                if (_lineCountText != null) _lineCountText.Text = "0 行文字";
                return;
            }
            if (_lineCountText != null) _lineCountText.Text = _job.Lines.Count + " 行文字";
            for (int i = 0; i < _job.Lines.Count; i++)
            {
                _glyphList.Children.Add(LineCard(i));
            }
        }

        System.Windows.Controls.Border LineCard(int index)
        {
            // The card captures this TextLine and index. Checkbox and text edits write straight
            // into the line, and font chips apply by index.
            TextLine ln = _job.Lines[index];
            // —— 文字卡片：行序 + 启用开关 + 文本 ——
            System.Windows.Controls.Border card = new System.Windows.Controls.Border();
            card.Background = Bg; card.BorderBrush = Line; card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(9); card.Padding = new Thickness(8, 7, 8, 7);
            card.Margin = new Thickness(0, 0, 0, 6);
            StackPanel panel = new StackPanel();
            card.Child = panel;

            System.Windows.Controls.Grid row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock idx = Label((index + 1).ToString(), 10.5, Muted, FontWeights.Normal);
            idx.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(idx);

            CheckBox chk = new CheckBox();
            chk.IsChecked = ln.Enabled;
            chk.VerticalAlignment = VerticalAlignment.Center;
            chk.Checked += delegate { ln.Enabled = true; };
            chk.Unchecked += delegate { ln.Enabled = false; };
            System.Windows.Controls.Grid.SetColumn(chk, 1);
            row.Children.Add(chk);

            TextBox tb = new TextBox();
            tb.Text = ln.Text; tb.FontSize = 16; tb.FontWeight = FontWeights.SemiBold; tb.Foreground = TextBrush;
            tb.CaretBrush = TextBrush;
            tb.Background = Brushes.Transparent; tb.BorderThickness = new Thickness(0); tb.Padding = new Thickness(0);
            tb.TextWrapping = TextWrapping.Wrap;
            // Each keystroke writes the text back to the line and remaps glyph characters, so the
            // preview and rebuild follow the edit.
            tb.TextChanged += delegate { ln.Text = tb.Text; SyncLineGlyphs(ln); };
            System.Windows.Controls.Grid.SetColumn(tb, 2);
            row.Children.Add(tb);

            panel.Children.Add(row);

            // —— 缺字体提示 / 当前字体 ——
            if (ln.FontMissing)
            {
                TextBlock missingTip = Label("没有可靠字体，请手选", 10.5, AccentText, FontWeights.SemiBold);
                missingTip.Margin = new Thickness(40, 4, 0, 3);
                panel.Children.Add(missingTip);
            }
            else if (!string.IsNullOrEmpty(ln.FontName))
            {
                // The score shows as a percentage only when it is positive, for example 0.876
                // gives " · 88%".
                string sc = ln.Score > 0 ? " · " + (int)Math.Round(ln.Score * 100) + "%" : "";
                TextBlock curInfo = Label("当前字体：" + FontMatcher.DescribeFont(ln.FontName, ln.Bold, ln.Italic) + sc, 10.5, Muted, FontWeights.Normal);
                curInfo.Margin = new Thickness(40, 4, 0, 3);
                panel.Children.Add(curInfo);
            }

            // —— 候选字体平铺：点一下即应用 ——
            WrapPanel chipWrap = new WrapPanel();
            chipWrap.Margin = new Thickness(40, 2, 0, 4);
            if (ln.Candidates != null && ln.Candidates.Count > 0)
            {
                foreach (LineFontCandidate cand in ln.Candidates)
                {
                    // Each chip handler uses its own candidate. Clicking re-renders every card, so
                    // this card is replaced by a fresh one showing the new font.
                    LineFontCandidate c = cand;
                    string label = FontMatcher.DescribeFont(c.Family, c.Bold, c.Italic)
                        + (c.Score > 0 ? " · " + (int)Math.Round(c.Score * 100) + "%" : "");
                    System.Windows.Controls.Border chip = new System.Windows.Controls.Border();
                    chip.Background = Card; chip.BorderBrush = Line; chip.BorderThickness = new Thickness(1);
                    chip.CornerRadius = new CornerRadius(9); chip.Padding = new Thickness(8, 4, 8, 4);
                    chip.Margin = new Thickness(0, 0, 6, 4);
                    chip.Cursor = Cursors.Hand;
                    TextBlock chipText = Label(label, 10.5, TextBrush, FontWeights.Normal);
                    chip.Child = chipText;
                    // 悬停高亮
                    chip.MouseEnter += delegate { chip.Background = CardHover; };
                    chip.MouseLeave += delegate { chip.Background = Card; };
                    chip.MouseLeftButtonUp += delegate
                    {
                        _job.ApplyLineFont(index, c.Family, c.Bold, c.Italic);
                        RenderLines();
                        RenderPreview();
                        SetLog("第 " + (index + 1) + " 行字体改为 " + FontMatcher.DescribeFont(c.Family, c.Bold, c.Italic), true);
                    };
                    chipWrap.Children.Add(chip);
                }
            }
            else
            {
                chipWrap.Children.Add(Label("没有候选字体", 10.5, Muted, FontWeights.Normal));
            }
            panel.Children.Add(chipWrap);

            // —— 展开：手输字体名并应用 ——
            StackPanel picker = new StackPanel();
            picker.Orientation = System.Windows.Controls.Orientation.Horizontal;
            picker.Margin = new Thickness(40, 0, 0, 0);
            picker.Visibility = Visibility.Collapsed;
            System.Windows.Controls.Border searchWrap = new System.Windows.Controls.Border();
            searchWrap.Background = Card; searchWrap.BorderBrush = Line; searchWrap.BorderThickness = new Thickness(1);
            searchWrap.CornerRadius = new CornerRadius(7); searchWrap.Padding = new Thickness(6, 4, 6, 4);
            TextBox search = new TextBox();
            search.FontSize = 11; search.Width = 130; search.Foreground = TextBrush; search.CaretBrush = TextBrush;
            search.Background = Brushes.Transparent; search.BorderThickness = new Thickness(0); search.Padding = new Thickness(0);
            searchWrap.Child = search;
            picker.Children.Add(searchWrap);
            System.Windows.Controls.Border apply = Btn("应用", false, delegate
            {
                // Whitespace-only input is ignored. A typed family is applied with the line's
                // current bold and italic flags.
                string typed = search.Text == null ? "" : search.Text.Trim();
                if (typed.Length == 0) return;
                _job.ApplyLineFont(index, typed, ln.Bold, ln.Italic);
                RenderLines();
                RenderPreview();
                SetLog("第 " + (index + 1) + " 行字体改为 " + typed, true);
            });
            apply.Margin = new Thickness(6, 0, 0, 0);
            apply.Padding = new Thickness(12, 5, 12, 5);
            picker.Children.Add(apply);
            panel.Children.Add(picker);

            // The link only toggles the manual font picker's visibility; it does nothing else.
            TextBlock toggle = Link("对照 / 更换字体", delegate
            {
                picker.Visibility = (picker.Visibility == Visibility.Visible)
                    ? Visibility.Collapsed : Visibility.Visible;
            });
            toggle.FontSize = 10.5; toggle.Margin = new Thickness(40, 0, 0, 0);
            panel.Children.Add(toggle);

            return card;
        }

        // 用户改文字后，让字形跟着新文字走（预览和还原都会用到）
        void SyncLineGlyphs(TextLine ln)
        {
            // Characters are remapped only when the text length equals the glyph count. For
            // example, "ABC" edited to "ABD" over three glyphs sets glyph 2 to "D", while "ABCD"
            // over three glyphs changes nothing.
            if (ln.Glyphs == null || ln.Text == null) return;
            if (ln.Text.Length != ln.Glyphs.Count) return;
            for (int i = 0; i < ln.Glyphs.Count; i++)
                ln.Glyphs[i].Char = ln.Text.Substring(i, 1);
        }

        // 重新匹配字体（「匹配字体」按钮）
        void OnMatchFonts()
        {
            if (_busy) return;
            // Rematching needs glyphs from an earlier recognize.
            if (_job.Glyphs.Count == 0) { SetLog("请先识别", false); return; }
            SetBusy(true, "正在重新匹配字体…");
            bool failed = false;
            Task t = Task.Run(delegate
            {
                // failed is written on the worker and read in the continuation, which runs only
                // after the task has finished.
                try { MatchThunk(); }
                catch (Exception ex) { failed = true; _job.Message = "匹配字体出错：" + ex.Message; WriteErrLog("MatchFonts", ex); }
            });
            t.ContinueWith(delegate(Task prev)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetBusy(false, null);
                    RenderLines();
                    UpdateFontTip();
                    SetLog(failed ? _job.Message : "已重新匹配字体", !failed);
                }), DispatcherPriority.Background);
            });
        }

        void MatchThunk()
        {
            _job.Rematch();
        }

        // 『统一字体』——把所有文字行拉齐到同一款字体
        void OnUnifyFont()
        {
            if (_busy) return;
            string fam = _unifyBox == null || _unifyBox.Text == null ? "" : _unifyBox.Text.Trim();
            // An empty box reapplies each line's own FontName with its own bold/italic; lines
            // without a name are skipped. Only the line cards are redrawn on this path.
            if (fam.Length == 0)
            {
                /* 留空 = 恢复各行各自匹配的字体 */
                if (_job.Lines.Count > 0)
                {
                    for (int i = 0; i < _job.Lines.Count; i++)
                    {
                        TextLine ln = _job.Lines[i];
                        string orig = ln.FontName;
                        if (!string.IsNullOrEmpty(orig))
                            _job.ApplyLineFont(i, orig, ln.Bold, ln.Italic);
                    }
                }
                RenderLines();
                SetLog("已恢复为各行匹配的字体", true);
                return;
            }
            // 全部行统一为输入的字体
            _job.ApplyAllFont(fam, false, false);
            RenderLines();
            RenderPreview();
            SetLog("全部统一为 " + fam, true);
        }

        void ApplyZoom()
        {
            if (_zoomSlider == null || _zoomText == null) return;
            double z = _zoomSlider.Value;
            // The value is also the scale: 150 gives the text "150%" and a factor of 1.5.
            // LayoutTransform makes the surrounding layout grow with the image.
            _zoomText.Text = (int)Math.Round(z) + "%";
            if (_previewWrap != null)
            {
                System.Windows.Media.ScaleTransform st = new System.Windows.Media.ScaleTransform(z / 100.0, z / 100.0);
                _previewWrap.LayoutTransform = st;
            }
        }

        void RenderPreview()
        {
            System.Drawing.Bitmap bmp = _job.Strip;
            if (bmp == null) { _previewWrap.Visibility = Visibility.Collapsed; return; }
            // GetHbitmap fills transparent pixels with white. CreateBitmapSourceFromHBitmap copies
            // the pixels, so the handle can be freed right after in finally.
            IntPtr h = bmp.GetHbitmap(System.Drawing.Color.White);
            try
            {
                System.Windows.Media.Imaging.BitmapSource src =
                    System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                Image img = new Image();
                img.Source = src;
                // MaxHeight 74 limits the image before zoom; ApplyZoom's transform on the wrapper
                // scales it further.
                img.MaxHeight = 74; img.Stretch = System.Windows.Media.Stretch.Uniform;
                _previewWrap.Child = img;
                _previewWrap.Visibility = Visibility.Visible;
            }
            finally { DeleteObject(h); }
        }

        void SetBusy(bool busy, string text)
        {
            // The busy flag, the progress bar and the buttons always change together here; a null
            // text leaves the current log line alone.
            _busy = busy;
            _bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (busy && text != null) SetLog(text, true);
            SyncButtons();
        }

        void SyncButtons()
        {
            // Recognize is disabled only while busy; rebuild also needs recognized glyphs.
            // Disabled buttons are dimmed to 0.55 and 0.45 opacity because a Border shows no
            // disabled look of its own.
            bool have = _job.Glyphs.Count > 0;
            _btnRecognize.IsEnabled = !_busy;
            _btnRecognize.Opacity = _busy ? 0.55 : 1;
            _btnRebuild.IsEnabled = (!_busy && have);
            _btnRebuild.Opacity = _btnRebuild.IsEnabled ? 1 : 0.45;
        }

        void SetLog(string text, bool ok)
        {
            if (_logText == null) return;
            _logText.Text = text;
            // ok picks Muted; false picks Warn.
            _logText.Foreground = ok ? (Brush)Muted : (Brush)Warn;
        }

        // 出错不再静默吞掉——写到 %TEMP%\GalviVan\error.log，方便定位
        static void WriteErrLog(string stage, Exception ex)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "GalviVan");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "error.log");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + stage + "] ====");
                /* 沿着 InnerException 一路展开——外层经常只是个包装壳，真正的失败点在内层。
                   堆栈每层只留头 8 行，防止一条异常把日志撑成几屏。 */
                Exception cur = ex;
                int depth = 0;
                // Up to four exceptions down the InnerException chain are written, each with at
                // most eight trimmed stack lines. Any failure while logging is swallowed.
                while (cur != null && depth < 4)
                {
                    sb.AppendLine(cur.GetType().FullName + ": " + cur.Message);
                    if (cur.StackTrace != null)
                    {
                        string[] lines = cur.StackTrace.Split('\n');
                        for (int i = 0; i < lines.Length && i < 8; i++)
                            sb.AppendLine("   " + lines[i].Trim());
                    }
                    cur = cur.InnerException;
                    depth++;
                }
                // Appends one UTF-8 block per error, so the log keeps growing across runs.
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        // ---------------- 轮询 CDR 的选区 ----------------
        void UpdateSelCard()
        {
            if (_selText == null) return;
            // With glyphs, the card shows the recognized glyph count; without, a hint that also
            // mentions the page/document scopes.
            int n = _job.Glyphs.Count;
            if (n > 0)
            {
                _selText.Text = "已选 " + n + " 个字形";
                _selText.Foreground = AccentText;
                _hintText.Text = "识别后可按行改文字、换字体，再点「还原为文字」。";
            }
            else
            {
                _selText.Text = "尚未选中曲线";
                _selText.Foreground = TextBrush;
                _hintText.Text = "在画布上选中已转曲的文字（或把识别范围改成当前页面/整篇），再点识别。";
            }
            SyncButtons();
        }

        void StartPolling()
        {
            DispatcherTimer t = new DispatcherTimer();
            // Every 900 ms the tick reads the host selection count through dynamic calls on
            // Cdr.Doc. It skips while busy so it never reads during a job.
            t.Interval = TimeSpan.FromMilliseconds(900);
            t.Tick += delegate
            {
                if (_busy) return;
                try
                {
                    int n = 0;
                    dynamic doc = Cdr.Doc;
                    if (doc != null)
                    {
                        dynamic sel = doc.SelectionRange;
                        if (sel != null) n = (int)sel.Count;
                    }
                    // The text is overwritten only while no glyphs are recognized, so the glyph
                    // count from UpdateSelCard is not replaced by the raw object count.
                    if (n > 0 && _job.Glyphs.Count == 0)
                    {
                        _selText.Text = "选中了 " + n + " 个对象，可以识别";
                        _selText.Foreground = TextBrush;
                    }
                    else if (n == 0 && _job.Glyphs.Count == 0)
                    {
                        _selText.Text = "尚未选中曲线";
                        _selText.Foreground = TextBrush;
                    }
                }
                catch { /* CDR 当前无文档，忽略 */ }
            };
            t.Start();
        }
    }
}
