/*
 * Shows a folder tree of the logical drives, loading subfolders only on first expand, and lets the
 * user highlight one folder or, with Ctrl, several. The built-in TreeView selection is cleared at
 * once. Highlighted items and their paths live in selectedItems, and the last clicked item lives
 * in previousSelected. OK builds FilePath from previousSelected, appends every highlighted path to
 * FileListing and saves FilePath as LastImportPath, which the next Window_Loaded uses to reopen
 * the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for ExplorerTreeDlg.xaml
    /// </summary>
    public partial class ExplorerTreeDlg : Window
    {
        /// <summary>
        /// Placeholder child that makes an unexpanded folder show an expander until folder_Expanded
        /// replaces it.
        /// </summary>
        private object dummyNode = null;
        /// <summary>
        /// Items touched by plain or Ctrl clicks, un-highlighted on the next plain click; it may
        /// hold an item twice.
        /// </summary>
        private List<TreeViewItem> selectedTreeViewItemList = new List<TreeViewItem>();
        /// <summary>
        /// Highlighted items mapped to their full folder paths.
        /// </summary>
        private Dictionary<TreeViewItem, string> selectedItems = new Dictionary<TreeViewItem, string>();
        /// <summary>
        /// Last clicked item, whether highlighted or not; OkButton_Click builds FilePath from it.
        /// </summary>
        TreeViewItem previousSelected = null;

        public List<string> FileListing { get; set; }
        public bool EnableFileSelection { get; set; }
        public string FilePath { get; set; }

        public ExplorerTreeDlg()
        {
            InitializeComponent();
            foldersItem.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(MyTreeView_SelectedItemChanged);
            FileListing = new List<string>();
            EnableFileSelection = true;
            foldersItem.Focusable = true;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] drives = Directory.GetLogicalDrives();

            // Header and Tag both hold the drive root, such as C:\.
            foreach (string s in drives)
            {
                TreeViewItem item = new TreeViewItem();
                item.Header = s;
                item.Tag = s;
                item.FontWeight = FontWeights.Normal;
                item.Items.Add(dummyNode);
                item.Expanded += new RoutedEventHandler(folder_Expanded);
                foldersItem.Items.Add(item);
            }
            
            string defaultPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string temp = RegistryAccess.Instance.Get("", "LastImportPath", defaultPath).ToString();

            // The drive segment regains its backslash so it matches a drive header: C:\Users\Data
            // splits to C:\, Users, Data.
            string[] split = temp.Split(new string[]{"\\"}, StringSplitOptions.None);
            split[0] = split[0].Replace(":", ":\\");

            JumpToNode(foldersItem, split);
        }


        /// <summary>
        /// For each path segment, expands the first child whose header is a prefix of that segment.
        /// Setting IsExpanded raises Expanded, so folder_Expanded loads the subfolders before the
        /// next segment is searched. An unmatched segment leaves the search at the same level.
        /// </summary>
        private void JumpToNode(TreeView tv, string[] pathArray)
        {
            string key = string.Empty;
            ItemCollection children = tv.Items;

            for (int i = 0; i < pathArray.Count(); i++)
            {
                key = pathArray[i];

                foreach (TreeViewItem child in children)
                {
                    if (key.StartsWith((string)child.Header))
                    {
                        child.IsExpanded = true;
                        children = child.Items;

                        break;
                    }
                }
            }
        }

        void folder_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;

            // Loads only on the first expand, while the dummy is still the sole child.
            if (item.Items.Count == 1 && item.Items[0] == dummyNode)
            {
                item.Items.Clear();

                // A listing failure, such as a denied folder, is swallowed and leaves the node
                // empty; with the dummy already gone, later expands do not retry.
                try
                {
                    foreach (string s in Directory.GetDirectories(item.Tag.ToString()))
                    {
                        TreeViewItem subitem = new TreeViewItem();
                        // Header shows the last segment (Data for C:\Users\Data), while Tag keeps
                        // the full path for the next listing.
                        subitem.Header = s.Substring(s.LastIndexOf("\\") + 1);
                        subitem.Tag = s;
                        subitem.FontWeight = FontWeights.Normal;
                        subitem.Items.Add(dummyNode);
                        subitem.Expanded += new RoutedEventHandler(folder_Expanded);
                        item.Items.Add(subitem);
                    }
                }
                catch (Exception)
                { }
            }
        }

        private bool CtrlPressed
        {
            get { return (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)); }
        }

        private bool ShiftPressed
        {
            get { return (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));}
        }

        private void Deselect(TreeViewItem treeViewItem)
        {
            treeViewItem.Background = Brushes.Transparent;
            treeViewItem.Foreground = (SolidColorBrush)this.FindResource("DarkBrush");
            selectedItems.Remove(treeViewItem);
        }

        /// <summary>
        /// Toggles an item: an unhighlighted one is painted and stored with its full path, and a
        /// highlighted one is deselected.
        /// </summary>
        private void ChangeSelectedState(TreeViewItem treeViewItem)
        {
            if (!selectedItems.ContainsKey(treeViewItem))
            {
                treeViewItem.Background = (SolidColorBrush)this.FindResource("DarkBrush");
                treeViewItem.Foreground = (SolidColorBrush)this.FindResource("ContrastTextBrush");

                TreeViewItem child = treeViewItem;
                bool complete = false;
                bool firstTime = false;
                string path = "";
                // Climbs Parent links, prefixing a backslash and each header, until it reaches the
                // drive item under the TreeView.
                while (!complete)
                {
                    if (child.Parent is TreeViewItem)
                    {
                        if (!firstTime)
                        {
                            path = "\\" + child.Header + path;
                        }
                        else
                        {
                            path = "\\";
                            firstTime = false;
                        }
                        child = (TreeViewItem)child.Parent;
                    }
                    else
                    {
                        path = child.Header + path;
                        // C:\ followed by \Users\Data gives C:\\Users\Data, which is collapsed
                        // here to C:\Users\Data.
                        path = path.Replace("\\\\", "\\");
                        complete = true;
                    }
                }
                selectedItems.Add(treeViewItem, path);
            }
            else
            {
                Deselect(treeViewItem);
            }
        }

        void MyTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem treeViewItem = this.foldersItem.SelectedItem as TreeViewItem;

            if (treeViewItem != null)
            {
                // Clearing the built-in selection leaves only the custom highlight and lets a
                // repeat click fire again; the null check covers the event this clearing raises.
                treeViewItem.IsSelected = false;
                treeViewItem.Focus();

                // A plain click clears every earlier highlight and highlights only this item, and
                // Ctrl toggles this item and keeps the rest. Shift, alone or with Ctrl, changes no
                // highlight but still updates previousSelected.
                if (CtrlPressed == false && ShiftPressed == false)
                {
                    foreach (TreeViewItem tvi in selectedTreeViewItemList)
                        Deselect(tvi);

                    selectedTreeViewItemList.Clear();
                    ChangeSelectedState(treeViewItem);
                    selectedTreeViewItemList.Add(treeViewItem);
                }
                else if (CtrlPressed && ShiftPressed == false)
                {
                    ChangeSelectedState(treeViewItem);
                    selectedTreeViewItemList.Add(treeViewItem);
                }

                previousSelected = treeViewItem;
            }
        }

        /// <summary>
        /// Returns the nearest TreeViewItem or TreeView visual ancestor of item.
        /// </summary>
        public ItemsControl GetSelectedTreeViewItemParent(TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);
            while ((parent is TreeViewItem || parent is TreeView) == false)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as ItemsControl;
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            FilePath = string.Empty;
            TreeViewItem treeViewItem = previousSelected;
            bool isFirstTime = true;
            bool complete = false;
            // If nothing was clicked, OK only warns and leaves the dialog open.
            if (treeViewItem == null)
            {
                MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_MUST_SELECT_VALID_FOLDER,
                            BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                return;
            }
            // Builds FilePath as ChangeSelectedState does, except that the clicked item's own
            // header becomes a backslash: clicking Data under C:\Users gives C:\Users\, and
            // clicking a drive gives just its header.
            while (!complete)
            {
                if (treeViewItem.Parent is TreeViewItem)
                {
                    if (!isFirstTime)
                    {
                        FilePath = "\\" + treeViewItem.Header + FilePath;
                    }
                    else
                    {
                        FilePath = "\\";
                        isFirstTime = false;
                    }
                    treeViewItem = (TreeViewItem)treeViewItem.Parent;
                }
                else
                {
                    FilePath = treeViewItem.Header + FilePath;
                    FilePath = FilePath.Replace("\\\\", "\\");
                    complete = true;
                }
            }

            // Every highlighted path is appended, in dictionary enumeration order, to whatever
            // FileListing already holds.
            foreach (KeyValuePair<TreeViewItem, string> item in selectedItems)
            {
                FileListing.Add(item.Value);
            }
            RegistryAccess.Instance.Set("", "LastImportPath", FilePath);
            DialogResult = true;
            Close();
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel empties FileListing so the caller sees no paths.
            FileListing.Clear();
            DialogResult = false;
            Close();
        }
    }
}
