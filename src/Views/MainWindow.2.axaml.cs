/*
 * Builds in code the template for one album row of a tree view, plus the context menu on that
 * row's title. BuildAlbumTreeItem lays out a play marker, cover art and a stack of title and
 * length texts, each bound to properties of the row's own data item. Settings shared by all rows
 * come from the enclosing TreeView's DataContext through TreeViewBinding. These are foreground
 * classes, the album font size and the menu commands. Menu items call those shared commands and
 * pass their own DataContext as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.ReactiveUI;
using Avalonia.Media;
using DiscUtils.Iso9660;
using JalnoVan.Linux.ViewModels;
using System;
using System.Linq;
using System.Linq.Expressions;
using Avalonia.Styling;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Drawing;
using System.Text.Json.Serialization;
using DiscUtils.Streams;
using Avalonia.Media.Imaging;
using JalnoVan.Linux.Views;

namespace JalnoVan.Linux.Views
{
    public partial class MainWindow : MyWindow
    {
        /// <summary>
        /// Bindings made here resolve against the nearest TreeView ancestor, not the row's item. So
        /// a path like "DataContext.albumFontSize" reads from the tree's view model. The search
        /// uses the logical tree, which is what lets the popup context menu reach the tree as well.
        /// </summary>
        private static Binding TreeViewBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView), Tree = TreeType.Logical }
            };
        }

        private static Control BuildAlbumTreeItem()
        {
            // Every call creates its own scope, so the fixed names registered below do not clash
            // between rows.
            var nameScope = new NameScope();

            var root = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            NameScope.SetNameScope(root, nameScope);

            // Marker of the album that is playing
            var note = new Avalonia.Controls.Image
            {
                Name = "note",
                Width = 20d,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            nameScope.Register("note", note);
            // Binds to a property literally named "note" on the row's item.
            note.Bind(Avalonia.Controls.Image.SourceProperty, new Binding("note"));
            root.Children.Add(note);

            // Cover art
            var artwork = new Avalonia.Controls.Image
            {
                Name = "artwork",
                Width = 40d,
                Height = 40d,
                Margin = new Thickness(0d, 0d, 5d, 3d),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            nameScope.Register("artwork", artwork);
            // Both the visibility and the image come from the row's item, so a row can hide its
            // artwork on its own.
            artwork.Bind(Visual.IsVisibleProperty, new Binding("IsArtworkVisible"));
            artwork.Bind(Avalonia.Controls.Image.SourceProperty, new Binding("GetArtwork"));
            root.Children.Add(artwork);

            var texts = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            root.Children.Add(texts);

            // Album title with its context menu
            var albumTitleTextBlock = new TextBlock
            {
                Name = "albumTitleTextBlock",
                FontFamily = new Avalonia.Media.FontFamily(new Uri("avares://JalnoVan.Linux/Views/MainWindow.axaml"), "avares://JalnoVan.Linux/Assets/WenQuanYiMicroHei-01.ttf#WenQuanYi Micro Hei"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            nameScope.Register("albumTitleTextBlock", albumTitleTextBlock);
            // Two separate flags on the tree's view model drive these two classes. Classes and
            // Classes2 are independent, so both classes, or neither, can be set at once.
            albumTitleTextBlock.BindClass("LightForeGround", TreeViewBinding("DataContext.Classes"), null);
            albumTitleTextBlock.BindClass("DarkForeGround", TreeViewBinding("DataContext.Classes2"), null);
            albumTitleTextBlock.Bind(TextBlock.TextProperty, new Binding("AlbumTitle") { Mode = BindingMode.TwoWay });
            // The size is shared through the tree's view model, so changing albumFontSize there
            // resizes the titles in every row.
            var albumFontSizeBinding = TreeViewBinding("DataContext.albumFontSize");
            albumFontSizeBinding.Mode = BindingMode.TwoWay;
            albumTitleTextBlock.Bind(TextBlock.FontSizeProperty, albumFontSizeBinding);
            // A new menu is built for each row, and it finds its commands through the logical
            // tree.
            albumTitleTextBlock.ContextMenu = BuildAlbumContextMenu();
            texts.Children.Add(albumTitleTextBlock);

            // Track length
            var trackTitleTextBlock = new TextBlock
            {
                Name = "trackTitleTextBlock",
                FontSize = 15d
            };
            nameScope.Register("trackTitleTextBlock", trackTitleTextBlock);
            trackTitleTextBlock.BindClass("LightForeGround_2", TreeViewBinding("DataContext.Classes"), null);
            // Unlike the title, the dark class here uses the negation of Classes. This way exactly
            // one of the two track classes is active at any time.
            trackTitleTextBlock.BindClass("DarkForeGround_2", TreeViewBinding("!DataContext.Classes"), null);
            trackTitleTextBlock.Bind(TextBlock.TextProperty, new Binding("LengthString") { Mode = BindingMode.TwoWay });
            texts.Children.Add(trackTitleTextBlock);

            return root;
        }

        /// <summary>
        /// The menu lives in its own popup, so its TreeView bindings walk the logical tree through
        /// the row up to the tree.
        /// </summary>
        private static ContextMenu BuildAlbumContextMenu()
        {
            var menu = new ContextMenu();

            var menuItemStyle = new Style(x => x.OfType<MenuItem>());
            menuItemStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(0xFFFFFFFF)));
            menuItemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(0xFF454545)));
            // The setter value is a binding, so menu text tracks the same albumFontSize as the
            // album titles.
            menuItemStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, TreeViewBinding("DataContext.albumFontSize")));
            menu.Styles.Add(menuItemStyle);

            var separatorStyle = new Style(x => x.OfType<Separator>());
            separatorStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(0xFFFFFFEE)));
            separatorStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(0xFF252525)));
            menu.Styles.Add(separatorStyle);

            // Targets the header presenter inside the template of a MenuItem with the :selected
            // pseudo-class, recolouring only the header text.
            var selectedStyle = new Style(x => x.OfType<MenuItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"));
            selectedStyle.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(0xFFDEB887)));
            menu.Styles.Add(selectedStyle);

            // The Child() step limits this selector to MenuItems nested directly inside another
            // MenuItem. Its target is the layout border in their template.
            var pointerOverStyle = new Style(x => x.OfType<MenuItem>().Child().OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"));
            pointerOverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(0xFF888877)));
            menu.Styles.Add(pointerOverStyle);

            void AddItem(object header, string commandName)
            {
                var item = new MenuItem { Header = header };
                // The command name is appended to the path. For example, "ContextMenuCommand_Play"
                // resolves to DataContext.ContextMenuCommand_Play on the TreeView, so all rows
                // share one command object.
                item.Bind(MenuItem.CommandProperty, TreeViewBinding("DataContext." + commandName));
                // "." passes the menu item's own DataContext, which lets the shared command tell
                // which album it was invoked for.
                item.Bind(MenuItem.CommandParameterProperty, new Binding("."));
                menu.Items.Add(item);
            }

            // The order of these calls sets the order of the entries in the menu.
            AddItem(JalnoVan.Linux.Properties.Resources.Play, "ContextMenuCommand_Play");
            AddItem(JalnoVan.Linux.Properties.Resources.AlbumMetaInfo, "ContextMenuCommand_Info");
            AddItem(JalnoVan.Linux.Properties.Resources.EditAudioFileMetaData, "ContextMenuCommand_MetaInfo");
            AddItem(JalnoVan.Linux.Properties.Resources.ShowAudioFilesinFilesManager, "ContextMenuCommand_Show");
            AddItem(JalnoVan.Linux.Properties.Resources.RemoveAlbumFromList, "ContextMenuCommand_Remove");

            return menu;
        }
    }
}
