// Stand-in for Xceed.Wpf.Toolkit's BusyIndicator: shows its content, and while IsBusy lays a box with BusyContent over it and disables it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));
        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register("BusyContent", typeof(object), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));

        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public object BusyContent { get { return GetValue(BusyContentProperty); } set { SetValue(BusyContentProperty, value); } }

        static BusyIndicator()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter), "content");
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.PaddingProperty, new Thickness(15, 10, 15, 10));
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(text);
            var overlay = new FrameworkElementFactory(typeof(Grid), "busy");
            overlay.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            overlay.SetValue(VisibilityProperty, Visibility.Collapsed);
            overlay.AppendChild(box);
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);

            var template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = root };
            var busy = new Trigger { Property = IsBusyProperty, Value = true };
            busy.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "busy"));
            busy.Setters.Add(new Setter(IsEnabledProperty, false, "content"));
            template.Triggers.Add(busy);
            TemplateProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(template));
        }
    }
}
