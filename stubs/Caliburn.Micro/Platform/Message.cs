// Stand-in for Caliburn.Micro 3 (WPF side): the attached property views set in XAML under xmlns
// "http://www.caliburnproject.org", and the one the conventions use. Message.Attach, in the only
// form the views use: "[Event MouseLeave] = [Action HideOptions]" (several joined by ';'); the
// method takes no parameters. View.Model (internal): the content control shows the view of the
// view model it is set to (the conventions use it for content controls and items).
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        private static readonly Regex Trigger = new Regex(@"^\s*\[\s*Event\s+(?<event>\w+)\s*\]\s*=\s*\[\s*Action\s+(?<method>\w+)\s*\]\s*$");

        public static void SetAttach(DependencyObject d, string attachText) => d.SetValue(AttachProperty, attachText);

        public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element) || !(e.NewValue is string text)) return;

            foreach (var message in text.Split(';').Where(m => !string.IsNullOrWhiteSpace(m)))
            {
                var match = Trigger.Match(message);
                if (!match.Success) throw new XamlParseException($"Message.Attach cannot read '{message}'.");

                ActionHook.Attach(element, match.Groups["event"].Value, match.Groups["method"].Value);
            }
        }
    }

    internal static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ContentControl host) || e.OldValue == e.NewValue) return;

            if (e.NewValue == null)
            {
                host.Content = null;
                return;
            }

            var view = ViewLocator.LocateForModel(e.NewValue, host);
            host.Content = view;
            ViewModelBinder.Bind(e.NewValue, view);
        }
    }
}
