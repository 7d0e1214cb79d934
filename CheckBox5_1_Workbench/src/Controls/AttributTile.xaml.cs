/*
 * Displays one Cbx20Attribute as a WPF tile or, when constructed with null, acts as a placeholder
 * for a new attribute: it creates an editable, non-one-time default attribute and shows a plus
 * label instead of the remove button. The background colour depends on the attribute's scope and
 * switches between a normal and a hovered shade on mouse enter and leave. Clicking the remove
 * button raises AttributeRemoved with the tile's attribute.
 */
using CheckBox5_1_Workbench.Data;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaktionslogik für AttributTile.xaml
    /// </summary>
    public partial class AttributTile : UserControl
    {
        /// <summary>
        /// Set only in the constructor, when no attribute is passed in. It makes GetColor use gray
        /// shades whatever the placeholder attribute's scope is.
        /// </summary>
        private readonly bool isNew;

        public Cbx20Attribute Attribute { get; set; }

        public AttributTile(Cbx20Attribute attribute)
        {
            InitializeComponent();

            // A null argument turns the tile into the "add" placeholder: it gets a fresh
            // attribute, a visible plus label, a hidden remove button and an empty name.
            if (attribute == null)
            {
                isNew = true;
                Attribute = new Cbx20Attribute
                {
                    IsEditable = true,
                    IsOnetime = false,
                };
                PlusLabel.Visibility = System.Windows.Visibility.Visible;
                RemoveButton.Visibility = System.Windows.Visibility.Hidden;
                NameLabel.Content = string.Empty;
            }
            else
            {
                Attribute = attribute;
                NameLabel.Content = attribute.Name;
            }

            // The tile starts in the non-hovered shade. This must run after Attribute is assigned,
            // because GetColor reads its Scope.
            Background = GetColor(false);

            Margin = new System.Windows.Thickness(20);

            // For example, a Troop tile goes from CornflowerBlue to LightBlue on enter and back to
            // CornflowerBlue on leave.
            MouseEnter += AttributTile_MouseEnter;
            MouseLeave += AttributTile_MouseLeave;
        }

        public event EventHandler<AttributeRemoveEventArgs> AttributeRemoved;

        private Brush GetColor(bool isMouseHovered)
        {
            if (isNew)
            {
                if (isMouseHovered)
                {
                    return Brushes.LightGray;
                }
                else
                {
                    return Brushes.Gray;
                }
            }

            // Any scope not matched by the cases below gets a transparent background.
            switch (Attribute.Scope)
            {
                case AttributeScope.Operation:
                    if (isMouseHovered)
                    {
                        return Brushes.Red;
                    }
                    else
                    {
                        return Brushes.IndianRed;
                    }

                case AttributeScope.Troop:
                    if (isMouseHovered)
                    {
                        return Brushes.LightBlue;
                    }
                    else
                    {
                        return Brushes.CornflowerBlue;
                    }

                case AttributeScope.Member:
                    if (isMouseHovered)
                    {
                        return Brushes.Orange;
                    }
                    else
                    {
                        return Brushes.DarkOrange;
                    }

                default:
                    return Brushes.Transparent;
            }
        }

        private void AttributTile_MouseLeave(object sender, MouseEventArgs e)
        {
            Background = GetColor(false);
        }

        private void AttributTile_MouseEnter(object sender, MouseEventArgs e)
        {
            Background = GetColor(true);
        }

        private void RemoveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnAttributeRemoved(Attribute);
        }

        private void OnAttributeRemoved(Cbx20Attribute attribute)
        {
            // Does nothing when no handler is subscribed. For the placeholder tile, the event
            // carries the generated default attribute.
            AttributeRemoved?.Invoke(this, new AttributeRemoveEventArgs(attribute));
        }
    }
}
