/*
 * Builds a WPF ResourceDictionary that restyles ComboBox, ComboBoxItem, CheckBox and ProgressBar
 * controls. It takes an embedded XAML string, swaps each brace-wrapped token for a hex colour and
 * parses the result with XamlReader. Most tokens come from the current theme palette. Two are
 * fixed RGB colours, and two reuse the accent's RGB with a fixed alpha. Each call rebuilds the
 * dictionary from whatever Theme.Current holds at that moment, so the result follows the active
 * palette as of the call.
 */
using System.Windows;
using System.Windows.Markup;
using Dratazo;
using Dratazo.Common;

namespace Dratazo.Motion {
    /// <summary>
    /// Motion's own styles for ComboBox / CheckBox / ProgressBar (its own XAML,
    /// same palette), to be merged into the window's resources.
    /// </summary>
    public static class MotionStyles {
        /// <summary>
        /// Returns a new dictionary on every call and keeps nothing between calls, so the caller
        /// has to merge it into the window's resources again after a palette change.
        /// </summary>
        public static ResourceDictionary Build() {
            // Reads the palette once, so every token filled in this call comes from the same
            // theme, even if Theme.Current is swapped during the call.
            var p = Theme.Current;
            // Verbatim string with single-quoted attributes, so it needs no escaping. Tokens such
            // as {TEXT} are not markup extensions; they are plain text replaced before parsing. A
            // token left unreplaced would reach the XAML parser as an unknown markup extension.
            // PART_Popup, PART_Track and PART_Indicator are the part names that ComboBox and
            // ProgressBar look up. The toggle's IsChecked is bound two-way to IsDropDownOpen, so
            // pressing it opens the popup.
            const string xaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='ComboBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='MaxDropDownHeight' Value='360'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton x:Name='tb' Focusable='False' ClickMode='Press'
                IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border x:Name='bd' Background='{WINDOW}' BorderBrush='{BORDER}' BorderThickness='1' CornerRadius='4'>
                    <TextBlock Text='&#xE70D;' FontFamily='Segoe MDL2 Assets' FontSize='8' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,8,0' Foreground='{SUB}'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{EDGE}'/></Trigger>
                    <Trigger Property='IsChecked' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{ACCENT}'/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible='False' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                Margin='8,0,22,0' VerticalAlignment='Center' HorizontalAlignment='Left' TextElement.Foreground='{TEXT}'/>
            <Popup x:Name='PART_Popup' IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
              <Border Background='{MENU}' BorderBrush='{BORDER}' BorderThickness='1' CornerRadius='5' Margin='0,2,8,8' Padding='3'
                  MinWidth='{TemplateBinding ActualWidth}' MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                <Border.Effect><DropShadowEffect BlurRadius='12' ShadowDepth='3' Opacity='0.35'/></Border.Effect>
                <ScrollViewer VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBoxItem'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border x:Name='bd' Background='Transparent' CornerRadius='4' Padding='8,4,10,4'>
            <ContentPresenter/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsSelected' Value='True'><Setter TargetName='bd' Property='Background' Value='{TINT}'/></Trigger>
            <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='bd' Property='Background' Value='{HOVER}'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='{TEXT}'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='CheckBox'>
          <StackPanel Orientation='Horizontal' Background='Transparent'>
            <Border x:Name='box' Width='15' Height='15' CornerRadius='3' BorderThickness='1' BorderBrush='{SUB}' Background='{WINDOW}' VerticalAlignment='Center'>
              <TextBlock x:Name='tick' Text='&#xE73E;' FontFamily='Segoe MDL2 Assets' FontSize='10' Foreground='{INK}' HorizontalAlignment='Center' VerticalAlignment='Center' Opacity='0'/>
            </Border>
            <ContentPresenter Margin='7,0,0,0' VerticalAlignment='Center'/>
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property='IsChecked' Value='True'>
              <Setter TargetName='box' Property='Background' Value='{ACCENT}'/>
              <Setter TargetName='box' Property='BorderBrush' Value='{ACCENT}'/>
              <Setter TargetName='tick' Property='Opacity' Value='1'/>
            </Trigger>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='{ACCENT}'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ProgressBar'>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ProgressBar'>
          <Grid>
            <Border x:Name='PART_Track' Background='{TemplateBinding Background}' CornerRadius='3'/>
            <Border x:Name='PART_Indicator' Background='{TemplateBinding Foreground}' CornerRadius='3' HorizontalAlignment='Left'/>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
            // Small local wrapper that keeps the replacement chain short. Its output becomes an
            // attribute value in the XAML, so it has to be a colour string that the brush
            // converter accepts.
            System.Func<System.Windows.Media.Color, string> Hx = c => Dratazo.Common.Theme.Hex(c);
            // String.Replace swaps every occurrence of each token. MENU and INK are fixed colours
            // that ignore the palette. EDGE and TINT keep the accent's RGB with alpha 144 and 48
            // out of 255, about 56% and 19% opacity. They are used for the hover border and the
            // selected-item background.
            string xamlF = xaml
                .Replace("{TEXT}", Hx(p.Text)).Replace("{SUB}", Hx(p.SubText))
                .Replace("{WINDOW}", Hx(p.Window)).Replace("{BORDER}", Hx(p.Border))
                .Replace("{ACCENT}", Hx(p.Accent)).Replace("{HOVER}", Hx(p.Hover))
                .Replace("{MENU}", Hx(System.Windows.Media.Color.FromRgb(36, 33, 25)))
                .Replace("{INK}", Hx(System.Windows.Media.Color.FromRgb(20, 18, 13)))
                .Replace("{EDGE}", Hx(System.Windows.Media.Color.FromArgb(144, p.Accent.R, p.Accent.G, p.Accent.B)))
                .Replace("{TINT}", Hx(System.Windows.Media.Color.FromArgb(48, p.Accent.R, p.Accent.G, p.Accent.B)));
            // Parsing needs no ParserContext because the root element in the string declares the
            // two xmlns namespaces. The cast matches that root element.
            return (ResourceDictionary)XamlReader.Parse(xamlF);
        }
    }
}
