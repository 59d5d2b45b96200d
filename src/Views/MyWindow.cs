/*
 * Gives a main window the two IMainWindow callbacks: moving the play slider with its time labels,
 * and selecting a track in the album tree. Both look up controls by name and return 1 when done.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;

namespace JalnoVan.Linux.Views
{
    public class MyWindow: ReactiveWindow<MainWindowViewModel>, IMainWindow
    {
        #region IMainWindow

        public int updateSliderValue(double value, string elapsedTime, string leftTime)
        {
            Slider slider = this.FindControl<Slider>("playSlider");
            // With no slider found this returns 0 before the labels are touched.
            if (slider == null) return 0;
            slider.Value = value;
            TextBlock tblock = this.FindControl<TextBlock>("elapsedTime");
            TextBlock tblock2 = this.FindControl<TextBlock>("leftTime");
            tblock.Text = elapsedTime;
            tblock2.Text = leftTime;
            return 1;
        }

        public int updateTrackSelection(Track track)
        {
            TreeView albums = this.FindControl<TreeView>("albums");
            var vm = (DataContext as MainWindowViewModel);
            (int X, int Y) = vm.FindIndexOf(track);
            albums.SelectedItems.Clear();
            albums.SelectedItem = vm.allItems[X].CueObj.Tracks[Y];
            return 1;   
        }
        #endregion
    }
}
