/*
 * Holds the current palette and turns it into application-wide control styles. Install stores the
 * palette in Current, fills the colour placeholders of a XAML template with the palette's hex
 * values, and merges the parsed dictionary into the application's resources. The helpers around it
 * parse, print and blend colours, make frozen brushes and the text blocks other screens build
 * from, and give each program a data folder. Install must run before code that reads Current, as
 * the ribbon and recent-file panels do when they are built.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Dratazo.Common
{
    /// <summary>
    /// The suite's look: the current palette, its fonts and brushes, and the control styles that
    /// Install puts into the application.
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// Install sets this field. The builders in this namespace read it when they create
        /// controls, and since their brushes are frozen, controls built earlier keep the colours of
        /// that moment.
        /// </summary>
        public static Palette Current;

        /// <summary>
        /// The three families the builders use, for interface text, icon glyphs and headings.
        /// </summary>
        public static readonly FontFamily UiFont = new FontFamily("Segoe UI");
        public static readonly FontFamily IconFont = new FontFamily("Segoe MDL2 Assets");
        public static readonly FontFamily Serif = new FontFamily("Georgia");

        /// <summary>
        /// Ink is the text colour placed on accent fills in dark palettes.
        /// </summary>
        public static readonly Color Ink = C("#17150F");
        public static readonly Color Paper = C("#F5F4EF");

        public static void Install(Application app, Palette p)
        {
            Current = p;
            // FIELD is the canvas colour on dark palettes and white on light ones. ACCENTHOT moves
            // the accent 12% toward white on dark palettes and toward black on light ones. No
            // placeholder's text, braces included, occurs inside another's, so the order of the
            // Replace calls does not matter.
            string xaml = StylesXaml
                .Replace("{WINDOW}", Hex(p.Window)).Replace("{PANEL}", Hex(p.Panel))
                .Replace("{FIELD}", Hex(p.IsDark ? p.Canvas : Colors.White))
                .Replace("{BORDER}", Hex(p.Border)).Replace("{TEXT}", Hex(p.Text))
                .Replace("{SUBTEXT}", Hex(p.SubText)).Replace("{ACCENT}", Hex(p.Accent))
                .Replace("{ACCENTHOT}", Hex(Mix(p.Accent, p.IsDark ? Colors.White : Colors.Black, 0.12)))
                .Replace("{ONACCENT}", Hex(p.IsDark ? Ink : Colors.White))
                .Replace("{HOVER}", Hex(p.Hover)).Replace("{PRESSED}", Hex(p.Pressed));
            // Each call adds one more dictionary, and WPF searches merged dictionaries from last
            // to first, so the latest install wins for any key defined in several.
            app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(xaml));
        }

        public static SolidColorBrush B(Color c)
        {
            // A frozen brush cannot change afterwards and can be shared between elements and
            // threads.
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Accepts the same strings as C and throws the same way.
        /// </summary>
        public static SolidColorBrush B(string hex) { return B(C(hex)); }

        /// <summary>"#RRGGBB" or "#AARRGGBB"; anything else throws.</summary>
        public static Color C(string hex)
        {
            // Only the prefix and length are checked here. A non-hex digit fails in uint.Parse,
            // which also throws FormatException.
            if (hex == null || hex.Length < 1 || hex[0] != '#' || (hex.Length != 7 && hex.Length != 9))
                throw new FormatException("Not a colour: " + hex);
            // Example: "#102030" parses to 0x102030, so R, G and B are 0x10, 0x20 and 0x30, and
            // alpha defaults to 255. With nine characters, the top byte is alpha.
            uint v = uint.Parse(hex.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            byte a = hex.Length == 9 ? (byte)(v >> 24) : (byte)255;
            return Color.FromArgb(a, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public static string Hex(Color c)
        {
            // Always writes all four channels as "#AARRGGBB", which C reads back to the same
            // colour and XAML accepts.
            return "#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        public static Color Mix(Color a, Color b, double t)
        {
            // Blends each channel linearly, alpha included: t = 0 gives a, and t = 1 gives b.
            // Example: a channel of 200 blended toward 255 at t = 0.08 is 200 + 55 × 0.08 = 204.4,
            // rounded to 204.
            Func<byte, byte, byte> m = (x, y) => (byte)Math.Round(x + (y - x) * t);
            return Color.FromArgb(m(a.A, b.A), m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
        }

        public static TextBlock Text(string text, double size, Brush fg = null)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontFamily = UiFont, VerticalAlignment = VerticalAlignment.Center };
            // With no brush, the block sets no local Foreground and takes the one it inherits from
            // its container or style.
            if (fg != null) t.Foreground = fg;
            return t;
        }

        public static TextBlock Heading(string text, double size)
        {
            // Same as Text, but in the serif family.
            var t = Text(text, size);
            t.FontFamily = Serif;
            return t;
        }

        /// <summary>
        /// Glyphs are drawn in the icon family and centred both ways, so a caller can size the
        /// block and the glyph stays in its middle.
        /// </summary>
        public static TextBlock Icon(string glyph, double size)
        {
            return new TextBlock
            {
                Text = glyph,
                FontSize = size,
                FontFamily = IconFont,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>The suite ships no logo image, so there is none to show.</summary>
        public static ImageSource Logo(bool onLight) { return null; }

        public static string DataDir(string app)
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so every
            // caller gets a path whose folder is present.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dratazo", app);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Install fills the placeholders in braces before parsing. HoverFill and PressedFill are
        /// keyed brushes looked up dynamically, while every other colour becomes a fixed literal.
        /// When several triggers in a template match, the later one wins, so pressed beats hover
        /// and checked beats both. Button, ToggleButton and RepeatButton take PlainButton as their
        /// implicit style, AccentButton must be requested by key, and the ComboBox template keeps
        /// the PART_ names the ComboBox control looks for.
        /// </summary>
        const string StylesXaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <SolidColorBrush x:Key='HoverFill' Color='{HOVER}'/>
  <SolidColorBrush x:Key='PressedFill' Color='{PRESSED}'/>
  <Style x:Key='PlainButton' TargetType='ButtonBase'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='BorderBrush' Value='Transparent'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='8,4'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ButtonBase'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='5'>
            <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='{DynamicResource HoverFill}'/></Trigger>
            <Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='{DynamicResource PressedFill}'/></Trigger>
            <Trigger Property='ToggleButton.IsChecked' Value='True'><Setter TargetName='bd' Property='Background' Value='{PRESSED}'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='Button' BasedOn='{StaticResource PlainButton}'/>
  <Style TargetType='ToggleButton' BasedOn='{StaticResource PlainButton}'/>
  <Style TargetType='RepeatButton' BasedOn='{StaticResource PlainButton}'/>
  <Style x:Key='AccentButton' TargetType='Button' BasedOn='{StaticResource PlainButton}'>
    <Setter Property='Background' Value='{ACCENT}'/>
    <Setter Property='Foreground' Value='{ONACCENT}'/>
    <Setter Property='FontWeight' Value='SemiBold'/>
    <Setter Property='Padding' Value='14,6'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='5'>
            <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='{ACCENTHOT}'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='TextBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='Background' Value='{FIELD}'/>
    <Setter Property='BorderBrush' Value='{BORDER}'/>
    <Setter Property='CaretBrush' Value='{TEXT}'/>
    <Setter Property='SelectionBrush' Value='{ACCENT}'/>
    <Setter Property='Padding' Value='5,3'/>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
  </Style>
  <Style TargetType='RadioButton'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
  </Style>
  <Style TargetType='ComboBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton Focusable='False' ClickMode='Press' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border x:Name='bd' Background='{FIELD}' BorderBrush='{BORDER}' BorderThickness='1' CornerRadius='4'>
                    <TextBlock Text='&#xE70D;' FontFamily='Segoe MDL2 Assets' FontSize='8' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,7,0' Foreground='{SUBTEXT}'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{ACCENT}'/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible='False' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' Margin='7,0,20,0' VerticalAlignment='Center' HorizontalAlignment='Left'/>
            <TextBox x:Name='PART_EditableTextBox' Visibility='Collapsed' Margin='2,1,18,1' Padding='4,0' BorderThickness='0' Background='Transparent' VerticalContentAlignment='Center' IsReadOnly='{TemplateBinding IsReadOnly}'/>
            <Popup x:Name='PART_Popup' IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
              <Border Background='{PANEL}' BorderBrush='{BORDER}' BorderThickness='1' CornerRadius='5' Padding='3' MinWidth='{TemplateBinding ActualWidth}' MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                <ScrollViewer VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='IsEditable' Value='True'><Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBoxItem'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border x:Name='bd' Background='Transparent' CornerRadius='4' Padding='7,4'>
            <ContentPresenter/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsSelected' Value='True'><Setter TargetName='bd' Property='Background' Value='{PRESSED}'/></Trigger>
            <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='bd' Property='Background' Value='{HOVER}'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ContextMenu'>
    <Setter Property='Background' Value='{PANEL}'/>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='BorderBrush' Value='{BORDER}'/>
  </Style>
  <Style TargetType='MenuItem'>
    <Setter Property='Foreground' Value='{TEXT}'/>
  </Style>
  <Style TargetType='ToolTip'>
    <Setter Property='Background' Value='{PANEL}'/>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='BorderBrush' Value='{BORDER}'/>
  </Style>
  <Style TargetType='ListBox'>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='BorderThickness' Value='0'/>
  </Style>
</ResourceDictionary>";
    }
}
