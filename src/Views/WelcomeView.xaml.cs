/*
 * A welcome screen that first plays a particle intro and then runs a paged tutorial. In the intro,
 * particles form the brand name, move into the logo slot and hand over to the real wordmark. The
 * tutorial shows one page per feature slide, then a final page of setup steps. The shared state's
 * last error is mirrored into a text line. Each navigation handler changes `_page` and
 * `_skippedFrom`, then calls `RenderPage`, which rebuilds the title, buttons, dots and content
 * from scratch every time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Quamera.Controls;

namespace Quamera.Views;

public partial class WelcomeView : UserControl
{
    /// <summary>
    /// Passed to the particle field as its size when the intro text is formed.
    /// </summary>
    private static readonly Size WindowSize = new(900, 538);
    /// <summary>
    /// Used both to centre the wordmark and as the particles' final target, so the particles gather
    /// where the wordmark later fades in.
    /// </summary>
    private static readonly Rect LogoSlot = new(25, 118, 290, 100);
    /// <summary>
    /// Area where the particles first spell the brand name at the start of the intro.
    /// </summary>
    private static readonly Rect IntroRect = new(60, 120, 780, 260);

    /// <summary>
    /// A null `Examples` means the slide gets no example cards.
    /// </summary>
    private sealed record Slide(SlideIcon.Kind Icon, string Title, string Text, string[]? Examples = null);

    private static readonly Slide[] Slides =
    {
        new(SlideIcon.Kind.Record, "Записывайте встречи и звонки",
            "Quamera записывает диалоги из любых приложений: Телемост, Zoom, Google Meet, Teams и другие.\n\nКогда запись закончится, текст появится в личном кабинете. К нему можно вернуться в любой момент с любого устройства, где вы вошли в свой аккаунт."),
        new(SlideIcon.Kind.Speakers, "Расшифровка с разделением по спикерам",
            "Quamera превращает запись в текст, разделяет участников по голосам, убирает паузы и слова-паразиты.\n\nИмена участников он определяет по тому, как к ним обращаются в разговоре. Достаточно один раз подтвердить имя, и в следующих записях этот голос будет подписан автоматически."),
        new(SlideIcon.Kind.Search, "Найдите любую фразу за секунды",
            "Поиск по всем записям и ответы на вопросы. Quamera найдёт нужный момент и покажет, кто и когда это сказал.",
            new[]
            {
                "Что мы решили с Андреем в марте?",
                "Что я обещал сделать менеджеру на прошлой неделе?",
                "Сколько раз Михаил обещал выполнить мою задачу и переносил срок?",
            }),
    };

    /// <summary>
    /// Shown on the final page, badged 1, 2, 3 by array index plus one.
    /// </summary>
    private static readonly (string Head, string Body)[] Steps =
    {
        ("Войдите или создайте аккаунт",
         "Нажмите кнопку ниже. Откроется браузер: войдите или создайте аккаунт и подтвердите код, который покажет это окно."),
        ("Проверьте доступ к микрофону",
         "Звук из Телемоста, Zoom и других программ Quamera записывает без отдельных разрешений. Микрофон должен быть разрешён в параметрах Windows."),
        ("Записывайте из области уведомлений",
         "Значок Quamera справа внизу, у часов: «Начать запись» и «Остановить». Если значка не видно, нажмите стрелку ˄ и перетащите его на панель задач. Расшифровка записи появится в личном кабинете."),
    };

    private readonly AppState _s = AppState.Shared;
    /// <summary>
    /// Ranges from 0 to `LastPage` inclusive. Values below `LastPage` index `Slides`, and
    /// `LastPage` itself is the steps page.
    /// </summary>
    private int _page;
    /// <summary>
    /// One past the last slide index, so it doubles as the steps page. With three slides, pages 0–2
    /// are slides, 3 is the steps page, and four dots are drawn.
    /// </summary>
    private int LastPage => Slides.Length;
    /// <summary>
    /// Set only by Skip and cleared by every Back. It lets Back from the steps page return to the
    /// slide the user skipped from.
    /// </summary>
    private int? _skippedFrom;

    public WelcomeView()
    {
        InitializeComponent();
        // Makes the wave exactly as wide as the wordmark text at its current font size.
        Wave.Width = Brand.WordmarkWidth(Wordmark.FontSize);
        // Only `LastError` changes are handled; other property notifications are ignored.
        _s.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.LastError)) RenderError();
        };
        // Placement and intro wait for `Loaded`, so the timers and animations start only once the
        // view is in the tree.
        Loaded += (_, _) => { PlaceWordmark(); StartIntro(); };
        // The first page appears without the slide-in animation.
        RenderPage(animate: false);
        // Shows any error that already exists before the first change notification.
        RenderError();
    }

    private void PlaceWordmark()
    {
        // Measuring with infinite space yields the natural text size. Centring is slot origin plus
        // half the spare room, e.g. a 190-wide wordmark gets left 25 + (290 − 190)/2 = 75.
        Wordmark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var sz = Wordmark.DesiredSize;
        Canvas.SetLeft(Wordmark, LogoSlot.X + (LogoSlot.Width - sz.Width) / 2);
        Canvas.SetTop(Wordmark, LogoSlot.Y + (LogoSlot.Height - sz.Height) / 2);
    }

    // При отключённых системных анимациях сразу показываем итоговое состояние.
    private void StartIntro()
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            Layout.Opacity = 1;
            Wave.Opacity = 1;
            Wordmark.Opacity = 1;
            // Matches the animated path, which also ends with the greeting faded out.
            Greeting.Opacity = 0;
            Particles.Visibility = Visibility.Collapsed;
            return;
        }

        Particles.Form("Quamera", IntroRect, ParticleField.Look.Intro, WindowSize, 1300, false);
        // Both timers start now, so 2.0 s and 3.1 s count from the start of the intro. At 2.0 s
        // the particles move to the logo slot while the layout fades in and the greeting fades
        // out.
        After(2.0, () =>
        {
            Particles.Retarget("Quamera", LogoSlot, ParticleField.Look.Panel, 900);
            Fade(Layout, 1, 1);
            Fade(Greeting, 0, 1);
        });
        After(3.1, () =>
        {
            // At 3.1 s the real wordmark and wave fade in while the particles fade out.
            Fade(Wordmark, 1, 0.8);
            Fade(Wave, 1, 0.8);
            // Pausing and collapsing the field after its fade stops it from running once it is
            // invisible.
            Fade(Particles, 0, 0.8, () => { Particles.Paused = true; Particles.Visibility = Visibility.Collapsed; });
        });
    }

    /// <summary>
    /// A one-shot delay: the timer stops on its first tick before running the action, so the action
    /// runs once, on the UI thread.
    /// </summary>
    private static void After(double sec, Action a)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    /// <summary>
    /// No `From` is set, so the fade starts at the current opacity. A new fade replaces any running
    /// opacity animation on the element, and the end value is held afterwards.
    /// </summary>
    private static void Fade(UIElement el, double to, double sec, Action? done = null)
    {
        var a = new DoubleAnimation(to, TimeSpan.FromSeconds(sec))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
        if (done != null) a.Completed += (_, _) => done();
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }

    private void RenderPage(bool animate = true)
    {
        bool contentPage = _page < LastPage;

        // The title is rebuilt as inlines so slide pages can end with an accent-coloured period.
        TutorialTitle.Inlines.Clear();
        if (contentPage)
        {
            TutorialTitle.Inlines.Add(new Run("Что умеет Quamera"));
            TutorialTitle.Inlines.Add(new Run(".") { Foreground = (Brush)FindResource("Accent") });
        }
        else
        {
            TutorialTitle.Inlines.Add(new Run("Три шага до первой записи"));
        }

        // Skip and Next exist only on slide pages. Back appears on every page after the first, so
        // the steps page offers only Back.
        SkipButton.Visibility = contentPage ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _page > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = contentPage ? Visibility.Visible : Visibility.Collapsed;

        Dots.Children.Clear();
        // Draws `LastPage + 1` dots, one per slide plus the steps page, with the current page
        // accented.
        for (int i = 0; i <= LastPage; i++)
            Dots.Children.Add(new Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0),
                Fill = (Brush)FindResource(i == _page ? "Accent" : "BorderStrong"),
            });

        // Content is built anew on every render, and assigning it replaces the previous page.
        FrameworkElement slide = contentPage ? BuildSlide(Slides[_page]) : BuildSteps();
        SlideHost.Content = slide;

        if (!animate) return;
        // Slide-in: the page starts transparent and 24 px to the right, then fades in and slides
        // to 0 over 250 ms with quadratic easing.
        slide.Opacity = 0;
        slide.RenderTransform = new TranslateTransform(24, 0);
        var d = TimeSpan.FromMilliseconds(250);
        slide.BeginAnimation(OpacityProperty, new DoubleAnimation(1, d));
        ((TranslateTransform)slide.RenderTransform).BeginAnimation(
            TranslateTransform.XProperty, new DoubleAnimation(0, d) { EasingFunction = new QuadraticEase() });
    }

    private FrameworkElement BuildSlide(Slide s)
    {
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new SlideIcon(s.Icon));
        head.Children.Add(new TextBlock
        {
            Text = s.Title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 400,
        });
        panel.Children.Add(head);

        panel.Children.Add(BrandText(s.Text));

        // Each example becomes its own left-aligned card: an icon glyph and the phrase wrapped in
        // guillemets.
        if (s.Examples != null)
            foreach (var ex in s.Examples)
            {
                var card = new Border
                {
                    Background = (Brush)FindResource("CardBg"),
                    BorderBrush = (Brush)FindResource("Border"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = "\uE721", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 12, Foreground = (Brush)FindResource("TextMuted"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                });
                row.Children.Add(new TextBlock { Text = $"«{ex}»", FontSize = 14 });
                card.Child = row;
                panel.Children.Add(card);
            }
        return panel;
    }

    // Выделяет акцентом каждое вхождение названия Quamera в тексте.
    private TextBlock BrandText(string text)
    {
        var tb = new TextBlock
        {
            FontSize = 15, Foreground = (Brush)FindResource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 18, 0, 0),
        };
        // Split drops the brand name, so it is re-inserted before every part after the first. "a
        // Quamera b" splits into ["a ", " b"] and becomes "a ", accented "Quamera", " b". A name
        // at either end yields an empty part, which keeps the count right.
        var parts = text.Split("Quamera");
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) tb.Inlines.Add(new Run("Quamera")
                { Foreground = (Brush)FindResource("Accent"), FontWeight = FontWeights.SemiBold });
            tb.Inlines.Add(new Run(parts[i]));
        }
        return tb;
    }

    private FrameworkElement BuildSteps()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 30, 0, 0) };

        for (int i = 0; i < Steps.Length; i++)
        {
            // Each step row is a grid: a fixed 38-wide column for the round number badge, and the
            // rest for heading and body.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 22) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            var badge = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = (Brush)FindResource("Accent"), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("Bg"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(badge);

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = Steps[i].Head, FontSize = 15, FontWeight = FontWeights.Medium });
            text.Children.Add(new TextBlock
            {
                Text = Steps[i].Body, FontSize = 13, Foreground = (Brush)FindResource("TextSecondary"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            panel.Children.Add(row);
        }
        return panel;
    }

    private void RenderError()
    {
        // A null error shows as empty text. The line is collapsed whenever the error is null or
        // empty.
        ErrorText.Text = _s.LastError ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(_s.LastError) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // The current slide is recorded before the jump so that Back can return to it.
        _skippedFrom = _page;
        _page = LastPage;
        RenderPage();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // The guard keeps `_page` from passing `LastPage` even if this runs on the steps page.
        if (_page < LastPage) { _page += 1; RenderPage(); }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // After Skip from slide 0 to page 3, Back goes to 0, not 2. Otherwise Back steps one page,
        // and page 0 stays put but still re-renders.
        if (_page == LastPage && _skippedFrom is { } from) _page = from;
        else if (_page > 0) _page -= 1;
        // Cleared after any Back, so a later Back from the steps page, reached via Next, goes back
        // one page.
        _skippedFrom = null;
        RenderPage();
    }

    /// <summary>
    /// Sign-in is left to the shared state; this view only shows the `LastError` it reports.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e) => _s.Connect();

    private void Site_Click(object sender, RoutedEventArgs e) => SystemIntegration.OpenUrl("https://recorder-site.example");
}
