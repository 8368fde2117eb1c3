/*
 * A node in a tri-state check tree. Each Leaf holds a caption, a nullable check state and an
 * observable collection of child leaves, and it keeps parent links and change subscriptions in
 * step with that collection. Checking or unchecking a node pushes the value down to every child.
 * Each child's definite check change bubbles up, so the parent becomes true or false when all
 * children agree and null otherwise. Expanding a node also expands its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Models;

public class Leaf : Syncfusion.Windows.Shared.NotificationObject
{
    private string caption = string.Empty;
    private bool? isChecked = false;
    private bool isExanded;
    private ObservableCollection<Leaf>? models;

    /// <summary>
    /// These lists hold direct children only, filled from their IsChecked notifications. A child
    /// added already checked appears here only after its state next changes.
    /// </summary>
    public List<Leaf> CheckedItems = new();
    internal List<Leaf> UnCheckedItems = new();
    /// <summary>
    /// Remembers every child this node subscribed to, so a Reset, which supplies no OldItems, can
    /// still find and unsubscribe the children that are gone.
    /// </summary>
    private readonly List<Leaf> subscribedChildren = new();

    /// <summary>
    /// Adopts the given leaves as children. Setting each Parent first removes that leaf from any
    /// previous parent's Children.
    /// </summary>
    public Leaf(IEnumerable<Leaf>? leaves = null)
    {
        if (leaves == null)
        {
            Children = [];
        }
        else
        {
            Children = new ObservableCollection<Leaf>(leaves);
            foreach (Leaf leaf in leaves)
            {
                leaf.Parent = this;
                leaf.PropertyChanged += Model_PropertyChanged;
                subscribedChildren.Add(leaf);
            }
        }

        Children.CollectionChanged += Models_CollectionChanged;
    }

    /// <summary>
    /// Keeps parent links and subscriptions in step with Children. Added leaves are adopted, and
    /// removed leaves are unsubscribed and dropped from both state lists.
    /// </summary>
    private void Models_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (Leaf leaf in e.NewItems)
            {
                leaf.Parent = this;
                leaf.PropertyChanged += Model_PropertyChanged;
                subscribedChildren.Add(leaf);
            }
        }

        if (e.OldItems != null)
        {
            foreach (Leaf leaf in e.OldItems)
            {
                leaf.PropertyChanged -= Model_PropertyChanged;
                CheckedItems.Remove(leaf);
                UnCheckedItems.Remove(leaf);
                subscribedChildren.Remove(leaf);
            }
        }

        // Reset gives no OldItems, so the leaves to release are found by comparing the subscribed
        // list with the current Children. Their link is cleared through the field, because the
        // Parent setter would try to remove them from Children again.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (Leaf leaf in subscribedChildren.Except(Children).ToList())
            {
                leaf.PropertyChanged -= Model_PropertyChanged;
                CheckedItems.Remove(leaf);
                UnCheckedItems.Remove(leaf);
                subscribedChildren.Remove(leaf);
                if (leaf._parent == this)
                {
                    leaf._parent = null;
                }
            }
        }
    }

    /// <summary>
    /// Reacts only when a child's IsChecked turns true or false. The child is moved to the matching
    /// state list and this node's own state is recomputed.
    /// </summary>
    private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is Leaf child && e.PropertyName == nameof(IsChecked))
        {
            if (child.IsChecked != null)
            {
                bool isChecked = child.IsChecked.GetValueOrDefault();
                List<Leaf> add = isChecked ? CheckedItems : UnCheckedItems;
                List<Leaf> remove = isChecked ? UnCheckedItems : CheckedItems;

                if (remove.Contains(child))
                {
                    remove.Remove(child);
                }

                if (!add.Contains(child))
                {
                    add.Add(child);
                }

                // For example, checking the last unchecked of three children makes all of them
                // true, so this node becomes true; otherwise it becomes null. Pushing true back
                // down changes nothing, because each child's setter skips equal values.
                if (Children.All(c => c.IsChecked == isChecked))
                {
                    IsChecked = isChecked;
                }
                else
                {
                    IsChecked = null;
                }
            }
        }
    }

    /// <summary>
    /// A null state is shown as unchecked.
    /// </summary>
    public override string ToString() => $"{caption} checked:{isChecked.GetValueOrDefault()}";

    public string Caption
    {
        get => caption;
        set
        {
            caption = value;
            RaisePropertyChanged(() => Caption);
        }
    }

    /// <summary>
    /// The setter ignores equal values, which stops the up-and-down propagation from looping. A
    /// real change notifies listeners, including the parent, before the value is pushed to the
    /// children.
    /// </summary>
    public bool? IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked != value)
            {
                isChecked = value;
                RaisePropertyChanged(() => IsChecked);
                OnCheckedChanged();
            }
        }
    }

    public bool IsExpanded
    {
        get => isExanded;
        set
        {
            if (value != isExanded)
            {
                isExanded = value;
                RaisePropertyChanged(() => IsExpanded);
            }

            // Expanding walks up through every ancestor so the node can be seen. Collapsing
            // affects only this node.
            if (Parent != null && value)
            {
                Parent.IsExpanded = value;
            }
        }
    }

    public ObservableCollection<Leaf> Children
    {
        get => models!;
        // Moves the CollectionChanged subscription from the old collection to the new one.
        private set
        {
            if (models != value)
            {
                if (Children != null)
                {
                    Children.CollectionChanged -= Models_CollectionChanged;
                }

                models = value;
                RaisePropertyChanged(() => Children);
                Children.CollectionChanged += Models_CollectionChanged;
            }
        }
    }

    private Leaf? _parent;

    internal Leaf? Parent
    {
        get => _parent;
        // Choosing a different parent removes this leaf from the old parent's Children. That
        // removal runs the old parent's collection handler, which unsubscribes the leaf there.
        set
        {
            if (_parent != null && _parent != value)
            {
                _parent.Children.Remove(this);
            }

            _parent = value;
        }
    }

    public LeafType Type { get; set; }

    /// <summary>
    /// Pushes a definite state to each direct child, whose own setter carries it further down. A
    /// null (mixed) state is not pushed.
    /// </summary>
    private void OnCheckedChanged()
    {
        if (IsChecked.HasValue)
        {
            bool check = IsChecked != false;
            foreach (Leaf child in Children!)
            {
                child.IsChecked = check;
            }
        }
    }

    /// <summary>
    /// Forces the state to spread again even when it has not changed. Passing through null and back
    /// lets the setter see real changes, so children are updated and the parent recomputes. A state
    /// that is already null does nothing.
    /// </summary>
    public void ToggleParentsAndChildren()
    {
        var check = IsChecked;
        IsChecked = null;
        IsChecked = check;
    }

    public event EventHandler<TreeViewModifiedEventArgs>? TreeViewModified;

    protected virtual void OnTreeViewModified(TreeViewModifiedEventArgs e)
    {
        TreeViewModified?.Invoke(this, e);
    }

    /// <summary>
    /// Checks to see whether this node is the descendent of a given node
    /// </summary>
    /// <param name="ancestor">The potential ancestor</param>
    /// <returns>True if it is the given node or one of its descendents</returns>
    public bool IsDescendentOf(Leaf ancestor)
    {
        bool isDescendent = false;
        // Walks up the parent chain starting at this node, so a node counts as its own descendant.
        // The walk stops at the root or at the first match.
        for (Leaf current = this; current != null && !isDescendent; current = current._parent!)
        {
            isDescendent = current == ancestor;
        }

        return isDescendent;
    }

    /// <summary>
    /// Checks to see whether this node is the primary descendent of a given node
    /// </summary>
    /// <param name="ancestor">The potential ancestor</param>
    /// <returns>True if it is the primary descendent of the given node</returns>
    public bool IsPrimaryDescendentOf(Leaf ancestor)
    {
        bool isDescendent = ancestor == this;

        // Follows only first children downward. If A's first child is B and B's first child is C,
        // then C qualifies, but A's second child does not. The walk ends at a node with no
        // children.
        while (ancestor != null && !isDescendent)
        {
            Leaf? child = ancestor.Children.FirstOrDefault();
            isDescendent = child == this;
            ancestor = child!;
        }

        return isDescendent;
    }

    /// <summary>
    /// Provides details about recent modifications made to the tree
    /// </summary>
    public class TreeViewModifiedEventArgs : EventArgs
    {
        /// <summary>
        /// The path to the parent that was modified
        /// </summary>
        public string? Parent { get; set; }

        /// <summary>
        /// The path to the modified child
        /// </summary>
        public string? Leaf { get; set; }

        /// <summary>
        /// The new check value for this leaf
        /// </summary>
        public bool? IsChecked { get; set; }
    }
}
