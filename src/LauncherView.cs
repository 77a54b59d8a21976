/*
 * A borderless, transparent, fixed-size window whose content is a Grid loaded from an embedded
 * XAML resource, with its named elements reached through Find. It wires the close and continue
 * buttons and raises Submitted with the key box's password. It lets the window be dragged from
 * text or background, and Render switches panels, texts and focus for each stage.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal sealed class LauncherView : Window {
  internal readonly Grid Root;
  internal readonly WaystoneEmblem Crystal;
  internal event Action<string> Submitted;
  internal LauncherView() {
    Title = "Waystone";
    Width = 760;
    Height = 480;
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.NoResize;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./assets/fonts/#Golos Text");
    UseLayoutRounding = true;
    SnapsToDevicePixels = true;
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
    TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
    // Root is the XAML's root Grid. The cast and every Find call depend on the resource declaring
    // those element names with those types.
    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherView.xaml")) Root = (Grid)XamlReader.Load(stream);
    Content = Root;
    Find<TextBlock>("Heading").FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./assets/fonts/#Golos Text");
    Crystal = new WaystoneEmblem();
    Find<Grid>("Emblem").Children.Add(Crystal);
    using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("waystone.ico")) {
      if (icon != null) {
        IconBitmapDecoder decoder = new IconBitmapDecoder(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        Icon = decoder.Frames[0];
      }
    }
    Find<Button>("CloseButton").Click += delegate { Close(); };
    // The password text travels only as the Submitted argument. The box is cleared on close, and
    // by Render outside the Key, Error and Checking stages.
    Find<Button>("ContinueButton").Click += delegate { if (Submitted != null) Submitted(Find<PasswordBox>("KeyInput").Password); };
    Closed += delegate { Find<PasswordBox>("KeyInput").Clear(); };
    Root.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
      // Dragging starts only from text or the bare root, so clicks on buttons and the input still
      // work. DragMove throws InvalidOperationException when the left button is no longer down,
      // and that exception is ignored.
      if (e.OriginalSource is TextBlock || e.OriginalSource == Root) {
        try { DragMove(); } catch (InvalidOperationException) { }
      }
    };
    Loaded += delegate {
      // With animation on, the sweep rectangle moves forever from -96 to the body's width every
      // 1.8 s. Without animation, it is widened to cover the body statically.
      if (SystemParameters.ClientAreaAnimation) {
        TranslateTransform transform = (TranslateTransform)Find<Rectangle>("Sweep").RenderTransform;
        transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-96, Find<Grid>("Body").ActualWidth, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
      } else Find<Rectangle>("Sweep").Width = Find<Grid>("Body").ActualWidth;
    };
  }

  internal T Find<T>(string name) where T : FrameworkElement {
    return (T)Root.FindName(name);
  }

  internal void Render(LauncherStage stage, string error) {
    // Keeping the key through Checking lets it survive into a following Error render. Every other
    // stage wipes it.
    if (stage != LauncherStage.Key && stage != LauncherStage.Error && stage != LauncherStage.Checking) Find<PasswordBox>("KeyInput").Clear();
    Find<StackPanel>("KeyPanel").Visibility = stage == LauncherStage.Key || stage == LauncherStage.Error ? Visibility.Visible : Visibility.Collapsed;
    Find<StackPanel>("WaitPanel").Visibility = stage == LauncherStage.WaitingForGame ? Visibility.Visible : Visibility.Collapsed;
    Find<StackPanel>("ProgressPanel").Visibility = stage == LauncherStage.Checking || stage == LauncherStage.Connecting || stage == LauncherStage.Downloading || stage == LauncherStage.Verifying || stage == LauncherStage.Starting || stage == LauncherStage.Updating ? Visibility.Visible : Visibility.Collapsed;
    Find<TextBlock>("Subtitle").Text = stage == LauncherStage.Key || stage == LauncherStage.Error ? "Введите ключ, чтобы продолжить" : stage == LauncherStage.WaitingForGame ? "Всё готово к путешествию" : stage == LauncherStage.Intro ? "Ваш путь начинается здесь" : "Готовим ваше пространство";
    // Stages without progress text, such as Intro, Key, Error or WaitingForGame, get an empty
    // string.
    string progress = stage == LauncherStage.Checking ? "Проверяем ключ" : stage == LauncherStage.Connecting ? "Подключаемся к серверу" : stage == LauncherStage.Downloading ? "Загружаем программу" : stage == LauncherStage.Verifying ? "Проверяем файлы" : stage == LauncherStage.Updating ? "Обновляем лоадер" : stage == LauncherStage.Starting ? "Запускаем Waystone" : "";
    Find<TextBlock>("ProgressText").Text = progress;
    Find<TextBlock>("ProgressDetail").Text = stage == LauncherStage.Downloading ? "Оставьте лаунчер открытым" : stage == LauncherStage.Checking ? "Это займёт несколько секунд" : "";
    Find<TextBlock>("ErrorText").Text = error ?? "";
    Find<TextBlock>("ContinueLabel").Text = stage == LauncherStage.Error ? "Попробовать снова" : "Продолжить";
    if (stage == LauncherStage.Key || stage == LauncherStage.Error) Find<PasswordBox>("KeyInput").Focus();
    // When animations are enabled, each render fades the body in from zero over 260 ms.
    if (SystemParameters.ClientAreaAnimation) Find<Grid>("Body").BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
  }

}
