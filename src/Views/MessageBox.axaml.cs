using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.ViewModels;

namespace JalnoVan.Linux.Views
{
    public class MessageBox : Window
    {
        public enum MessageBoxButtons
        {
            Ok
        }

        public MessageBox()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Shows text under title and completes when the box closes. It is modal over parent, or
        /// a plain window when parent is null or not shown (ShowDialog refuses a hidden owner).
        /// Ok is the only button set.
        /// </summary>
        public static Task Show(Window parent, string text, string title, MessageBoxButtons buttons, int width, int height)
        {
            var box = new MessageBox
            {
                Title = title,
                Width = width,
                Height = height,
                DataContext = new MessageBoxViewModel()
            };
            box.FindControl<TextBlock>("text").Text = text;

            if (parent != null && parent.IsVisible)
            {
                return box.ShowDialog(parent);
            }

            var closed = new TaskCompletionSource();
            box.Closed += (sender, args) => closed.TrySetResult();
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.Show();
            return closed.Task;
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
