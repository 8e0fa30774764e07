// Stand-in for MahApps.Metro, which no registry here serves: only the controls that PC_ALTADOR
// uses, built on plain WPF controls, under the xmlns its XAML names.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window { }

    public class MetroTabControl : TabControl { }

    public class MetroTabItem : TabItem { }

    public class CustomValidationPopup : Popup { }

    /// <summary>An on/off switch: a check box whose state is IsOn.</summary>
    public class ToggleSwitch : CheckBox
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register("IsOn", typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).IsChecked = (bool)e.NewValue));

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        protected override void OnChecked(RoutedEventArgs e) { base.OnChecked(e); if (!IsOn) { IsOn = true; } }

        protected override void OnUnchecked(RoutedEventArgs e) { base.OnUnchecked(e); if (IsOn) { IsOn = false; } }
    }

    /// <summary>A text box for a number; Value follows the typed text and the text follows Value.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumericUpDown)d).Text = e.NewValue?.ToString()));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            Value = double.TryParse(Text, out double v) ? v : Value;
        }
    }

    /// <summary>Busy indicator: an endless progress bar, shown while IsActive.</summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing() { IsActive = false; }

        public bool IsActive
        {
            get { return IsIndeterminate; }
            set { IsIndeterminate = value; Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
}
