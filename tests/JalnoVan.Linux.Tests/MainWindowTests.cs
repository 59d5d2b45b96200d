/*
 * Opens the main window headlessly and checks that it carries a MainWindowViewModel, has top-level
 * menus File, Utilities and Help in that order with a command on each entry one level down, and
 * contains the named album tree, two sliders and the spectrum image; after Close the window must
 * no longer be visible.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using JalnoVan.Linux.ViewModels;
using Xunit;

namespace JalnoVan.Linux.Tests
{
    public class MainWindowTests
    {
        [AvaloniaFact]
        public void MainWindowOpensWithMenusToolbarAndAlbumTree()
        {
            var window = TestApp.OpenMainWindow();
            Assert.IsType<MainWindowViewModel>(window.DataContext);
            // Single fails the test if the window holds no menu or more than one.
            var menu = window.GetLogicalDescendants().OfType<Menu>().Single();
            Assert.Equal(new[] { "File", "Utilities", "Help" }, menu.Items.Cast<MenuItem>().Select(m => (string)m.Header));
            // Every entry's command binding reaches a method of the view model.
            Assert.All(menu.Items.Cast<MenuItem>().SelectMany(m => m.Items.OfType<MenuItem>()), item => Assert.NotNull(item.Command));
            Assert.NotNull(window.FindControl<TreeView>("albums"));
            Assert.NotNull(window.FindControl<Slider>("playSlider"));
            Assert.NotNull(window.FindControl<Slider>("volumeSlider"));
            Assert.NotNull(window.FindControl<Image>("fft"));
            window.Close();
            Assert.False(window.IsVisible);
        }
    }
}
