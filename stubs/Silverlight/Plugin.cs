// Stand-in for the Silverlight plug-in's host side (not Silverlight API): what the browser plug-in does to
// run an application, for the launcher and the tests; and the run-time reading of the views' XAML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace Silverlight
{
    public static class Plugin
    {
        internal static Control focused;
        private static TimeSpan? lastFrame;

        /// <summary>
        /// A new plug-in for the application: fresh dispatcher, frame event and focus, then Startup.
        /// </summary>
        public static void Start(Application app)
        {
            Deployment.Current = new Deployment();
            CompositionTarget.Clear();
            focused = null;
            lastFrame = null;
            Guard(app.OnStartup);
        }

        public static void Frame(TimeSpan renderingTime)
        {
            TimeSpan elapsed = renderingTime - (lastFrame ?? renderingTime);
            lastFrame = renderingTime;
            Deployment.Current.Dispatcher.Run(Guard);
            Guard(() => CompositionTarget.OnRendering(renderingTime));
            foreach (MediaElement media in Visible().OfType<MediaElement>().ToList())
                Guard(() => media.Advance(elapsed));
        }

        public static void Press(Key key) => Guard(() => focused?.OnKeyDown(new KeyEventArgs(key)));

        public static void Exit() => Guard(Application.Current.OnExit);

        /// <summary>
        /// The visible texts, progress values and image sources of the root visual's tree, as one line.
        /// </summary>
        public static string Render() => string.Join(" | ", Visible().Select(e =>
            e is TextBlock text ? text.Text :
            e is ProgressBar bar ? bar.Value.ToString("0.0") :
            e is Image image ? image.Source?.OriginalString : null).Where(s => s != null));

        private static IEnumerable<UIElement> Visible()
        {
            var pending = new Stack<UIElement>();
            pending.Push(Application.Current.RootVisual);
            while (pending.Count > 0)
            {
                UIElement element = pending.Pop();
                if (element == null || element.Visibility != Visibility.Visible) continue;
                yield return element;
                IEnumerable<UIElement> children = element is Grid grid ? grid.Children : new[] { (element as UserControl)?.Content };
                foreach (UIElement child in children.Reverse()) pending.Push(child);
            }
        }

        // An exception out of the application's code goes to UnhandledException, and on if not handled.
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                var e = new ApplicationUnhandledExceptionEventArgs(exception);
                Application.Current.OnUnhandledException(e);
                if (!e.Handled) throw;
            }
        }
    }

    /// <summary>
    /// Builds a view from its XAML: elements, attribute values, event handlers by method name, x:Name and children.
    /// </summary>
    internal static class Xaml
    {
        private static readonly XName xClass = XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml");

        internal static void Load(XElement element, object target, object component)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name == xClass) continue;
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (name == "Name") ((FrameworkElement)component).names[value] = target;
                EventInfo handler = target.GetType().GetEvent(name);
                if (handler != null)
                {
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, component, value));
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(name);
                Type type = property.PropertyType;
                property.SetValue(target, type == typeof(Uri) ? new Uri(value, UriKind.RelativeOrAbsolute)
                                          : type.IsEnum ? Enum.Parse(type, value)
                                          : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            // Property elements such as <Application.Resources> hold nothing the game uses.
            foreach (XElement child in element.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                var item = (UIElement)Activator.CreateInstance(Resolve(child.Name));
                Load(child, item, component);
                if (target is Grid grid) grid.Children.Add(item);
                else ((UserControl)target).Content = item;
            }
        }

        // The default namespace holds the controls; "clr-namespace:N;assembly=A" names any other.
        private static Type Resolve(XName name)
        {
            if (!name.NamespaceName.StartsWith("clr-namespace:"))
                return typeof(Control).Assembly.GetType("System.Windows.Controls." + name.LocalName, true);
            string[] parts = name.NamespaceName.Substring("clr-namespace:".Length).Split(";assembly=");
            return Assembly.Load(parts[1]).GetType(parts[0] + "." + name.LocalName, true);
        }
    }
}
