/*
 * Builds and runs the launcher's single borderless window. The constructor creates the window
 * chrome, a page host and a status bar in code, then Navigate swaps one page at a time into the
 * host: start, settings, sign-in or account. Shared fields carry state between pages. busy
 * together with host.IsEnabled blocks the sign-in, account, update and game tasks from
 * overlapping. launchAfterLogin and afterLogin resume a play request once sign-in succeeds, and
 * operation holds the cancellation source for a file update. Slow work runs on Task.Run while the
 * UI thread awaits it and writes the outcome into notice. The window closes once the started game
 * signals its loading screen. The preview flag skips startup work, live status polling and page
 * animations, and Render draws the frame into a PNG file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>
/// Window whose whole visual tree is built in code. The constructor must run before Navigate, the
/// page builders or Render, because they all read frame, host, notice, navigation, logoutButton and
/// profileButton, which only the constructor assigns.
/// </summary>
public class RealmShell : Window {
    /// <summary>
    /// Shared brushes parsed once from hex strings through B and reused by every page builder for
    /// primary text, secondary text and the accent colour.
    /// </summary>
    static Brush Ink = B("#F2F3EF");
    static Brush Muted = B("#9DABB3");
    static Brush Violet = B("#B99AE3");
    /// <summary>
    /// Settings loaded once when the window is built. The settings page and SignIn change this
    /// object in memory, and only SavePreferences writes it back to disk.
    /// </summary>
    Preferences prefs;
    Border frame;
    Grid host;
    StackPanel navigation;
    TextBlock notice, identity;
    Button logoutButton, profileButton;
    ProgressBar progress;
    /// <summary>
    /// busy is the guard against overlapping work: each task method returns at once while it is set
    /// and clears it in a finally block. registration switches both LoginPage and SignIn between
    /// the sign-in form and the account-creation form. skipUpdate comes from the constructor and
    /// suppresses the automatic update check in Startup.
    /// </summary>
    bool preview, busy, registration, skipUpdate;
    /// <summary>
    /// page is the destination last passed to Navigate, after "login" has been mapped to "account".
    /// Startup rebuilds this page once a remembered login resumes. afterLogin is where SignIn
    /// navigates after a successful sign-in.
    /// </summary>
    string page = "packs", afterLogin = "packs";
    /// <summary>
    /// Set by PrepareGame when play is pressed while signed out. SignIn consumes it and starts the
    /// game after a successful sign-in. The header, profile and navigation buttons clear it, so
    /// leaving the sign-in page that way cancels the pending launch.
    /// </summary>
    bool launchAfterLogin;
    /// <summary>
    /// First profile of the list shown by PacksPage. PrepareGame prefers it over the first profile
    /// of the current session.
    /// </summary>
    RealmProfile selected;
    /// <summary>
    /// Most recently started game process. CheckUpdate and PrepareGame refuse to run while it has
    /// not exited, and CloseAfterGameStarted closes the window only while it is still running.
    /// </summary>
    Process game;
    /// <summary>
    /// Cancellation source for one PrepareGame run. It is created at the start of the run and
    /// disposed and set to null in its finally block. The Closed handler cancels it if a run is
    /// still in progress when the window closes.
    /// </summary>
    CancellationTokenSource operation;
    /// <summary>
    /// The sign-in controls are rebuilt on every LoginPage call. SignIn reads whichever instances
    /// the latest sign-in page created, so it depends on that page having been built.
    /// </summary>
    TextBox login;
    PasswordBox password, confirmation;
    CheckBox remember;
    /// <summary>
    /// Throttle state for skin refreshes. UpdateProfile refreshes when the signed-in nickname
    /// differs from skinAccount, or when at least five minutes have passed since skinChecked.
    /// </summary>
    string skinAccount;
    DateTime skinChecked = DateTime.MinValue;

    /// <summary>
    /// Forces the menu-music preference off in memory only, without saving it. It runs once when
    /// the window loads and again after the settings are saved.
    /// </summary>
    void UpdateMenuMusic() { prefs.menuMusic = false; }

    /// <summary>
    /// Creates a new brush on every call from a colour string such as "#RRGGBB" or "#AARRGGBB". A
    /// string the converter cannot parse throws.
    /// </summary>
    static Brush B(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }
    /// <summary>
    /// render turns on preview mode, initial names the first page (null means the start page), and
    /// skip suppresses the automatic launcher update check.
    /// </summary>
    public RealmShell(bool render, string initial, bool skip = false) {
        skipUpdate = skip;
        preview = render;
        // Preferences must be loaded before any page is built, because Navigate at the end of the
        // constructor builds a page that reads them.
        prefs = LoadPreferences();
        Width=1100;Height=730;MinWidth=900;MinHeight=650;
        // Without system chrome and with a transparent background, the rounded frame with its
        // 8-pixel margin and drop shadow forms the visible edge of the window, and the custom
        // header replaces the title bar.
        WindowStartupLocation=WindowStartupLocation.CenterScreen;Title="Northglow";WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ResizeMode=ResizeMode.CanResize;
        FontFamily=RealmTypography.Family;FontSize=14;Foreground=Ink;
        UseLayoutRounding=true;
        // Text settings set on the window are inherited by its content. They are repeated on frame
        // because Render detaches frame from the window, and frame must keep them when drawn on
        // its own.
        TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this,TextRenderingMode.Aliased);
        // Parsing the resource dictionary must come first: the implicit Button, TextBox, ComboBox
        // and Slider styles apply to every control created afterwards. BuildNavigation looks up
        // NavigationButtonTemplate here, and StyleCardButtons bases its style on the Button style
        // defined here.
        Resources=(ResourceDictionary)XamlReader.Parse(Styles);

        // Outer rounded border holding the whole window. Its corner radius and margin are removed
        // while the window is maximized.
        frame=new Border{CornerRadius=new CornerRadius(18),Background=B("#101A22"),BorderBrush=B("#34444D"),BorderThickness=new Thickness(1),Margin=new Thickness(8)};
        TextElement.SetFontFamily(frame,RealmTypography.Family);TextElement.SetFontSize(frame,14);
        frame.UseLayoutRounding=true;TextOptions.SetTextFormattingMode(frame,TextFormattingMode.Display);TextOptions.SetTextRenderingMode(frame,TextRenderingMode.Aliased);
        frame.Effect=new DropShadowEffect{BlurRadius=15,ShadowDepth=2,Opacity=.35};Content=frame;
        var root=new Grid();
        frame.Child=root;
        // Clips the content to rounded corners. The 17 radius is the frame's 18 minus its 1-pixel
        // border, so the background art stays inside the border. Corners are square while
        // maximized. The clip is recomputed only on size changes, which maximizing also causes.
        root.SizeChanged += (s,e)=> root.Clip=new RectangleGeometry(new Rect(0,0,root.ActualWidth,root.ActualHeight),WindowState==WindowState.Maximized?0:17,WindowState==WindowState.Maximized?0:17);
        // Faint background art over all three rows. It ignores hit testing so mouse presses reach
        // the header grid, which drags the window.
        var art=new Border{Background=Artwork("witchwood-background.png"),Opacity=.28,IsHitTestVisible=false};
        Grid.SetRowSpan(art,3);root.Children.Add(art);
        // Three rows: an 80-pixel header, the page area that takes the remaining height, and a
        // 53-pixel status bar.
        root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(80)});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(53)});

        var top=new Grid{Background=Brushes.Transparent,Margin=new Thickness(22,0,12,0)};root.Children.Add(top);
        top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(205)});top.ColumnDefinitions.Add(new ColumnDefinition());top.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // The header acts as the title bar. The loop walks up from the clicked element toward the
        // header and returns as soon as it meets any button, so buttons keep their own clicks.
        // Otherwise a double click toggles maximize and a single press starts a window drag.
        top.MouseLeftButtonDown += (s,e)=>{
            for(DependencyObject d=e.OriginalSource as DependencyObject;d!=null&&d!=top;d=VisualTreeHelper.GetParent(d))
                if(d is System.Windows.Controls.Primitives.ButtonBase) return;
            if(e.ChangedButton==MouseButton.Left) { if(e.ClickCount==2) ToggleMaximize(); else DragMove(); }
        };
        // The brand button returns to the start page. It does nothing while a task runs and drops
        // any pending launch-after-sign-in request.
        var title=Button("NORTHGLOW",()=>{if(busy)return;launchAfterLogin=false;afterLogin="packs";Navigate("packs");},false);title.Tag="home";title.FontSize=15;title.Background=Brushes.Transparent;title.BorderThickness=new Thickness(0);title.Padding=new Thickness(0);title.HorizontalAlignment=HorizontalAlignment.Left;title.VerticalAlignment=VerticalAlignment.Center;
        title.ToolTip="На стартовую страницу";AutomationProperties.SetName(title,"Northglow — стартовая страница");
        var brandPanel=new StackPanel{Orientation=Orientation.Horizontal};
        brandPanel.Children.Add(new Image{Source=Artwork("northglow-mono.png").ImageSource,Width=38,Height=44,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,9,0)});
        var brandText=Text("NORTHGLOW",16,Ink,true);brandText.VerticalAlignment=VerticalAlignment.Center;brandPanel.Children.Add(brandText);
        title.Content=brandPanel;
        // The window icon comes from an embedded resource, loaded through the same Artwork helper
        // used for backgrounds.
        Icon=Artwork("northglow-color.png").ImageSource;
        top.Children.Add(title);
        var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(controls,2);top.Children.Add(controls);
        // Starts with a plain text label. UpdateProfile replaces its content with an avatar and
        // the nickname on every navigation.
        profileButton=Button("Войти",()=>{if(busy)return;launchAfterLogin=false;afterLogin="packs";Navigate("account");},false);
        profileButton.MinWidth=0;profileButton.Height=44;profileButton.Padding=new Thickness(0);
        profileButton.Background=Brushes.Transparent;profileButton.BorderThickness=new Thickness(0);
        profileButton.ToolTip="Открыть профиль";profileButton.Margin=new Thickness(0,0,17,0);
        controls.Children.Add(profileButton);
        controls.Children.Add(WindowButton("M 2,8 L 14,8","Свернуть",()=>WindowState=WindowState.Minimized));
        var maximize=WindowButton("M 3,3 L 13,3 L 13,13 L 3,13 Z","Развернуть / восстановить",ToggleMaximize);
        controls.Children.Add(maximize);
        // Swaps the maximize icon between one square and two overlapping squares as the window
        // state changes.
        StateChanged += (s,e)=>((System.Windows.Shapes.Path)maximize.Content).Data=Geometry.Parse(WindowState==WindowState.Maximized?"M 5,3 L 13,3 L 13,11 M 3,5 L 11,5 L 11,13 L 3,13 Z":"M 3,3 L 13,3 L 13,13 L 3,13 Z");
        controls.Children.Add(WindowButton("M 3,3 L 13,13 M 13,3 L 3,13","Закрыть",()=>Close()));
        // While maximized the frame loses its rounded corners and margin, so it fills the work
        // area edge to edge.
        StateChanged+=(s,e)=>{frame.CornerRadius=new CornerRadius(WindowState==WindowState.Maximized?0:18);frame.Margin=new Thickness(WindowState==WindowState.Maximized?0:8);};

        // Limits the size to the work area, read once here, so maximizing this chromeless window
        // does not cover the taskbar.
        MaxWidth=SystemParameters.WorkArea.Width;MaxHeight=SystemParameters.WorkArea.Height;

        var main=new Grid();Grid.SetRow(main,1);root.Children.Add(main);
        // The side column has zero width and the side border is collapsed, so the sidebar never
        // shows. Sign-in, sign-out and Navigate still update identity and logoutButton inside it.
        main.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(0)});
        main.ColumnDefinitions.Add(new ColumnDefinition());
        var side=new Border{Visibility=Visibility.Collapsed,Background=B("#121F28"),BorderBrush=B("#23333E"),BorderThickness=new Thickness(0,1,1,1),Padding=new Thickness(18,25,18,20)};
        main.Children.Add(side);
        var sidePanel=new DockPanel();side.Child=sidePanel;
        var sidebarBottom=new StackPanel();DockPanel.SetDock(sidebarBottom,Dock.Bottom);sidePanel.Children.Add(sidebarBottom);
        identity=Text("Гость",14,Ink,true);sidebarBottom.Children.Add(identity);
        sidebarBottom.Children.Add(Text("Домашний сервер",12,Muted,false));
        var logout=Button("Выйти из аккаунта",async()=>await SignOutAccount(),false);
        logout.Margin=new Thickness(0,14,0,0);sidebarBottom.Children.Add(logout);logoutButton=logout;
        navigation=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        // The navigation buttons are inserted at index 1 of the header controls, between the
        // profile button and the minimize button.
        controls.Children.Insert(1,navigation);
        BuildNavigation();

        host=new Grid{Margin=new Thickness(32,10,32,20)};Grid.SetColumn(host,1);main.Children.Add(host);
        var noticeBar=new Grid{Margin=new Thickness(24,8,24,8)};Grid.SetRow(noticeBar,2);root.Children.Add(noticeBar);
        noticeBar.ColumnDefinitions.Add(new ColumnDefinition());
        noticeBar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(230)});
        notice=Text("Готов к приключениям",12,Muted,false);notice.TextWrapping=TextWrapping.Wrap;notice.VerticalAlignment=VerticalAlignment.Center;noticeBar.Children.Add(notice);
        // The progress bar stays collapsed until PrepareGame shows it. Its 0 to 100 range matches
        // the percent values that the progress reports carry.
        progress=new ProgressBar{Visibility=Visibility.Collapsed,Height=5,Minimum=0,Maximum=100,Foreground=Violet,Background=B("#263342"),BorderThickness=new Thickness(0),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(15,0,0,0)};Grid.SetColumn(progress,1);noticeBar.Children.Add(progress);

        // Cancelling on close lets a running Engine.Update see the token. PrepareGame's finally
        // block later disposes the source.
        Closed+=(s,e)=>{ if(operation!=null) operation.Cancel(); };
        // A null initial page falls back to the start page. Navigate maps any name other than
        // settings or packs to the sign-in or account page.
        Navigate(initial??"packs");
        // Startup is hooked to Loaded so that remembered-login restore and the update check run
        // only after the window exists. Preview mode skips both.
        if(!preview) Loaded+=async(s,e)=>{UpdateMenuMusic();await Startup();};
    }
    void ToggleMaximize() { WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized; }
    /// <summary>
    /// Builds a borderless icon button for the header. The geometry string becomes a 16×16 stroked
    /// path, and the tooltip text is also the accessible name.
    /// </summary>
    Button WindowButton(string geometry,string tip,Action action) {
        var icon=new System.Windows.Shapes.Path{Data=Geometry.Parse(geometry),Stroke=Ink,StrokeThickness=1.5,Width=16,Height=16,Stretch=Stretch.None};
        var button=Button("",action,false);button.Content=icon;button.Width=38;button.MinHeight=0;button.Height=34;
        button.Padding=new Thickness(0);button.Margin=new Thickness(3,0,0,0);button.Background=Brushes.Transparent;
        button.BorderThickness=new Thickness(0);button.ToolTip=tip;AutomationProperties.SetName(button,tip);
        return button;
    }
    /// <summary>
    /// Scales the requested size by 0.85, rounds it, and never goes below 11. For example 29 gives
    /// 24.65, rounded to 25; 14 gives 11.9, rounded to 12; 10 gives 8.5, rounded to 9, which is
    /// raised to 11.
    /// </summary>
    static TextBlock Text(string text,double size,Brush brush,bool bold) {
        return new TextBlock{Text=text,FontSize=Math.Max(11,Math.Round(size*.85)),Foreground=brush,FontFamily=bold?RealmTypography.SemiBold:RealmTypography.Family,FontWeight=FontWeights.Normal,Margin=new Thickness(0,0,0,7),TextWrapping=TextWrapping.Wrap};
    }
    /// <summary>
    /// Every button's click runs inside a try block that shows the base exception message in
    /// notice. For async lambdas passed in as Action, only exceptions thrown before their first
    /// await reach this catch, so the awaited task methods handle their own errors.
    /// </summary>
    Button Button(string text,Action click,bool accent) {
        var b=new Button{Content=text,FontFamily=RealmTypography.SemiBold,FontWeight=FontWeights.Normal,HorizontalContentAlignment=HorizontalAlignment.Center};
        if(accent) {
            // Angle 0 makes the accent gradient run left to right.
            b.Background=new LinearGradientBrush(Color.FromRgb(234,175,94),Color.FromRgb(173,125,200),0);
            b.Foreground=B("#181D27");b.BorderThickness=new Thickness(0);
        }
        b.Click+=(s,e)=>{try{click();}catch(Exception ex){if(notice!=null)notice.Text="Не удалось выполнить действие: "+ex.GetBaseException().Message;}};
        return b;
    }
    /// <summary>
    /// Rebuilds the header navigation from a one-entry table. Each button's Tag holds its
    /// destination, and Navigate compares it to highlight the active page.
    /// </summary>
    void BuildNavigation() {
        navigation.Children.Clear();
        foreach(var item in new[]{new[]{"Настройки","settings"}}) {
            var destination=item[1];
            // Ignored while a task runs. Clicking the page that is already open does not rebuild
            // it.
            var button=Button(item[0],()=>{if(busy)return;launchAfterLogin=false;afterLogin="packs";if(page!=destination)Navigate(destination);},false);
            button.Margin=new Thickness(0,0,10,0);button.MinHeight=42;button.Height=42;
            button.BorderThickness=new Thickness(0);button.HorizontalContentAlignment=HorizontalAlignment.Left;
            button.Tag=destination;
            button.Template=(ControlTemplate)Resources["NavigationButtonTemplate"];
            navigation.Children.Add(button);
        }
    }
    /// <summary>
    /// Refreshes the profile button. It may start a background skin download, then builds a
    /// 32-pixel avatar from a cached skin file, or from the embedded default skin, next to the
    /// nickname.
    /// </summary>
    void UpdateProfile() {
        // A refresh is started when the nickname changed or when at least five minutes have
        // passed. The timestamp is set before the task starts, so repeated navigations in that
        // window do not start another download.
        if(!preview && Accounts.Current!=null && (skinAccount!=Accounts.Current.nickname || (DateTime.UtcNow-skinChecked).TotalMinutes>=5)) {
            skinAccount=Accounts.Current.nickname;skinChecked=DateTime.UtcNow;var nick=skinAccount;
            // The download runs on the thread pool. On success, the UI thread rebuilds the profile
            // only if the same account is still signed in. That second call does not download
            // again, because the nickname matches and less than five minutes have passed, which
            // prevents a loop.
            Task.Run(()=>{try{Accounts.RefreshSkin(nick);return true;}catch{return false;}}).ContinueWith(task=>{
                if(task.Result)Dispatcher.BeginInvoke((Action)(()=>{if(Accounts.Current!=null&&Accounts.Current.nickname==nick)UpdateProfile();}));
            });
        }
        var content=new StackPanel{Orientation=Orientation.Horizontal};
        if(Accounts.Current!=null) {
            BitmapSource skin=null;
            // Two cached locations are tried in order: the file named after the nickname, then the
            // file named after Engine.OfflineUuid of the nickname. The first acceptable image
            // wins.
            foreach(var path in new[]{Path.Combine(Engine.DataDir,"game","skins",Accounts.Current.nickname+".png"),Path.Combine(Engine.DataDir,"game","skins",Engine.OfflineUuid(Accounts.Current.nickname)+".png")}) {
                if(!File.Exists(path))continue;
                try {
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // after this point.
                    var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.UriSource=new Uri(path,UriKind.Absolute);bitmap.EndInit();
                    // Only 64×32 or 64×64 images are accepted, and they are frozen so other pages
                    // can share them. Images of other sizes, and files that fail to load, fall
                    // through to the next candidate.
                    if(bitmap.PixelWidth==64&&(bitmap.PixelHeight==32||bitmap.PixelHeight==64)) {bitmap.Freeze();skin=bitmap;break;}
                }catch{}
            }
            // With no usable cached file, the default skin is read from the embedded resources.
            if(skin==null) {
                var fallback=new BitmapImage();
                using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("default-player-skin.png")){
                    fallback.BeginInit();fallback.CacheOption=BitmapCacheOption.OnLoad;fallback.StreamSource=stream;fallback.EndInit();fallback.Freeze();
                }
                skin=fallback;
            }
            var avatar=new Grid{Width=32,Height=32,Margin=new Thickness(0,0,12,0)};
            // Two 8×8 regions, at (8,8) and (40,8), are stacked in the same 32×32 cell with the
            // second drawn over the first. Nearest-neighbour scaling keeps the fourfold
            // enlargement pixel-sharp.
            foreach(var rect in new[]{new Int32Rect(8,8,8,8),new Int32Rect(40,8,8,8)}) {
                var part=new Image{Source=new CroppedBitmap(skin,rect),Stretch=Stretch.Fill};
                RenderOptions.SetBitmapScalingMode(part,BitmapScalingMode.NearestNeighbor);
                avatar.Children.Add(part);
            }
            content.Children.Add(avatar);
        }
        // Without a session the label is a sign-in prompt and no avatar is added.
        var label=Text(Accounts.Current==null?"Войти в аккаунт":Accounts.Current.nickname,14,Ink,true);
        label.TextWrapping=TextWrapping.NoWrap;label.Margin=new Thickness(0);label.VerticalAlignment=VerticalAlignment.Center;content.Children.Add(label);
        profileButton.Content=content;
    }
    void Navigate(string destination) {
        // "login" is an alias, so both names lead to the same page and page never holds "login".
        if(destination=="login")destination="account";
        // UpdateProfile runs before the page is built because AccountPage copies its avatar from
        // the profile button content.
        page=destination;UpdateProfile();logoutButton.Visibility=Accounts.Current==null?Visibility.Collapsed:Visibility.Visible;
        foreach(var button in navigation.Children.OfType<Button>()) {
            bool active=(string)button.Tag==destination;
            button.Background=B(active?"#353049":"#202C34");button.BorderBrush=B(active?"#7C6098":"#34434E");button.Foreground=active?Violet:Ink;
        }
        // Takes the last child as the outgoing page. Older pages still fading out are inserted at
        // index 0, so the last child is always the page currently shown. Clear then drops any
        // older page at once.
        FrameworkElement outgoing=host.Children.Count==0?null:host.Children[host.Children.Count-1] as FrameworkElement;
        // Settings and packs are fixed. Every other destination becomes the sign-in page or the
        // account page, depending on whether a session exists.
        host.Children.Clear();FrameworkElement view=destination=="settings"?SettingsPage():destination=="packs"?PacksPage():Accounts.Current==null?LoginPage():AccountPage();
        host.Children.Add(view);
        // Transitions run only outside preview and when the system's client-area animation setting
        // is on. Otherwise the new page simply replaces the old one.
        if(!preview && SystemParameters.ClientAreaAnimation) {
            if(outgoing!=null) {
                // The old page goes back in behind the new one, with hit testing off so clicks
                // reach the new page. It fades out over 110 ms and removes itself when the fade
                // completes.
                outgoing.IsHitTestVisible=false;host.Children.Insert(0,outgoing);
                var fadeOut=new DoubleAnimation(1,0,TimeSpan.FromMilliseconds(110));
                fadeOut.Completed+=(s,e)=>host.Children.Remove(outgoing);
                outgoing.BeginAnimation(UIElement.OpacityProperty,fadeOut);
            }
            // The new page fades in while sliding up 9 pixels over 220 ms, easing out.
            view.Opacity=0;var transform=new TranslateTransform(0,9);view.RenderTransform=transform;
            view.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)));
            transform.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(9,0,TimeSpan.FromMilliseconds(220)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        }
    }
    /// <summary>
    /// Standard page grid: an auto-sized row for the heading and a row that fills the rest of the
    /// height.
    /// </summary>
    Grid Layout() {
        return new Grid{RowDefinitions={new RowDefinition{Height=GridLength.Auto},new RowDefinition()}};
    }
    /// <summary>
    /// Adds a title and subtitle to row 0, which is the default row, and returns the panel.
    /// </summary>
    StackPanel Heading(Grid grid,string title,string subtitle) {
        var panel=new StackPanel{Margin=new Thickness(0,0,0,20)};
        panel.Children.Add(Text(title,29,Ink,true));
        panel.Children.Add(Text(subtitle,14,Muted,false));
        grid.Children.Add(panel);
        return panel;
    }
    /// <summary>
    /// Adds an implicit Button style to one page's resources, so it affects only buttons inside
    /// that page. It is based on the window's Button style, so colours, fonts and sizes carry over.
    /// Its template adds 4-pixel rounded corners and always centres the content. Each target can
    /// take it once, because adding the same key twice throws.
    /// </summary>
    void StyleCardButtons(FrameworkElement target) {
        var style=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='edge' CornerRadius='4' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='Opacity' Value='.85'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='edge' Property='Opacity' Value='.65'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#F2C580'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        style.BasedOn=(Style)Resources[typeof(Button)];target.Resources.Add(typeof(Button),style);
    }
    /// <summary>
    /// When a session already exists, the account page is returned in place of the form.
    /// </summary>
    FrameworkElement LoginPage() {
        if(Accounts.Current!=null)return AccountPage();
        var grid=new Grid();StyleCardButtons(grid);
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.15,GridUnitType.Star)});
        var art=new Border{CornerRadius=new CornerRadius(6),Background=Artwork("witchwood-hero.png"),BorderBrush=B("#69715B"),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,20,0)};
        grid.Children.Add(art);
        var scene=new Grid();art.Child=scene;
        scene.SizeChanged+=(s,e)=>scene.Clip=new RectangleGeometry(new Rect(0,0,scene.ActualWidth,scene.ActualHeight),5,5);
        // An angle of 90 runs the gradient from top to bottom, from fully transparent to nearly
        // opaque, so the text near the bottom of the art stays readable.
        scene.Children.Add(new Border{Background=new LinearGradientBrush(new GradientStopCollection{
            new GradientStop(Color.FromArgb(0,8,20,26),0),new GradientStop(Color.FromArgb(40,8,20,26),.4),new GradientStop(Color.FromArgb(245,8,20,26),1)
        },90)});
        var details=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(22)};scene.Children.Add(details);
        var brand=SettingsText("NORTHGLOW",9,B("#D3B17B"));brand.Margin=new Thickness(0,0,0,12);details.Children.Add(brand);
        var title=SettingsText("Твой мир\nждёт тебя",21,B("#F3E8CF"));title.LineHeight=29;title.Margin=new Thickness(0,0,0,12);details.Children.Add(title);
        var subtitle=SettingsText("Технологии, магия\nи приключения",10,B("#B9CCCA"));subtitle.LineHeight=18;details.Children.Add(subtitle);
        var form=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        // The form scrolls vertically when the window is too short for it, and horizontal
        // scrolling is disabled so text wraps.
        var authScroll=new ScrollViewer{Name="AuthScroll",Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalContentAlignment=VerticalAlignment.Center};
        var card=new Border{Name="AuthCard",CornerRadius=new CornerRadius(6),Background=B("#ED12252C"),BorderBrush=B("#56655C"),BorderThickness=new Thickness(1),Padding=new Thickness(22,18,22,18),Child=authScroll};
        Grid.SetColumn(card,1);grid.Children.Add(card);
        var headline=SettingsText(registration?"Создать аккаунт":"С возвращением",18,B("#F3E7CB"));headline.Margin=new Thickness(0,0,0,8);form.Children.Add(headline);
        var lead=SettingsText(registration?"Один аккаунт для сайта и игры.":"Войди и отправляйся в игру.",9,Muted);lead.Margin=new Thickness(0,0,0,6);form.Children.Add(lead);
        // Prefilled from prefs.nickname, which SignIn stores only when "remember" is ticked.
        // MaxLength 254 matches the length limit that SignIn checks.
        form.Children.Add(AuthLabel("Ник или почта"));login=new TextBox{Name="AuthNickname",Text=prefs.nickname,MaxLength=254};form.Children.Add(login);
        // confirmation is reset to null first, so SignIn never reads a confirmation box left over
        // from an earlier registration form.
        form.Children.Add(AuthLabel("Пароль"));password=new PasswordBox{Name="AuthPassword",MaxLength=64};form.Children.Add(password);confirmation=null;
        if(registration){form.Children.Add(AuthLabel("Повтори пароль"));confirmation=new PasswordBox{Name="AuthConfirmation",MaxLength=64};form.Children.Add(confirmation);}
        // The checkbox starts ticked when a remembered login already exists on this computer.
        remember=new CheckBox{Name="AuthRemember",Content="Запомнить вход",IsChecked=RememberedAccount.Exists,Margin=new Thickness(0,12,0,5)};form.Children.Add(remember);
        var rememberHint=SettingsText("До 30 дней · без сохранения пароля",8,Muted);rememberHint.Margin=new Thickness(29,0,0,12);form.Children.Add(rememberHint);
        // IsDefault lets the Enter key submit the form.
        var submit=Button(registration?"Создать аккаунт":"Войти",async()=>await SignIn(),true);submit.Name="AuthSubmit";submit.Height=44;submit.FontSize=10;submit.IsDefault=true;form.Children.Add(submit);
        // Both links open web pages through the shell's default handler, and neither changes
        // registration.
        var toggle=Button(registration?"Уже есть аккаунт? Войти":"Создать аккаунт",()=>Process.Start(new ProcessStartInfo("https://game-portal.example/#register"){UseShellExecute=true}),false);
        toggle.Name="AuthToggle";toggle.FontSize=9;toggle.Margin=new Thickness(0,8,0,0);form.Children.Add(toggle);
        var forgot=Button("Забыл пароль?",()=>Process.Start(new ProcessStartInfo("https://game-portal.example/#forgot"){UseShellExecute=true}),false);
        forgot.FontSize=9;forgot.Margin=new Thickness(0,6,0,0);form.Children.Add(forgot);
        return grid;
    }
    TextBlock AuthLabel(string text) { var label=SettingsText(text,10,B("#CDD5CD"));label.Margin=new Thickness(0,8,0,6);return label; }
    TextBlock Label(string text) { var label=Text(text,14,B("#CFD8DF"),true);label.Margin=new Thickness(0,13,0,8);return label; }
    /// <summary>
    /// Reads Accounts.Current.nickname, so it needs a session. Navigate and LoginPage build it only
    /// when Accounts.Current is not null.
    /// </summary>
    FrameworkElement AccountPage() {
        var grid=Layout();Heading(grid,"Мой аккаунт","Твой профиль и сохранённый вход");StyleCardButtons(grid);
        var content=new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(.9,GridUnitType.Star)});
        content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.1,GridUnitType.Star)});
        var scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        Grid.SetRow(scroll,1);grid.Children.Add(scroll);
        var profile=new StackPanel();
        var profileCard=new Border{Name="AccountProfileCard",Background=B("#ED12252C"),CornerRadius=new CornerRadius(6),BorderBrush=B("#7C775B"),BorderThickness=new Thickness(1),Padding=new Thickness(22),Margin=new Thickness(0,0,10,0),Child=profile};
        content.Children.Add(profileCard);
        var profileTitle=SettingsText("ТВОЙ ПРОФИЛЬ",9,B("#C5A772"));profileTitle.Margin=new Thickness(0,0,0,22);profile.Children.Add(profileTitle);
        var avatar=new Grid{Width=80,Height=80};
        // Copies the avatar from the profile button at 80 pixels, reusing the same image sources.
        // This works because Navigate has just rebuilt that content through UpdateProfile.
        var sourcePanel=profileButton.Content as StackPanel;
        var sourceGrid=sourcePanel==null?null:sourcePanel.Children.OfType<Grid>().FirstOrDefault();
        if(sourceGrid!=null) {
            foreach(var part in sourceGrid.Children.OfType<Image>()) {
                var image=new Image{Source=part.Source,Stretch=Stretch.Fill};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);avatar.Children.Add(image);
            }
        }
        var avatarBorder=new Border{Child=avatar,Padding=new Thickness(9),Background=B("#102129"),BorderBrush=B("#A58A61"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,0,0,18)};
        profile.Children.Add(avatarBorder);
        var name=SettingsText(Accounts.Current.nickname,16,B("#F3E7CB"));
        name.Name="AccountNickname";name.TextAlignment=TextAlignment.Center;name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;name.ToolTip=Accounts.Current.nickname;name.Margin=new Thickness(0,0,0,12);profile.Children.Add(name);
        var ready=SettingsText("Вход выполнен",10,B("#8ED4B2"));
        ready.TextAlignment=TextAlignment.Center;profile.Children.Add(ready);
        profile.Children.Add(new Border{Height=1,Background=B("#40534E"),Margin=new Thickness(0,20,0,16)});
        var pack=SettingsText("TechnoMagicRPG",11,B("#DFD9C9"));pack.TextAlignment=TextAlignment.Center;profile.Children.Add(pack);
        var promise=SettingsText("Технологии, магия\nи приключения",9,Muted);promise.TextAlignment=TextAlignment.Center;promise.Margin=new Thickness(0,9,0,18);profile.Children.Add(promise);
        var back=Button("Вернуться к игре",()=>Navigate("packs"),true);back.FontSize=10;back.Name="AccountBack";profile.Children.Add(back);
        var details=new StackPanel();Grid.SetColumn(details,1);content.Children.Add(details);
        var rememberStack=new StackPanel();
        var sessionCard=new Border{Name="AccountSessionCard",Background=B("#ED122129"),CornerRadius=new CornerRadius(6),BorderBrush=B("#3D5559"),BorderThickness=new Thickness(1),Padding=new Thickness(20),Margin=new Thickness(10,0,0,12),Child=rememberStack};
        details.Children.Add(sessionCard);
        var rememberTitle=SettingsText("СОХРАНЁННЫЙ ВХОД",9,B("#C5A772"));rememberTitle.Margin=new Thickness(0,0,0,13);rememberStack.Children.Add(rememberTitle);
        // The remembered state is read once while the page is built. ChangeRememberedLogin
        // rebuilds the page afterwards, so the texts and the button label follow the new state.
        bool canForget=RememberedAccount.Exists;
        var stateText=SettingsText(canForget?"Компьютер запомнен":"Вход не сохранён",13,B("#EEE0C4"));stateText.Margin=new Thickness(0,0,0,12);rememberStack.Children.Add(stateText);
        var stateHint=SettingsText(canForget?"Лаунчер войдёт автоматически при следующем запуске.":"Сохрани вход, чтобы не вводить пароль при каждом запуске.",10,Muted);stateHint.Margin=new Thickness(0,0,0,14);rememberStack.Children.Add(stateHint);
        var newChoiceHint=SettingsText("До 30 дней · без сохранения пароля",9,B("#BDA4D7"));newChoiceHint.Margin=new Thickness(0,0,0,10);rememberStack.Children.Add(newChoiceHint);
        var protectionHint=SettingsText("Сохранённый вход защищён твоей учётной записью Windows.",9,Muted);protectionHint.Margin=new Thickness(0,0,0,16);rememberStack.Children.Add(protectionHint);
        var rememberButton=Button(canForget?"Забыть вход":"Запомнить вход",async()=>await ChangeRememberedLogin(),false);
        rememberButton.FontSize=10;rememberButton.Name="AccountRemember";rememberButton.HorizontalAlignment=HorizontalAlignment.Stretch;rememberButton.Margin=new Thickness(0);rememberStack.Children.Add(rememberButton);
        var exitStack=new StackPanel();
        var exitCard=new Border{Name="AccountExitCard",Background=B("#ED152329"),CornerRadius=new CornerRadius(6),BorderBrush=B("#4A4B49"),BorderThickness=new Thickness(1),Padding=new Thickness(20,14,20,14),Margin=new Thickness(10,0,0,0),Child=exitStack};
        details.Children.Add(exitCard);
        var exitHint=SettingsText("Выйти и выбрать другой аккаунт",9,Muted);exitHint.Margin=new Thickness(0,0,0,12);exitStack.Children.Add(exitHint);
        var exit=Button("Выйти из аккаунта",async()=>await SignOutAccount(),false);
        exit.FontSize=10;exit.Name="AccountSignOut";exit.BorderBrush=B("#846856");exit.Foreground=B("#E4B899");exit.HorizontalAlignment=HorizontalAlignment.Stretch;exit.Margin=new Thickness(0);exitStack.Children.Add(exit);
        return grid;
    }
    /// <summary>
    /// Toggles the remembered login. It forgets the login if one exists and remembers the current
    /// session otherwise, with the page disabled during the work.
    /// </summary>
    async Task ChangeRememberedLogin() {
        if(busy || Accounts.Current==null)return;
        bool wasRemembered=RememberedAccount.Exists;
        busy=true;host.IsEnabled=false;
        try {
            if(wasRemembered) {
                // When Forget fails, the message depends on whether the local remembered login is
                // already gone; if it is, that state is reported together with the error.
                try{await Task.Run(()=>RememberedAccount.Forget());notice.Text="Сохранённый вход удалён. При следующем запуске потребуется пароль.";}
                catch(Exception ex){notice.Text=wasRemembered&&!RememberedAccount.Exists?"Сохранённый вход удалён с этого компьютера. Сервер не подтвердил отзыв: "+ex.GetBaseException().Message:ex.GetBaseException().Message;}
            }
            else {
                // Remember runs on the thread pool, and any failure reaches the outer catch, which
                // shows its base message.
                await Task.Run(()=>RememberedAccount.Remember());
                notice.Text="Вход на этом компьютере сохранён.";
            }
        } catch(Exception ex) { notice.Text=ex.GetBaseException().Message; }
        finally { busy=false;host.IsEnabled=true;Navigate("account"); }
    }
    /// <summary>
    /// Signs out on the thread pool. The remembered login is removed first, and Accounts.Logout
    /// runs only after that.
    /// </summary>
    async Task SignOutAccount() {
        if(busy) return;busy=true;host.IsEnabled=false;
        try {
            // A failed Forget is tolerated only when no remembered login remains afterwards. If
            // one still exists, the throw skips Logout and the catch reports that sign-out did not
            // finish.
            try{await Task.Run(()=>{try{RememberedAccount.Forget();}catch{if(RememberedAccount.Exists)throw;}Accounts.Logout();});
            registration=false;launchAfterLogin=false;afterLogin="packs";
            // Navigating to account rebuilds the destination, which shows the sign-in form when
            // Accounts.Current is null.
            identity.Text="Гость";Navigate("account");notice.Text="Ты вышел из аккаунта.";}
            catch(Exception ex){notice.Text="Не удалось завершить выход: "+ex.GetBaseException().Message;}
        } finally { busy=false;host.IsEnabled=true; }
    }
    /// <summary>
    /// Loads an embedded image into a frozen brush. OnLoad decodes the whole stream during EndInit,
    /// so disposing the stream right after is fine. UniformToFill covers the area and crops the
    /// overflow. A missing resource name makes the stream null, and the load then fails.
    /// </summary>
    static ImageBrush Artwork(string resource) {
        var image=new BitmapImage();using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
            image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();
        }
        return new ImageBrush(image){Stretch=Stretch.UniformToFill};
    }
    /// <summary>
    /// Validates the form, signs in on the thread pool, stores or removes the remembered login as
    /// chosen, then navigates on. A launch that was waiting for sign-in runs only after busy has
    /// been cleared.
    /// </summary>
    async Task SignIn() {
        // The nickname is trimmed before checking, so "  player " is sent as "player". The
        // password is used exactly as typed.
        if(busy)return;var nick=login.Text==null?"":login.Text.Trim();var secret=password.Password;
        // Rejects an empty or whitespace-only nickname, one longer than 254 characters, and a
        // password shorter than 8 characters, before any network work.
        if(string.IsNullOrWhiteSpace(nick)||nick.Length>254||secret.Length<8) {
            notice.Text="Введи ник или подтверждённую почту и пароль от 8 символов.";
            return;
        }
        // Only the registration form compares the two passwords. There LoginPage has created
        // confirmation, so it is not null.
        if(registration && secret!=confirmation.Password) {
            notice.Text="Пароли не совпадают.";
            return;
        }
        // The control values are read on the UI thread first, because the thread-pool lambda must
        // not touch WPF controls.
        var confirm=confirmation==null?null:confirmation.Password;
        bool shouldRemember=remember.IsChecked==true;
        busy=true;host.IsEnabled=false;
        notice.Text="Входим в аккаунт…";
        try {
            var session=await Task.Run(()=>Accounts.Login(nick,secret,confirm,registration));
            // After a successful sign-in the password boxes are cleared. The nickname is kept for
            // prefilling only when remembering, and the preferences file is saved right away.
            Accounts.Current=session;password.Clear();if(confirmation!=null)confirmation.Clear();prefs.nickname=shouldRemember?Accounts.Current.nickname:"";SavePreferences();
            if(shouldRemember) {
                try{
                    // An existing remembered login is forgotten before the new session is
                    // remembered, which replaces it.
                    if(RememberedAccount.Exists)await Task.Run(()=>RememberedAccount.Forget());
                    await Task.Run(()=>RememberedAccount.Remember());
                }catch{
                    notice.Text="Вход выполнен. Запомнить вход не удалось; попробуй ещё раз в следующий раз.";
                }
            }
            else if(RememberedAccount.Exists) {
                // Without "remember", an existing remembered login is removed. If the full Forget
                // fails, only the local copy is removed.
                try{await Task.Run(()=>RememberedAccount.Forget());}catch{RememberedAccount.ForgetLocal();}
            }
            // registration is reset so the next sign-in form opens in sign-in mode.
            identity.Text=Accounts.Current.nickname;registration=false;Navigate(afterLogin);
            notice.Text="Ты в проекте. Нажми «Начать играть».";
        } catch(Exception ex) { notice.Text=ex.GetBaseException().Message; }
        finally { secret=null;busy=false;host.IsEnabled=true; }
        // The pending launch runs after the finally block, because PrepareGame returns at once
        // while busy is set. The flag is cleared first, so it fires only once.
        if(Accounts.Current!=null && launchAfterLogin) { launchAfterLogin=false;await PrepareGame(true); }
    }
    /// <summary>
    /// Builds the start page: the pack summary, a play button with a live server status line, and a
    /// banner picture.
    /// </summary>
    FrameworkElement PacksPage() {
        var grid=Layout();Heading(grid,"TechnoMagicRPG","Твой мир ждёт тебя");
        var split=new Grid();split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(370)});
        split.ColumnDefinitions.Add(new ColumnDefinition());Grid.SetRow(split,1);grid.Children.Add(split);
        // Without a session a single built-in profile is shown. Otherwise the session's own
        // profile list is used, and its first entry becomes the selected profile.
        var profiles=Accounts.Current==null?new[]{new RealmProfile{id="technomagicrpg",title="TechnoMagicRPG",minecraft="1.7.10",description="Технологии, магия и приключения"}}:Accounts.Current.profiles;
        selected=profiles[0];
        var details=new Grid{Margin=new Thickness(0,0,28,0)};
        details.RowDefinitions.Add(new RowDefinition());details.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        split.Children.Add(details);
        var info=new StackPanel{Margin=new Thickness(0,16,0,0)};details.Children.Add(info);
        info.Children.Add(Text("ТВОЯ СБОРКА",10,Violet,true));
        var packName=Text("TechnoMagicRPG",26,Ink,true);packName.FontSize=22;packName.TextWrapping=TextWrapping.NoWrap;info.Children.Add(packName);
        var packVersion=Text("Minecraft 1.7.10",14,Muted,false);packVersion.TextWrapping=TextWrapping.NoWrap;info.Children.Add(packVersion);
        info.Children.Add(new Border{Height=1,Background=B("#40515D"),Margin=new Thickness(0,18,0,22)});
        info.Children.Add(Text("Техника, магия\nи приключения",19,B("#E4DCCF"),true));
        var promise=Text("Строй мастерские, изучай древние знания и отправляйся навстречу тайнам леса.",14,B("#BDC9CF"),false);promise.LineHeight=23;info.Children.Add(promise);
        var actions=new StackPanel();Grid.SetRow(actions,1);details.Children.Add(actions);
        var online=Text(preview?"●  Сервер в сети":"Проверяем сервер…",13,B("#82C8B6"),true);actions.Children.Add(online);
        var play=Button("Начать играть",async()=>await PrepareGame(true),true);play.Height=52;play.Margin=new Thickness(0,12,0,10);actions.Children.Add(play);
        var updateHint=Text("Игра обновится автоматически",12,Muted,false);updateHint.FontSize=11;updateHint.TextWrapping=TextWrapping.NoWrap;updateHint.HorizontalAlignment=HorizontalAlignment.Center;actions.Children.Add(updateHint);

        // Preview mode shows fixed sample status text instead of polling the server.
        if(preview) online.Text="Работает · 0 / 5 игроков\nПерезапуск через 3 ч 15 мин";
        online.LineHeight=21;online.Margin=new Thickness(0,0,0,4);online.Name="ServerOperationalStatus";online.ToolTip="Плановые перезапуски: 00:00, 06:00, 12:00 и 18:00 по Москве";
        if(!preview) {
            // Polls the server status every 20 seconds, only while the status line is loaded.
            // Polling starts when the line appears and stops when Navigate removes the page.
            // checkingStatus skips a tick while a check is still running.
            var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(20)};
            Action refreshStatus=null;
            bool checkingStatus=false;
            refreshStatus=async()=>{
                if(checkingStatus || !online.IsLoaded)return;
                checkingStatus=true;
                try {
                    var status=await Task.Run(()=>Engine.ServerStatus());
                    // Checking again after the await keeps a page that was replaced during the
                    // check from being updated.
                    if(online.IsLoaded)online.Text=status;
                } finally { checkingStatus=false; }
            };
            timer.Tick+=(s,e)=>refreshStatus();
            online.Loaded+=(s,e)=>{timer.Start();refreshStatus();};
            online.Unloaded+=(s,e)=>timer.Stop();
        }

        var banner=new Border{CornerRadius=new CornerRadius(0),ClipToBounds=true};Grid.SetColumn(banner,1);split.Children.Add(banner);
        var scene=new Grid{Background=Artwork("witchwood-hero.png")};banner.Child=scene;
        // The banner art is clipped to 16-pixel rounded corners, recomputed whenever the banner
        // resizes.
        banner.SizeChanged+=(s,e)=>scene.Clip=new RectangleGeometry(new Rect(0,0,banner.ActualWidth,banner.ActualHeight),16,16);
        scene.Children.Add(new Border{Background=new LinearGradientBrush(new GradientStopCollection{
            new GradientStop(Color.FromArgb(0,8,20,29),0),new GradientStop(Color.FromArgb(20,8,20,29),.4),new GradientStop(Color.FromArgb(235,8,20,29),1)
        },90)});
        var bannerText=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(25)};scene.Children.Add(bannerText);
        bannerText.Children.Add(Text("TECHNOMAGIC RPG",25,Ink,true));bannerText.Children.Add(Text("Техника и магия в одном мире",14,B("#D0D7DB"),false));
        return grid;
    }
    /// <summary>
    /// Text style for the form and settings pages. It undoes Text's 0.85 scaling and uses the exact
    /// size, with the line height set to the size plus 7 and no margin. For example, size 11 gives
    /// an 11-pixel font with 18-pixel lines.
    /// </summary>
    TextBlock SettingsText(string text,double size,Brush brush) {var block=Text(text,size,brush,false);block.FontSize=size;block.LineHeight=size+7;block.Margin=new Thickness(0);return block;}
    TextBlock SettingsLabel(string text) { var label=SettingsText(text,11,B("#CDD5CD"));label.Margin=new Thickness(0,9,0,6);return label; }
    /// <summary>
    /// Fills a block with three lines: the first model in the given colour, a muted separator word,
    /// and the second model in a fixed colour. The block is cleared first, so repeated calls
    /// replace the text.
    /// </summary>
    void HardwareModels(TextBlock block,string first,string second,string firstColour) {
        block.Inlines.Clear();
        block.Inlines.Add(new Run(first){Foreground=B(firstColour)});
        block.Inlines.Add(new LineBreak());
        block.Inlines.Add(new Run("или"){Foreground=Muted});
        block.Inlines.Add(new LineBreak());
        block.Inlines.Add(new Run(second){Foreground=B("#FF8A85")});
    }
    /// <summary>
    /// Builds the settings page: graphics preset, memory slider, window size and fullscreen on the
    /// left, hardware guidance and launcher actions on the right. Nothing is stored until Save is
    /// pressed.
    /// </summary>
    FrameworkElement SettingsPage() {
        var grid=Layout();
        Heading(grid,"Настройки","Подбери комфортную игру под свой компьютер");
        var content=new Grid();content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Grid.SetRow(content,1);grid.Children.Add(content);
        var columns=new Grid();columns.ColumnDefinitions.Add(new ColumnDefinition());columns.ColumnDefinitions.Add(new ColumnDefinition());
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=columns};
        content.Children.Add(scroll);
        var left=new StackPanel();var right=new StackPanel();
        var controls=new Border{Background=B("#ED12252C"),CornerRadius=new CornerRadius(6),BorderBrush=B("#67715A"),BorderThickness=new Thickness(1),Padding=new Thickness(20,14,20,10),Margin=new Thickness(0,0,10,0),Child=left};
        columns.Children.Add(controls);
        var guide=new Border{Background=B("#ED122129"),CornerRadius=new CornerRadius(6),BorderBrush=B("#3D5559"),BorderThickness=new Thickness(1),Padding=new Thickness(20,14,20,10),Margin=new Thickness(10,0,0,0),Child=right};
        Grid.SetColumn(guide,1);columns.Children.Add(guide);
        left.Children.Add(SettingsText("ИГРА И ГРАФИКА",15,B("#ECD2A0")));
        left.Children.Add(SettingsLabel("Качество графики"));
        var descriptions=new[]{"Без шейдеров · запас FPS","Лёгкие эффекты освещения","Мягкие тени и отражения","Объёмный свет и пейзажи","Максимум света и эффектов"};
        // Exactly five entries, pairing GameGraphics.Names with local descriptions. Their level
        // labels run from "01" to "05".
        var graphicsChoices=Enumerable.Range(0,5).Select(i=>new GraphicsChoice{Name=GameGraphics.Names[i],Detail=descriptions[i],Level=(i+1).ToString("00")}).ToArray();
        // The saved profile id is mapped through GameGraphics.Requested and GameGraphics.Index to
        // select the matching preset.
        var graphics=new ComboBox{Name="GraphicsPreset",ItemsSource=graphicsChoices,SelectedIndex=GameGraphics.Index(GameGraphics.Requested(prefs.graphicsProfile))};
        AutomationProperties.SetName(graphics,"Качество графики");
        // Each list item shows the level number beside the name and description. The closed box
        // shows the selected item's ToString, which is its name.
        graphics.ItemTemplate=(DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='30'/><ColumnDefinition/></Grid.ColumnDefinitions><TextBlock Text='{Binding Level}' Foreground='#C4A36C' FontSize='10' VerticalAlignment='Center'/><StackPanel Grid.Column='1'><TextBlock Text='{Binding Name}' FontSize='11' Foreground='#F2E7D0' Margin='0,0,0,7'/><TextBlock Text='{Binding Detail}' FontSize='9' Foreground='#A5BAB6' TextWrapping='Wrap' LineHeight='15'/></StackPanel></Grid></DataTemplate>");
        left.Children.Add(graphics);
        // The fixed 40-pixel height keeps the layout still as the hint text changes between
        // presets.
        var graphicHint=SettingsText(GameGraphics.Hints[graphics.SelectedIndex],11,Muted);graphicHint.Name="GraphicsGuidance";graphicHint.Margin=new Thickness(0,12,0,0);graphicHint.Height=40;left.Children.Add(graphicHint);
        // Converts megabytes to gigabytes for the label. 3072 shows "3" and 2560 shows "2.5".
        double memoryGb=prefs.memoryMb/1024.0;
        var ramText=SettingsLabel("Память игре: "+memoryGb.ToString("0.#")+" ГБ");left.Children.Add(ramText);
        // The range 2048 to 24576 MB matches the clamp in LoadPreferences. Snapping to 1024 makes
        // every slider step a whole gigabyte.
        var ram=new Slider{Name="GameMemory",Minimum=2048,Maximum=24576,TickFrequency=1024,IsSnapToTickEnabled=true,Value=prefs.memoryMb,Margin=new Thickness(0,2,0,0)};
        left.Children.Add(ram);
        var memoryScale=new Canvas{Name="MemoryScale",Height=18,Margin=new Thickness(0,0,0,5),IsHitTestVisible=false};
        left.Children.Add(memoryScale);
        // Tick labels for selected gigabyte values, with 4 and 6 drawn in a highlight brush. Each
        // label stores its value in Tag for positioning.
        foreach(int gb in new[]{2,4,6,8,12,16,24}){
            var label=SettingsText(gb.ToString(),8,gb==4||gb==6?B("#E8C17F"):Muted);
            label.Width=20;label.TextAlignment=TextAlignment.Center;label.Tag=gb;memoryScale.Children.Add(label);
        }
        // Places each label under the thumb centre for its value. The Slider style gives the thumb
        // a width of 23, so its centre travels from 11.5 to the width minus 11.5, and the label's
        // 20-pixel width is centred by subtracting 10. For a 323-pixel scale, 8 GB gives 11.5 +
        // 300 × 6/22 ≈ 93.3, so the label's left edge is at 83.3.
        memoryScale.SizeChanged+=(s,e)=>{foreach(TextBlock label in memoryScale.Children){double x=11.5+(memoryScale.ActualWidth-23)*((((int)label.Tag)-2)/22.0);Canvas.SetLeft(label,x-10);}};
        var ramHint=SettingsText("",11,Muted);ramHint.Name="MemoryGuidance";ramHint.Height=40;left.Children.Add(ramHint);
        left.Children.Add(SettingsLabel("Разрешение окна"));
        var resolutions=new[]{"1280 × 720","1600 × 900","1920 × 1080","2560 × 1440","3840 × 2160"};
        var resolution=new ComboBox{Name="WindowResolution",ItemsSource=resolutions,SelectedIndex=0};
        // Selects the entry whose text starts with the saved width, for example 1920 matches "1920
        // × 1080". If no entry matches, the first stays selected.
        for(int i=0;i<resolutions.Length;i++)if(resolutions[i].StartsWith(prefs.width.ToString()))resolution.SelectedIndex=i;
        AutomationProperties.SetName(resolution,"Разрешение окна");left.Children.Add(resolution);
        var full=Check(left,"Полноэкранный режим",prefs.fullscreen);full.Name="GameFullscreen";full.Margin=new Thickness(0,10,0,6);
        resolution.IsEnabled=!prefs.fullscreen;var windowHint=SettingsText("",10,Muted);windowHint.MinHeight=18;left.Children.Add(windowHint);
        // In fullscreen the resolution list is disabled and the hint changes. The direct call sets
        // the starting hint to match the loaded setting.
        Action windowChanged=()=>{resolution.IsEnabled=full.IsChecked!=true;windowHint.Text=full.IsChecked==true?"Используется разрешение монитора.":"Окно останется в пределах рабочего стола.";};
        full.Checked+=(s,e)=>windowChanged();full.Unchecked+=(s,e)=>windowChanged();windowChanged();

        var guideHeading=SettingsText("ОРИЕНТИР ДЛЯ КОМПЬЮТЕРА",11,B("#C4AB7C"));guideHeading.Margin=new Thickness(0,0,0,10);right.Children.Add(guideHeading);
        var profileTitle=SettingsText("",16,B("#EEDAB2"));profileTitle.Margin=new Thickness(0,0,0,14);right.Children.Add(profileTitle);
        var guideGrid=new Grid();guideGrid.ColumnDefinitions.Add(new ColumnDefinition());guideGrid.ColumnDefinitions.Add(new ColumnDefinition());right.Children.Add(guideGrid);
        var cpu=SettingsText("",12,B("#CEE0D7"));cpu.Name="CpuHardwareGuide";cpu.Height=100;
        var video=SettingsText("",12,B("#CEE0D7"));video.Name="GpuHardwareGuide";video.Height=100;
        var guideCards=new[]{new[]{"ПРОЦЕССОР","CpuHardwareCard"},new[]{"ВИДЕОКАРТА","GpuHardwareCard"}};
        // Builds the CPU and GPU cards in the two columns. Each holds one of the shared text
        // blocks that profileChanged fills.
        foreach(var guideCard in guideCards){
            bool isCpu=guideCard[1]=="CpuHardwareCard";
            var cardStack=new StackPanel();
            var heading=SettingsText(guideCard[0],11,B("#E2C494"));heading.Margin=new Thickness(0,0,0,10);cardStack.Children.Add(heading);
            cardStack.Children.Add(isCpu?cpu:video);
            var card=new Border{Name=guideCard[1],Background=B("#10242B"),BorderBrush=B("#455B58"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Padding=new Thickness(10,12,10,10),Margin=isCpu?new Thickness(0,0,5,0):new Thickness(5,0,0,0),Child=cardStack};
            Grid.SetColumn(card,isCpu?0:1);guideGrid.Children.Add(card);
        }
        var systemMemoryLabel=SettingsText("ОЗУ компьютера",11,B("#E2C494"));systemMemoryLabel.Margin=new Thickness(0,16,0,6);right.Children.Add(systemMemoryLabel);
        // These starting texts come from preset 0, and the profileChanged call below replaces them
        // at once with the selected preset's texts.
        var systemMemory=SettingsText(GameGraphics.SystemMemoryAdvice[0],12,Ink);systemMemory.Name="SystemMemoryAdvice";right.Children.Add(systemMemory);
        var gameMemory=SettingsText("Выделить игре: "+GameGraphics.GameMemoryAdvice[0],12,B("#E7C58E"));gameMemory.Name="GameMemoryAdvice";gameMemory.Margin=new Thickness(0,10,0,0);right.Children.Add(gameMemory);
        var guideNote=SettingsText("Модели — примеры для 1080p.\nСкорость зависит от базы и драйвера.",11,B("#B9CAC5"));guideNote.Name="HardwareGuideNote";guideNote.Margin=new Thickness(0,14,0,0);right.Children.Add(guideNote);
        right.Children.Add(new Border{Height=1,Background=B("#50605A"),Margin=new Thickness(0,10,0,10)});
        var launcherHeading=SettingsText("ЛАУНЧЕР",13,B("#D0DCD3"));right.Children.Add(launcherHeading);
        var automatic=Check(right,"Обновлять автоматически",prefs.autoUpdates);automatic.Name="LauncherAutoUpdates";automatic.Margin=new Thickness(0,10,0,6);automatic.ToolTip="Проверка новых версий при запуске лаунчера";
        var folderButtons=new Grid();folderButtons.ColumnDefinitions.Add(new ColumnDefinition());folderButtons.ColumnDefinitions.Add(new ColumnDefinition());
        right.Children.Add(folderButtons);
        var gameFolder=Button("Папка игры",()=>OpenProjectFolder(false),false);gameFolder.MinHeight=36;gameFolder.Margin=new Thickness(0,0,5,7);folderButtons.Children.Add(gameFolder);
        var logsFolder=Button("Журнал запуска",()=>OpenProjectFolder(true),false);logsFolder.MinHeight=36;logsFolder.Margin=new Thickness(5,0,0,7);Grid.SetColumn(logsFolder,1);folderButtons.Children.Add(logsFolder);
        // Runs the update without launching, so the files are checked and updated, but no game
        // starts and the window stays open.
        var verify=Button("Проверить файлы сборки",async()=>await PrepareGame(false),false);verify.MinHeight=36;verify.Margin=new Thickness(0,0,0,7);right.Children.Add(verify);
        var update=Button("Проверить обновление",async()=>await CheckUpdate(true),false);update.MinHeight=36;right.Children.Add(update);
        // Updates the memory label and advice. The minimum depends on the preset: index 3 needs
        // 4096, so 3072 triggers the warning. Above 6144 the hint says more is not always faster;
        // otherwise it shows the preset's usual amount. Math.Max guards against a selected index
        // of -1.
        Action memoryChanged=()=>{
            ramText.Text="Память игре: "+(ram.Value/1024.0).ToString("0.#")+" ГБ";
            int level=Math.Max(0,graphics.SelectedIndex);
            int[] minimum={2048,3072,3072,4096,4096};
            bool below=ram.Value<minimum[level];
            ramHint.Foreground=below?B("#E8C17F"):Muted;
            ramHint.Text=below?"Для пресета лучше "+GameGraphics.GameMemoryAdvice[level]+".\nОставь память системе.":ram.Value>6144?"Больше ОЗУ — не всегда быстрее.\nОставь запас для Windows.":"Ориентир: "+GameGraphics.GameMemoryAdvice[level]+" для игры.\nБольшим базам нужно больше.";
        };
        ram.ValueChanged+=(s,e)=>memoryChanged();
        memoryChanged();
        // Refreshes every preset-dependent text and the hardware examples. It then reruns
        // memoryChanged, because the memory thresholds depend on the preset.
        Action profileChanged=()=>{
            int level=Math.Max(0,graphics.SelectedIndex);
            graphicHint.Text=GameGraphics.Hints[level];profileTitle.Text=GameGraphics.Names[level];
            systemMemory.Text=GameGraphics.SystemMemoryAdvice[level];gameMemory.Text="Выделить игре: "+GameGraphics.GameMemoryAdvice[level];
            HardwareModels(cpu,GameGraphics.IntelCpu[level],GameGraphics.AmdCpu[level],"#6AC9FF");
            HardwareModels(video,GameGraphics.NvidiaGpu[level],GameGraphics.AmdGpu[level],"#97D85C");
            memoryChanged();
        };
        graphics.SelectionChanged+=(s,e)=>profileChanged();profileChanged();
        var bottom=new Grid{Margin=new Thickness(0,14,0,0)};bottom.ColumnDefinitions.Add(new ColumnDefinition());bottom.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});Grid.SetRow(bottom,1);content.Children.Add(bottom);
        var version=SettingsText("Лаунчер "+LauncherUpdate.Version,10,Muted);version.VerticalAlignment=VerticalAlignment.Center;bottom.Children.Add(version);
        var actions=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetColumn(actions,1);bottom.Children.Add(actions);
        var cancel=Button("Отменить",()=>Navigate("packs"),false);cancel.MinWidth=124;cancel.Margin=new Thickness(0,0,10,0);actions.Children.Add(cancel);
        // Copies the page state into prefs and saves it. The preset goes through
        // GameGraphics.SaveSelection as well as prefs. Download threads, animations and menu music
        // are fixed here rather than read from controls. A failure to write lands in the button's
        // catch, which shows it in notice.
        var save=Button("Сохранить",()=>{
            prefs.graphicsProfile=GameGraphics.Ids[graphics.SelectedIndex];GameGraphics.SaveSelection(prefs.graphicsProfile);
            prefs.memoryMb=(int)ram.Value;
            // Width and height pairs listed in the same order as the resolution list, so the
            // selected index picks the matching size.
            int[][] sizes=new[]{new[]{1280,720},new[]{1600,900},new[]{1920,1080},new[]{2560,1440},new[]{3840,2160}};
            prefs.width=sizes[resolution.SelectedIndex][0];prefs.height=sizes[resolution.SelectedIndex][1];prefs.downloadThreads=4;prefs.fullscreen=full.IsChecked==true;prefs.animations=true;
            prefs.autoUpdates=automatic.IsChecked==true;prefs.menuMusic=false;
            SavePreferences();UpdateMenuMusic();
            Navigate("packs");notice.Text="Настройки сохранены. Применятся при следующем запуске игры.";
        },true);save.MinWidth=146;actions.Children.Add(save);
        return grid;
    }
    /// <summary>
    /// Creates a checkbox, appends it to the given panel and returns it so the caller can adjust
    /// it.
    /// </summary>
    CheckBox Check(StackPanel parent,string text,bool value) {
        var check=new CheckBox{Content=text,IsChecked=value,Margin=new Thickness(0,7,0,7)};parent.Children.Add(check);return check;
    }

    /// <summary>
    /// Reads the preferences file. Any failure, including a missing file, invalid JSON or a null
    /// result dereferenced below, returns defaults. Memory is clamped to 2048–24576 MB, so 1024
    /// becomes 2048 and 32768 becomes 24576.
    /// </summary>
    static Preferences LoadPreferences() {
        try {
            var loaded=Engine.Json.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Engine.UserDir,"preferences.json")));
            loaded.memoryMb=Math.Max(2048,Math.Min(24576,loaded.memoryMb));
            loaded.animations=true;
            return loaded;
        } catch { return new Preferences(); }
    }
    /// <summary>
    /// Game files and launcher logs both live under Engine.DataDir, in fixed subfolder names.
    /// </summary>
    static string ProjectFolder(bool logs) {
        return Path.Combine(Engine.DataDir, logs ? "launcher-logs" : "game");
    }
    void OpenProjectFolder(bool logs) {
        var folder=ProjectFolder(logs);
        // The folder is created first so the shell always opens an existing folder.
        Directory.CreateDirectory(folder);Process.Start(folder);
    }
    /// <summary>
    /// Writes to a sibling ".next" file, then swaps it into place. File.Replace is used when the
    /// target exists and File.Move on the first save. The old file is therefore never half written.
    /// Errors propagate to the caller.
    /// </summary>
    void SavePreferences() {
        Directory.CreateDirectory(Engine.UserDir);
        var destination=Path.Combine(Engine.UserDir,"preferences.json");
        var next=destination+".next";
        File.WriteAllText(next,Engine.Json.Serialize(prefs));
        if(File.Exists(destination))File.Replace(next,destination,null);else File.Move(next,destination);
    }

    /// <summary>
    /// Runs once after the window loads. It first tries to resume a remembered login and rebuilds
    /// the current page with it, then checks for a launcher update when that is enabled and not
    /// suppressed.
    /// </summary>
    async Task Startup() {
        if(RememberedAccount.Exists){
            notice.Text="Восстанавливаем вход…";
            try{
                Accounts.Current=await Task.Run(()=>RememberedAccount.Resume());
                identity.Text=Accounts.Current.nickname;Navigate(page);notice.Text="С возвращением, "+Accounts.Current.nickname+".";
            }catch(Exception ex) {
                // A failed resume only reports the error. The user stays signed out and can sign
                // in by hand.
                notice.Text=ex.GetBaseException().Message+" Можно войти вручную.";
            }
        }
        if(prefs.autoUpdates&&!skipUpdate)await CheckUpdate(false);
    }
    /// <summary>
    /// Skipped while a task runs or the game is open. manual changes only the message shown when no
    /// update is pending.
    /// </summary>
    async Task CheckUpdate(bool manual) {
        if(busy || (game!=null && !game.HasExited))return;
        busy=true;host.IsEnabled=false;
        try {
            notice.Text="Проверяем обновление лаунчера…";
            string pending=null;
            // pending is set inside the thread-pool lambda and read after the await. A null result
            // means there is nothing to install.
            await Task.Run(()=>pending=LauncherUpdate.Stage());
            if(pending==null){notice.Text=manual?"Установлена актуальная версия лаунчера.":"Лаунчер обновлён. Можно играть.";}
            else {
                notice.Text="Обновление загружено. Перезапускаем лаунчер…";
                // After Apply finishes, the window closes, which ends this launcher session.
                await Task.Run(()=>LauncherUpdate.Apply(pending,false));
                Close();
            }
        } catch(Exception ex) { notice.Text="Обновление не выполнено: "+ex.GetBaseException().Message+". Можно продолжить играть."; }
        finally { busy=false;host.IsEnabled=true; }
    }
    /// <summary>
    /// With launch false it only runs the file update. With launch true it also refreshes the
    /// session, prepares the profile, servers and graphics, starts the game and waits for its
    /// loading screen. It closes the window only if the game is still running at the end.
    /// </summary>
    async Task PrepareGame(bool launch) {
        if(busy) return;
        // A signed-out play request opens the sign-in page and records the request, and SignIn
        // starts the launch after success.
        if(launch && Accounts.Current==null) {
            launchAfterLogin=true;afterLogin="packs";Navigate("account");notice.Text="Войди в аккаунт — после этого запустим выбранную сборку.";return;
        }
        if(game!=null && !game.HasExited) { notice.Text="Minecraft уже запущен.";return; }
        // operation exists only for this run; the Closed handler can cancel it.
        busy=true;host.IsEnabled=false;operation=new CancellationTokenSource();
        progress.Visibility=Visibility.Visible;
        progress.Value=0;
        Engine.DownloadThreads=4;
        // Progress captures the UI synchronization context here, so each report updates notice and
        // the progress bar on the UI thread.
        var report=new Progress<TransferProgress>(p=>{notice.Text=p.text;progress.Value=p.percent;});
        try {
            Release release=await Task.Run(()=>Engine.Update(report,operation.Token));
            if(launch) {
                // A remembered login is resumed again just before launch, which replaces
                // Accounts.Current with the resumed session.
                if(RememberedAccount.Exists)
                    Accounts.Current=await Task.Run(()=>RememberedAccount.Resume());
                var profile=selected??Accounts.Current.profiles[0];
                await Task.Run(()=>Accounts.Prepare(profile));
                Accounts.WriteServers(profile);
                // A JSON round trip makes a separate copy, so setting the game nickname does not
                // change the saved preferences.
                var gamePrefs=Engine.Json.Deserialize<Preferences>(Engine.Json.Serialize(prefs));
                gamePrefs.nickname=Accounts.Current.nickname;
                await Task.Run(()=>GameGraphics.Prepare(gamePrefs,report,operation.Token));
                // The message callback may run on another thread. It is marshalled to the UI
                // thread and skipped once the dispatcher is shutting down.
                game=Engine.StartGame(release,gamePrefs,message=>{
                    if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke((Action)(()=>notice.Text=message));
                },true);
                notice.Text="Запускаем Java и готовим экран загрузки…";
                // Returning here still runs the finally block, but skips the close below, so the
                // window stays open with the wait's message.
                if(!await WaitForGameSplash(game))return;
            }
        } catch(Exception ex) { notice.Text=ex.GetBaseException().Message; }
        finally { busy=false;host.IsEnabled=true;operation.Dispose();operation=null;progress.Visibility=Visibility.Collapsed; }
        if(launch)CloseAfterGameStarted();
    }

    /// <summary>
    /// Polls every 100 ms for the signal file while the process runs. It deletes the file before
    /// returning true, so a later launch cannot see it. After 60 seconds, about 600 polls, it gives
    /// up with false, and it also returns false if the process exits first.
    /// </summary>
    async Task<bool> WaitForGameSplash(Process child) {
        var timeout=Stopwatch.StartNew();
        while(!child.HasExited) {
            if(File.Exists(Engine.ActiveLaunchSignal)) {
                File.Delete(Engine.ActiveLaunchSignal);
                return true;
            }
            if(timeout.ElapsedMilliseconds>60000) {
                notice.Text="Игра ещё запускается. Подробности — в журнале запуска.";
                return false;
            }
            await Task.Delay(100);
        }
        notice.Text="Игра завершилась до появления экрана загрузки. Открой журнал запуска.";
        return false;
    }
    /// <summary>
    /// Closes only while the game process is still running, so a game that has already exited
    /// leaves the launcher open.
    /// </summary>
    void CloseAfterGameStarted() {
        if(game!=null && !game.HasExited)Close();
    }

    /// <summary>
    /// Draws the frame into a PNG. frame takes the window's resources and leaves the window, and it
    /// is sized 1084×714, which is 1100×730 minus the 8-pixel margin on each side. Layout runs
    /// directly at 1100×730. The DPI grows with scale, so a scale of 2 gives a 2200×1460 image at
    /// 192 DPI.
    /// </summary>
    public void Render(string path,double scale=1) {
        frame.Resources=Resources;
        Content=null;frame.Width=1084;frame.Height=714;
        frame.Measure(new Size(1100,730));
        frame.Arrange(new Rect(0,0,1100,730));frame.UpdateLayout();
        var bitmap=new RenderTargetBitmap((int)(1100*scale),(int)(730*scale),96*scale,96*scale,PixelFormats.Pbgra32);
        bitmap.Render(frame);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=File.Create(path))encoder.Save(stream);
    }
    /// <summary>
    /// Item shown in the graphics preset list. Its three properties feed the item template's
    /// bindings.
    /// </summary>
    public sealed class GraphicsChoice {
        public string Name {get;set;}
        public string Detail {get;set;}
        public string Level {get;set;}
        /// <summary>
        /// The closed preset box shows its selected item through this method, so it must return the
        /// name.
        /// </summary>
        public override string ToString() {return Name;}
    }

    /// <summary>
    /// Window-wide styles parsed in the constructor. QuietRepeat and NorthglowThumb are defined
    /// before the ScrollBar and Slider styles because those refer to them through StaticResource,
    /// which resolves only earlier entries. The Slider thumb width of 23 is the value the memory
    /// scale positioning relies on.
    /// </summary>
    static readonly string Styles=@"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
      <Style TargetType='Button'><Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='Foreground' Value='#E5E9E9'/><Setter Property='Background' Value='#202C34'/><Setter Property='BorderBrush' Value='#34434E'/><Setter Property='BorderThickness' Value='2'/><Setter Property='FontWeight' Value='Normal'/><Setter Property='FontSize' Value='12'/><Setter Property='MinHeight' Value='44'/><Setter Property='Padding' Value='18,0'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='edge' CornerRadius='0' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#BD9CDD'/><Setter TargetName='edge' Property='Opacity' Value='.88'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='edge' Property='Opacity' Value='.65'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#F2C580'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='edge' Property='Opacity' Value='.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
      <ControlTemplate x:Key='NavigationButtonTemplate' TargetType='Button'><Border x:Name='edge' CornerRadius='6' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#BD9CDD'/><Setter TargetName='edge' Property='Opacity' Value='.88'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='edge' Property='Opacity' Value='.65'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#F2C580'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='edge' Property='Opacity' Value='.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>
      <Style TargetType='TextBox'><Setter Property='Height' Value='48'/><Setter Property='FontSize' Value='13'/><Setter Property='Foreground' Value='#EFF1F2'/><Setter Property='Background' Value='#111C24'/><Setter Property='BorderBrush' Value='#3A4B58'/><Setter Property='BorderThickness' Value='2'/><Setter Property='Padding' Value='14,12'/><Setter Property='CaretBrush' Value='#D8B3FF'/><Setter Property='SelectionBrush' Value='#76568F'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'><Border x:Name='edge' CornerRadius='0' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ScrollViewer x:Name='PART_ContentHost' Margin='0'/></Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#B99AE3'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
      <Style TargetType='PasswordBox'><Setter Property='Height' Value='48'/><Setter Property='FontSize' Value='13'/><Setter Property='Foreground' Value='#EFF1F2'/><Setter Property='Background' Value='#111C24'/><Setter Property='BorderBrush' Value='#3A4B58'/><Setter Property='BorderThickness' Value='2'/><Setter Property='Padding' Value='14,12'/><Setter Property='CaretBrush' Value='#D8B3FF'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='PasswordBox'><Border x:Name='edge' CornerRadius='0' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ScrollViewer x:Name='PART_ContentHost' Margin='0'/></Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#B99AE3'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
      <Style TargetType='CheckBox'><Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Foreground' Value='#CDD6DB'/><Setter Property='FontSize' Value='10'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'><StackPanel Orientation='Horizontal'><Border x:Name='box' Width='19' Height='19' CornerRadius='0' BorderBrush='#5A6578' BorderThickness='1' Background='#17232C'><Path x:Name='tick' Data='M 1,4 L 4,7 L 10,1' Width='11' Height='8' Stretch='Fill' HorizontalAlignment='Center' VerticalAlignment='Center' Stroke='#201B25' StrokeThickness='1.8' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed'/></Border><ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'/></StackPanel><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='#BB9BE4'/><Setter TargetName='tick' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#FFD18D'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
      <Style TargetType='ComboBox'><Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Foreground' Value='#F0E7D5'/><Setter Property='FontSize' Value='11'/><Setter Property='Height' Value='48'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='ScrollViewer.HorizontalScrollBarVisibility' Value='Disabled'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'><Grid><ToggleButton x:Name='toggle' Focusable='False' IsChecked='{Binding IsDropDownOpen,Mode=TwoWay,RelativeSource={RelativeSource TemplatedParent}}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border x:Name='edge' CornerRadius='4' BorderBrush='#53666A' BorderThickness='1' Background='#162A32'><Grid><Border Width='40' HorizontalAlignment='Right' BorderBrush='#53666A' BorderThickness='1,0,0,0' Background='#20343A' CornerRadius='0,3,3,0'/><Path x:Name='arrow' Data='M 0,0 L 5,5 L 10,0' Stroke='#EAC17C' StrokeThickness='1.6' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,15,0'/></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#C5A875'/></Trigger><Trigger Property='IsChecked' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#EAC17C'/><Setter TargetName='edge' Property='Background' Value='#24383C'/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton><TextBlock Margin='14,0,52,0' VerticalAlignment='Center' Text='{Binding SelectionBoxItem,RelativeSource={RelativeSource TemplatedParent}}' Foreground='{TemplateBinding Foreground}' TextTrimming='CharacterEllipsis' IsHitTestVisible='False'/><Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' PopupAnimation='Fade' Focusable='False'><Border Background='#12252C' BorderBrush='#B59B6B' BorderThickness='1' CornerRadius='5' MinWidth='{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}' Padding='5' Margin='0,7,0,0'><ScrollViewer MaxHeight='360' CanContentScroll='True' HorizontalScrollBarVisibility='Disabled' VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer></Border></Popup></Grid><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='toggle' Property='BorderBrush' Value='#EAC17C'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
      <Style TargetType='ComboBoxItem'><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='Padding' Value='12,11,28,11'/><Setter Property='Margin' Value='0,2'/><Setter Property='Foreground' Value='#E6E8DE'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'><Border x:Name='item' CornerRadius='3' Background='Transparent' BorderBrush='Transparent' BorderThickness='1'><Grid><Border x:Name='accent' Width='3' HorizontalAlignment='Left' Background='Transparent'/><ContentPresenter Margin='{TemplateBinding Padding}'/><Path x:Name='tick' Data='M 0,4 L 3,7 L 9,0' Stroke='#EAC17C' StrokeThickness='1.6' Width='10' Height='9' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,10,0' Visibility='Collapsed'/></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='item' Property='Background' Value='#2A4145'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='item' Property='Background' Value='#304348'/><Setter TargetName='item' Property='BorderBrush' Value='#7E775A'/><Setter TargetName='accent' Property='Background' Value='#EAC17C'/><Setter TargetName='tick' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>

<Style x:Key='QuietRepeat' TargetType='RepeatButton'>
 <Setter Property='Focusable' Value='False'/><Setter Property='IsTabStop' Value='False'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></Setter.Value></Setter>
</Style>
<Style x:Key='NorthglowThumb' TargetType='Thumb'>
 <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Thumb'>
  <Grid Background='Transparent' SnapsToDevicePixels='True'>
   <Border Margin='3' CornerRadius='3' BorderThickness='1' BorderBrush='#AB9167'>
    <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='1,1'><GradientStop Color='#AE936A' Offset='0'/><GradientStop Color='#9575B1' Offset='1'/></LinearGradientBrush></Border.Background>
   </Border>
   <Border x:Name='glow' Margin='3' CornerRadius='3' Background='#E6C58E' Opacity='0'/>
  </Grid>
  <ControlTemplate.Triggers>
   <Trigger Property='IsMouseOver' Value='True'>
    <Trigger.EnterActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='glow' Storyboard.TargetProperty='Opacity' To='.38' Duration='0:0:0.16'/></Storyboard></BeginStoryboard></Trigger.EnterActions>
    <Trigger.ExitActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='glow' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.22'/></Storyboard></BeginStoryboard></Trigger.ExitActions>
   </Trigger>
   <Trigger Property='IsDragging' Value='True'>
    <Trigger.EnterActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='glow' Storyboard.TargetProperty='Opacity' To='.72' Duration='0:0:0.09'/></Storyboard></BeginStoryboard></Trigger.EnterActions>
    <Trigger.ExitActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='glow' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.22'/></Storyboard></BeginStoryboard></Trigger.ExitActions>
   </Trigger>
   <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.35'/></Trigger>
  </ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
</Style>
<Style TargetType='ScrollBar'>
 <Setter Property='Width' Value='14'/><Setter Property='Background' Value='Transparent'/>
 <Setter Property='Stylus.IsPressAndHoldEnabled' Value='False'/><Setter Property='Focusable' Value='False'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
  <Grid Background='Transparent' SnapsToDevicePixels='True'>
   <Border Margin='5,3' CornerRadius='2' Background='#293C43' x:Name='rail'/>
   <Track x:Name='PART_Track' Orientation='{TemplateBinding Orientation}' IsDirectionReversed='True'>
    <Track.DecreaseRepeatButton><RepeatButton x:Name='less' Style='{StaticResource QuietRepeat}' Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
    <Track.Thumb><Thumb x:Name='grip' Style='{StaticResource NorthglowThumb}' MinHeight='24'/></Track.Thumb>
    <Track.IncreaseRepeatButton><RepeatButton x:Name='more' Style='{StaticResource QuietRepeat}' Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
   </Track>
  </Grid>
  <ControlTemplate.Triggers>
   <Trigger Property='Orientation' Value='Horizontal'>
    <Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>
    <Setter TargetName='rail' Property='Margin' Value='3,5'/>
    <Setter TargetName='grip' Property='MinHeight' Value='0'/><Setter TargetName='grip' Property='MinWidth' Value='24'/>
    <Setter TargetName='less' Property='Command' Value='ScrollBar.PageLeftCommand'/><Setter TargetName='more' Property='Command' Value='ScrollBar.PageRightCommand'/>
   </Trigger>
   <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.35'/></Trigger>
  </ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
 <Style.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Width' Value='Auto'/><Setter Property='Height' Value='14'/></Trigger></Style.Triggers>
</Style>
<Style TargetType='Slider'>
 <Setter Property='Height' Value='28'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Slider'>
  <Grid Background='Transparent' VerticalAlignment='Center' Height='28'>
   <Border Height='4' CornerRadius='2' Background='#35474E' Margin='10,0'/>
   <Track x:Name='PART_Track'>
    <Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Grid Background='Transparent'><Border Height='4' CornerRadius='2' Background='#AD946B' VerticalAlignment='Center'/></Grid></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
    <Track.Thumb><Thumb Width='23' Height='24' Style='{StaticResource NorthglowThumb}'/></Track.Thumb>
    <Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Style='{StaticResource QuietRepeat}'/></Track.IncreaseRepeatButton>
   </Track>
  </Grid>
  <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter Property='Background' Value='#20343A'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.35'/></Trigger></ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
</Style>
</ResourceDictionary>";
}
