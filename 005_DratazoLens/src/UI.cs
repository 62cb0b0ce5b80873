/*
 * Builds themed WPF controls from the current palette in Theme.Current. InstallStyles turns a XAML
 * template into implicit styles for TextBox, CheckBox, MenuItem and ListBox and merges it into the
 * application resources, so Application.Current must exist when it is called. The factory methods
 * create brushes from the palette at creation time, so a control keeps the colours that were
 * current when it was made. Signed formats numbers with an explicit plus sign and no negative
 * zero. TaskUi posts task completions back onto a WPF dispatcher.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens {
/// <summary>LENS UI helpers built on the shared theme.</summary>
public static class UI {
    /// <summary>
    /// P is re-read from Theme.Current on every access.
    /// </summary>
    public static Palette P { get { return Theme.Current; } }
    /// <summary>
    /// Raised is the window colour mixed with white at 0.035, and Field is the canvas colour mixed
    /// with black at 0.1.
    /// </summary>
    public static Color Raised { get { return Theme.Mix(P.Window, Colors.White, 0.035); } }
    public static Color Field { get { return Theme.Mix(P.Canvas, Colors.Black, 0.100); } }

    /// <summary>Restyles stock controls to the house look.</summary>
    public static void InstallStyles() {
        var p = Theme.Current;
        string xaml =
@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='TextBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='Background' Value='{FIELD}'/>
    <Setter Property='BorderBrush' Value='{BORDER}'/>
    <Setter Property='CaretBrush' Value='{TEXT}'/>
    <Setter Property='SelectionBrush' Value='{ACCENT}'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Padding' Value='7,4'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='TextBox'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='5'>
            <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{ACCENT}'/></Trigger>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='{FIELDHOT}'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='CheckBox'>
          <StackPanel Orientation='Horizontal' Background='Transparent'>
            <Grid Width='16' Height='16' VerticalAlignment='Center'>
              <Border x:Name='box' CornerRadius='4' BorderBrush='{SUBTEXT}' BorderThickness='1.2' Background='Transparent'/>
              <Border x:Name='fill' CornerRadius='4' Background='{ACCENT}' Opacity='0'/>
              <TextBlock x:Name='tick' Text='&#xE73E;' FontFamily='Segoe MDL2 Assets' FontSize='10' Foreground='#14120D' HorizontalAlignment='Center' VerticalAlignment='Center' Opacity='0'/>
            </Grid>
            <ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/>
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property='IsChecked' Value='True'>
              <Trigger.EnterActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='fill' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.14'/>
                <DoubleAnimation Storyboard.TargetName='tick' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.14'/>
              </Storyboard></BeginStoryboard></Trigger.EnterActions>
              <Trigger.ExitActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='fill' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.14'/>
                <DoubleAnimation Storyboard.TargetName='tick' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.14'/>
              </Storyboard></BeginStoryboard></Trigger.ExitActions>
            </Trigger>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='{TEXT}'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='MenuItem'>
    <Setter Property='Foreground' Value='{TEXT}'/>
  </Style>
  <Style TargetType='ListBox'>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='BorderThickness' Value='0'/>
  </Style>
</ResourceDictionary>";
        // Each placeholder is replaced with a hex colour string. The closing braces keep {FIELD}
        // from matching inside {FIELDHOT}, so the replacement order does not matter. FIELDHOT is
        // the field colour mixed with white at 0.03.
        xaml = xaml.Replace("{TEXT}", Theme.Hex(p.Text)).Replace("{SUBTEXT}", Theme.Hex(p.SubText))
            .Replace("{BORDER}", Theme.Hex(p.Border)).Replace("{ACCENT}", Theme.Hex(p.Accent))
            .Replace("{FIELD}", Theme.Hex(Field)).Replace("{FIELDHOT}", Theme.Hex(Theme.Mix(Field, Colors.White, 0.03)));
        // XamlReader.Parse throws if the substituted text is not valid XAML. Each call to
        // InstallStyles appends another merged dictionary.
        var dict = (ResourceDictionary)XamlReader.Parse(xaml);
        Application.Current.Resources.MergedDictionaries.Add(dict);
    }

    public static TextBlock Label(string text, double size, Color c) { return Theme.Text(text, size, Theme.B(c)); }
    /// <summary>
    /// Caps only styles the text at 11 pt SemiBold in the subtext colour; it does not change the
    /// letter case.
    /// </summary>
    public static TextBlock Caps(string text) { var t = Theme.Text(text, 11, Theme.B(P.SubText)); t.FontWeight = FontWeights.SemiBold; return t; }

    public static Button IconButton(string glyph, string tip, Action click) {
        // Focusable false keeps a click from taking keyboard focus away from the control that has
        // it.
        var b = new Button { Width = 30, Height = 28, Padding = new Thickness(0), ToolTip = tip, Focusable = false };
        b.Content = Theme.Icon(glyph, 13);
        b.Foreground = Theme.B(P.Text);
        // A null click action leaves the button without a handler.
        if (click != null) b.Click += (s, e) => click();
        return b;
    }
    public static Button TextButton(string glyph, string text, string tip, Action click) {
        var b = new Button { Padding = new Thickness(9, 5, 11, 5), Focusable = false, ToolTip = tip };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(glyph)) { var i = Theme.Icon(glyph, 12.5); i.Margin = new Thickness(0, 0, 7, 0); sp.Children.Add(i); }
        sp.Children.Add(Theme.Text(text, 12.5));
        b.Content = sp;
        b.Foreground = Theme.B(P.Text);
        b.BorderBrush = Theme.B(P.Border);
        if (click != null) b.Click += (s, e) => click();
        return b;
    }
    public static Button AccentButton(string text, Action click) {
        var b = new Button { Content = text, Focusable = false };
        // FindResource throws if no resource named AccentButton is reachable from the application
        // resources.
        b.Style = (Style)Application.Current.FindResource("AccentButton");
        if (click != null) b.Click += (s, e) => click();
        return b;
    }

    /// <summary>Two-state toggle button.</summary>
    public static System.Windows.Controls.Primitives.ToggleButton Toggle(string glyph, string text, string tip, Action<bool> changed) {
        var b = new System.Windows.Controls.Primitives.ToggleButton
            { Padding = new Thickness(8, 5, 10, 5), Focusable = false, ToolTip = tip };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(glyph)) {
            var i = Theme.Icon(glyph, 12.5);
            // The gap after the glyph is added only when a text label follows it.
            if (!string.IsNullOrEmpty(text)) i.Margin = new Thickness(0, 0, 7, 0);
            sp.Children.Add(i);
        }
        if (!string.IsNullOrEmpty(text)) sp.Children.Add(Theme.Text(text, 12.5));
        b.Content = sp;
        b.Foreground = Theme.B(P.Text);
        // Checked and Unchecked also fire when IsChecked is set from code, so the callback runs
        // for those changes too.
        if (changed != null) { b.Checked += (s, e) => changed(true); b.Unchecked += (s, e) => changed(false); }
        return b;
    }

    public static Border Hairline(bool vertical) {
        var b = new Border { Background = Theme.B(P.Border) };
        // Only one dimension is fixed at 1; the other stretches to fill the parent.
        if (vertical) b.Width = 1; else b.Height = 1;
        return b;
    }

    public static TextBox Box(string text, double width) {
        var t = new TextBox { Text = text ?? "" };
        // A width of 0 or less leaves the box sized by its layout.
        if (width > 0) t.Width = width;
        return t;
    }

    /// <summary>A pill label with an optional × to remove — a keyword tag.</summary>
    public static Border Chip(string text, Action remove, Action click) {
        // When a remove button is present, the right padding drops from 10 to 4 so the × sits
        // close to the edge.
        var b = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, remove != null ? 4 : 10, 3),
            Margin = new Thickness(0, 0, 6, 6),
            Background = Theme.B(Theme.Mix(P.Window, Colors.White, 0.07)),
            BorderBrush = Theme.B(P.Border), BorderThickness = new Thickness(1) };
        if (click != null) b.Cursor = Cursors.Hand;
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(Theme.Text(text, 12, Theme.B(P.Text)));
        if (remove != null) {
            var x = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Margin = new Thickness(4, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = "Remove" };
            var g = Theme.Icon("\uE711", 8); g.Foreground = Theme.B(P.SubText);
            x.Child = g;
            x.MouseEnter += (s, e) => x.Background = Theme.B(System.Windows.Media.Color.FromArgb(48, 255, 255, 255));
            x.MouseLeave += (s, e) => x.Background = System.Windows.Media.Brushes.Transparent;
            // Marking the event handled stops it from bubbling to the chip, so clicking × runs
            // remove without also running click.
            x.MouseLeftButtonUp += (s, e) => { e.Handled = true; remove(); };
            sp.Children.Add(x);
        }
        b.Child = sp;
        if (click != null) b.MouseLeftButtonUp += (s, e) => click();
        return b;
    }

    /// <summary>Colour-label dots.</summary>
    public static readonly Color[] LabelColors = {
        Colors.Transparent,                          // 0 none
        Color.FromRgb(0xD9, 0x5B, 0x4F),             // 1 red
        Color.FromRgb(0xE3, 0xC1, 0x4B),             // 2 yellow
        Color.FromRgb(0x63, 0xB3, 0x6A),             // 3 green
        Color.FromRgb(0x4F, 0x91, 0xD9),             // 4 blue
        Color.FromRgb(0x9E, 0x72, 0xD8),             // 5 purple
    };
    /// <summary>
    /// The names are index-parallel to LabelColors, with index 0 meaning no label.
    /// </summary>
    public static readonly string[] LabelNames = { "None", "Red", "Yellow", "Green", "Blue", "Purple" };

    public static string Signed(double v, int decimals) {
        // The format has one zero per decimal place. For example, 2 gives "0.00".
        string f = decimals == 0 ? "0" : "0." + new string('0', decimals);
        string s = v.ToString(f, CultureInfo.InvariantCulture);
        // The plus sign is based on the rounded value. For example, 12.345 with 1 decimal becomes
        // "12.3" and then "+12.3", while 0.04 stays "0.0".
        if (Math.Round(v, decimals) > 0) s = "+" + s;
        // A negative value that rounds to zero would print as "-0" or as something like "-0.0"
        // (for example, −0.04 with 1 decimal). The leading minus is stripped, giving "0.0".
        if (s == "-0" || (s.StartsWith("-0.") && Math.Round(v, decimals) == 0)) s = s.Substring(1);
        return s;
    }

    /// <summary>
    /// The icon flag switches the typeface from the UI font to the icon font. Text is always laid
    /// out left to right in the current UI culture.
    /// </summary>
    public static System.Windows.Media.FormattedText FT(string text, double size, System.Windows.Media.Brush b, bool icon = false) {
        return new System.Windows.Media.FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(icon ? Theme.IconFont : Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size, b);
    }
}

public static class TaskUi {
    /// <summary>
    /// The continuation runs whether the task completed, faulted or was cancelled. The callback
    /// gets the finished task on the dispatcher's thread and must check its state itself.
    /// </summary>
    public static void OnUi<T>(this System.Threading.Tasks.Task<T> t, System.Windows.Threading.Dispatcher d,
        Action<System.Threading.Tasks.Task<T>> a) {
        t.ContinueWith(x => d.BeginInvoke(new Action(() => a(x))));
    }
    /// <summary>
    /// This is the non-generic twin of the method above, for tasks that return no value.
    /// </summary>
    public static void OnUi(this System.Threading.Tasks.Task t, System.Windows.Threading.Dispatcher d,
        Action<System.Threading.Tasks.Task> a) {
        t.ContinueWith(x => d.BeginInvoke(new Action(() => a(x))));
    }
}
}
