// Stand-in for the catalog control library (Bloomberg.YayControl): a plain WPF ListBox of the
// items, built in code, with only the members that the control's host code calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bloomberg.YayControl
{
    public abstract class ACatalogItem
    {
        protected ACatalogItem(int id)
        {
            this.Id = id;
        }

        public int Id { get; private set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>True once the item is removed from its control or replaced.</summary>
        public bool IsDisposed { get; internal set; }

        /// <summary>Raised when the item is appended or replaces another.</summary>
        public event EventHandler OnEnsureImageFast;

        /// <summary>Raised when the item's view is loaded on screen.</summary>
        public event EventHandler OnEnsureImage;

        internal void RaiseEnsureImageFast()
        {
            ACatalogItem.Raise(this.OnEnsureImageFast, this);
        }

        internal void RaiseEnsureImage()
        {
            ACatalogItem.Raise(this.OnEnsureImage, this);
        }

        internal static void Raise(EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }
    }

    public interface ICatalogControl
    {
        /// <summary>Raised when the user changes the selection; the NoEvent calls raise nothing.</summary>
        event EventHandler SelectedItemChanged;

        /// <summary>Raised when the user double-clicks an item or presses Enter on it.</summary>
        event EventHandler SelectedItemExecuted;

        ACatalogItem SelectedItem { get; }

        bool ShowTitles { get; set; }

        Dispatcher Dispatcher { get; }

        ACatalogItem MakeItem(int id);

        void AppendItem(ACatalogItem item, ImageSource image);

        void ReplaceItem(int id, ACatalogItem item, ImageSource image);

        void RemoveItem(int id);

        void RemoveAllItems();

        bool HasItem(int id);

        ACatalogItem FindItem(int id);

        void SetItemImage(int id, ImageSource image);

        void SelectItemNoEvent(ACatalogItem item);

        void SelectFirstItemNoEvent();

        void PermuteItems(List<int> ids);

        void SetCarouselMode();

        void SetTileMode();

        void SetLoadingImage(ImageSource back, ImageSource icon);

        void SetNotAvailImage(ImageSource image);
    }

    /// <summary>An item and its view: its image with the loading icon over it, and its title under it.</summary>
    internal sealed class YayItem : ACatalogItem
    {
        internal readonly ListBoxItem View = new ListBoxItem();

        internal readonly Image Picture = new Image { Width = 96, Height = 96 };

        internal readonly Image Icon = new Image { Width = 24, Height = 24 };

        internal readonly TextBlock Caption = new TextBlock { Width = 96, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

        internal YayItem(int id)
            : base(id)
        {
            Grid images = new Grid();
            images.Children.Add(this.Picture);
            images.Children.Add(this.Icon);
            StackPanel panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(images);
            panel.Children.Add(this.Caption);
            this.View.Content = panel;
            this.View.Tag = this;
            this.View.Loaded += (sender, e) => this.RaiseEnsureImage();
        }
    }

    public class YayControl : UserControl, ICatalogControl
    {
        private readonly ListBox m_list = new ListBox();

        private readonly Dictionary<int, YayItem> m_items = new Dictionary<int, YayItem>();

        private ImageSource m_loadingBackImage;

        private ImageSource m_loadingIconImage;

        private ImageSource m_notAvailImage;

        private bool m_showTitles = true;

        /// <summary>Set while the control itself changes the selection, which raises no event.</summary>
        private bool m_quiet;

        public YayControl()
        {
            this.m_list.SelectionChanged += (sender, e) =>
            {
                if (!this.m_quiet)
                {
                    ACatalogItem.Raise(this.SelectedItemChanged, this);
                }
            };
            this.m_list.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    ACatalogItem.Raise(this.SelectedItemExecuted, this);
                }
            };
            this.Content = this.m_list;
        }

        public event EventHandler SelectedItemChanged;

        public event EventHandler SelectedItemExecuted;

        public ACatalogItem SelectedItem
        {
            get
            {
                ListBoxItem view = (ListBoxItem)this.m_list.SelectedItem;
                return view == null ? null : (ACatalogItem)view.Tag;
            }
        }

        public bool ShowTitles
        {
            get
            {
                return this.m_showTitles;
            }
            set
            {
                this.m_showTitles = value;
                foreach (YayItem item in this.m_items.Values)
                {
                    item.Caption.Visibility = this.TitleVisibility;
                }
            }
        }

        private Visibility TitleVisibility
        {
            get { return this.m_showTitles ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ACatalogItem MakeItem(int id)
        {
            YayItem item = new YayItem(id);
            item.View.MouseDoubleClick += (sender, e) => ACatalogItem.Raise(this.SelectedItemExecuted, this);
            return item;
        }

        public void AppendItem(ACatalogItem item, ImageSource image)
        {
            YayItem yayItem = (YayItem)item;
            this.m_list.Items.Add(yayItem.View);
            this.Show(yayItem, image);
        }

        /// <summary>The new item takes the old one's place, and its selection when it had it.</summary>
        public void ReplaceItem(int id, ACatalogItem item, ImageSource image)
        {
            YayItem old = this.m_items[id];
            YayItem yayItem = (YayItem)item;
            this.Quietly(() =>
            {
                bool selected = this.m_list.SelectedItem == old.View;
                this.m_list.Items[this.m_list.Items.IndexOf(old.View)] = yayItem.View;
                if (selected)
                {
                    this.m_list.SelectedItem = yayItem.View;
                }
            });
            old.IsDisposed = true;
            this.m_items.Remove(id);
            this.Show(yayItem, image);
        }

        public void RemoveItem(int id)
        {
            YayItem item;
            if (this.m_items.TryGetValue(id, out item))
            {
                this.m_items.Remove(id);
                this.Quietly(() => this.m_list.Items.Remove(item.View));
                item.IsDisposed = true;
            }
        }

        public void RemoveAllItems()
        {
            foreach (YayItem item in this.m_items.Values)
            {
                item.IsDisposed = true;
            }
            this.m_items.Clear();
            this.Quietly(this.m_list.Items.Clear);
        }

        public bool HasItem(int id)
        {
            return this.m_items.ContainsKey(id);
        }

        public ACatalogItem FindItem(int id)
        {
            YayItem item;
            return this.m_items.TryGetValue(id, out item) ? item : null;
        }

        public void SetItemImage(int id, ImageSource image)
        {
            YayItem item;
            if (this.m_items.TryGetValue(id, out item))
            {
                this.SetImage(item, image);
            }
        }

        public void SelectItemNoEvent(ACatalogItem item)
        {
            this.Quietly(() => this.m_list.SelectedItem = item == null ? null : ((YayItem)item).View);
        }

        public void SelectFirstItemNoEvent()
        {
            this.Quietly(() => this.m_list.SelectedIndex = this.m_list.Items.Count > 0 ? 0 : -1);
        }

        /// <summary>The named items come first, in the order of ids; the others keep their order after them.</summary>
        public void PermuteItems(List<int> ids)
        {
            List<ListBoxItem> order = new List<ListBoxItem>();
            HashSet<ListBoxItem> placed = new HashSet<ListBoxItem>();
            foreach (int id in ids)
            {
                YayItem item;
                if (this.m_items.TryGetValue(id, out item) && placed.Add(item.View))
                {
                    order.Add(item.View);
                }
            }
            foreach (ListBoxItem view in this.m_list.Items)
            {
                if (placed.Add(view))
                {
                    order.Add(view);
                }
            }
            this.Quietly(() =>
            {
                object selected = this.m_list.SelectedItem;
                this.m_list.Items.Clear();
                foreach (ListBoxItem view in order)
                {
                    this.m_list.Items.Add(view);
                }
                this.m_list.SelectedItem = selected;
            });
        }

        /// <summary>One horizontal row that scrolls.</summary>
        public void SetCarouselMode()
        {
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            row.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
            this.SetPanel(row, ScrollBarVisibility.Auto, ScrollBarVisibility.Disabled);
        }

        /// <summary>The items wrap into rows.</summary>
        public void SetTileMode()
        {
            this.SetPanel(new FrameworkElementFactory(typeof(WrapPanel)), ScrollBarVisibility.Disabled, ScrollBarVisibility.Auto);
        }

        public void SetLoadingImage(ImageSource back, ImageSource icon)
        {
            this.m_loadingBackImage = back;
            this.m_loadingIconImage = icon;
        }

        public void SetNotAvailImage(ImageSource image)
        {
            this.m_notAvailImage = image;
        }

        private void SetPanel(FrameworkElementFactory panel, ScrollBarVisibility horizontal, ScrollBarVisibility vertical)
        {
            this.m_list.ItemsPanel = new ItemsPanelTemplate(panel);
            ScrollViewer.SetHorizontalScrollBarVisibility(this.m_list, horizontal);
            ScrollViewer.SetVerticalScrollBarVisibility(this.m_list, vertical);
        }

        /// <summary>Shows an item that was appended or replaced another, and raises its OnEnsureImageFast.</summary>
        private void Show(YayItem item, ImageSource image)
        {
            item.Caption.Text = item.Title;
            item.Caption.Visibility = this.TitleVisibility;
            item.View.ToolTip = item.Description;
            this.SetImage(item, image);
            this.m_items[item.Id] = item;
            item.RaiseEnsureImageFast();
        }

        /// <summary>
        /// A null image shows the not-available image; the loading icon stays over the loading
        /// image until another image is set.
        /// </summary>
        private void SetImage(YayItem item, ImageSource image)
        {
            item.Picture.Source = image ?? this.m_notAvailImage;
            item.Icon.Source = image != null && image == this.m_loadingBackImage ? this.m_loadingIconImage : null;
        }

        private void Quietly(Action change)
        {
            this.m_quiet = true;
            try
            {
                change();
            }
            finally
            {
                this.m_quiet = false;
            }
        }
    }
}
