/*
 * Builds a track row in code for a TreeView: a vertical stack of a title and a secondary title
 * bound to the track item, plus a context menu whose commands are bound to the tree's DataContext.
 * Values shared by every row come through TreeViewBinding: commands, theme class flags and title
 * font size. Per-track text and the command parameter come from the row's own DataContext.
 * BuildTrackItem calls BuildTrackContextMenu, which calls AddTrackMenuItem once per action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Properties;
using Avalonia.Input;
using Avalonia.Threading;
using System.Reactive.Linq;
using JalnoVan.Linux.Views;

namespace JalnoVan.Linux.Views
{
    public partial class MainWindow : MyWindow
    {
        private static Binding TreeViewBinding(string path, BindingMode mode = BindingMode.Default)
        {
            // Commands, classes and font size live on the tree's DataContext rather than on each
            // track item, so these bindings walk up the logical tree (a context menu's popup is
            // outside the visual one) to the nearest TreeView ancestor; an item's own DataContext
            // is the track.
            return new Binding(path)
            {
                Mode = mode,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(TreeView),
                    Tree = TreeType.Logical
                }
            };
        }

        /// <summary>
        /// Returns the row panel; the caller supplies the name scope in which both text blocks are
        /// registered.
        /// </summary>
        private static Control BuildTrackItem(INameScope nameScope)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            var trackTitle = new TextBlock
            {
                Margin = new Thickness(20, 0, 0, 0),
                Name = "trackTitle"
            };
            panel.Children.Add(trackTitle);
            // Registering in the supplied scope lets code holding that scope find the block by
            // name; setting Name above does not by itself add it to this scope.
            nameScope.Register("trackTitle", trackTitle);
            // Each BindClass switches the named style class on or off as the bound flag on the
            // tree's DataContext changes, so the light and dark foregrounds follow theme flags
            // held once for the whole tree.
            trackTitle.BindClass("LightForeGround_T", TreeViewBinding("DataContext.Classes"), null);
            trackTitle.BindClass("DarkForeGround_T", TreeViewBinding("DataContext.Classes2"), null);
            trackTitle.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.TwoWay });
            trackTitle.Bind(TextBlock.FontSizeProperty, TreeViewBinding("DataContext.trackFontSize", BindingMode.TwoWay));
            // Each call builds a fresh menu, so every row gets its own menu instance with its own
            // styles.
            trackTitle.ContextMenu = BuildTrackContextMenu();

            var trackTitleExtra = new TextBlock
            {
                Margin = new Thickness(20, 0, 0, 0),
                Name = "trackTitle_extra"
            };
            panel.Children.Add(trackTitleExtra);
            nameScope.Register("trackTitle_extra", trackTitleExtra);
            trackTitleExtra.BindClass("LightForeGround_2", TreeViewBinding("DataContext.Classes"), null);
            // The "!" negates the bound value, so the dark class is set exactly when Classes is
            // false, rather than following a second flag as the title does.
            trackTitleExtra.BindClass("DarkForeGround_2", TreeViewBinding("!DataContext.Classes"), null);
            trackTitleExtra.Bind(TextBlock.TextProperty, new Binding("TitleExtra") { Mode = BindingMode.TwoWay });
            // Fixed size, unlike the title, whose size follows trackFontSize on the tree.
            trackTitleExtra.FontSize = 15;

            return panel;
        }

        private static ContextMenu BuildTrackContextMenu()
        {
            var menu = new ContextMenu();

            // Styles added to the menu itself colour its items and separators, so the menu's look
            // is set here rather than inherited.
            menu.Styles.Add(new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF454545))
                }
            });
            menu.Styles.Add(new Style(x => x.OfType<Separator>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFEE)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF252525))
                }
            });
            // Targets the header presenter inside a selected item's template, changing only the
            // header text colour.
            menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFDEB887))
                }
            });
            // Applies only to hovered menu items nested under another menu item, tinting the
            // border at their layout root.
            menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Child().OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF888877))
                }
            });

            AddTrackMenuItem(menu, Properties.Resources.Play, "DataContext.ContextMenuCommand_Play");
            AddTrackMenuItem(menu, Properties.Resources.AlbumMetaInfo, "DataContext.ContextMenuCommand_Info");
            AddTrackMenuItem(menu, Properties.Resources.EditAudioFileMetaData, "DataContext.ContextMenuCommand_MetaInfo");
            AddTrackMenuItem(menu, Properties.Resources.ShowAudioFilesinFilesManager, "DataContext.ContextMenuCommand_Show");

            return menu;
        }

        private static void AddTrackMenuItem(ContextMenu menu, object header, string commandPath)
        {
            var item = new MenuItem { Header = header };
            menu.Items.Add(item);
            item.Bind(MenuItem.CommandProperty, TreeViewBinding(commandPath));
            // "." binds to the row's whole DataContext, so the command found on the tree receives
            // the track whose menu was opened.
            item.Bind(MenuItem.CommandParameterProperty, new Binding("."));
        }
    }
}
