/*
 * Provides a searchable dropdown that reports the picked item and its display string back through
 * bindable properties. Items come in through ItemsSourceCustom. When the popup opens, focus goes
 * to the search textbox inside it, and a left click on that textbox is swallowed in the preview
 * phase. When the dropdown closes with an item selected, the item goes to SelectedItemCustom, and
 * its ToString text goes to both the template's result textbox and Text. On Loaded, the same
 * result textbox is filled from any selection already made, but Text is left unchanged.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welvidor.BelviLix.GUI.UserControls
{
    public partial class SearchableComboBox : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSourceCustom", typeof(IEnumerable), typeof(SearchableComboBox), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItemCustom", typeof(object), typeof(SearchableComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(SearchableComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// IsDropDownOpen defaults to true, unlike the other properties, which default to null. It
        /// is also not two-way by default.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(SearchableComboBox), new FrameworkPropertyMetadata(true));

        public SearchableComboBox()
        {
            this.InitializeComponent();
            this.Loaded += this.SearchableComboBox_Loaded;
        }

        public IEnumerable ItemsSourceCustom
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItemCustom
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        private void myComboBox_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox c = (ComboBox)sender;
            TextBox tb = (TextBox)c.Template.FindName("PART_ResultTextBox", c);
            // If the dropdown closes with no selected item, SelectedItemCustom, Text and the
            // result textbox all keep their previous values.
            if (tb is not null && c.SelectedItem is not null)
            {
                this.SelectedItemCustom = c.SelectedItem;
                tb.Text = c.SelectedItem.ToString();
                // Text is read back from the textbox rather than from a second ToString call, so
                // the two always hold the same string.
                this.Text = tb.Text;
            }
        }

        private void PART_EditableTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunnelling preview event as handled keeps the left click from reaching
            // the later mouse-down handlers of the textbox and the elements around it.
            e.Handled = true;
        }

        private void Popup_Opened(object sender, EventArgs e)
        {
            // Get current popup
            System.Windows.Controls.Primitives.Popup p = (System.Windows.Controls.Primitives.Popup)sender;

            // Get search text box
            TextBox tb = p.FindName("PART_EditableTextBox") as TextBox;
            if (tb is not null)
                tb.Focus();
        }

        private void SearchableComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Prepare ComboBox from control
            ComboBox c = this.myComboBox;

            // Show the selected item in the result textbox inside the ComboBox
            TextBox tb = (TextBox)this.myComboBox.Template.FindName("PART_ResultTextBox", this.myComboBox);
            // Until an item is selected, the result textbox keeps whatever text the template gives
            // it.
            if (tb is not null && this.myComboBox.SelectedItem is not null)
            {
                this.SelectedItemCustom = c.SelectedItem;
                tb.Text = this.myComboBox.SelectedItem.ToString();
            }
        }


    }

}
