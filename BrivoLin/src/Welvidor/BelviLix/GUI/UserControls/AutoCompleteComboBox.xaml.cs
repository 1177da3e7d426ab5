/*
 * Wraps a ComboBox in a user control that exposes its list, selection and text as dependency
 * properties a dialog can bind to. The selection and text properties bind two-way by default, so a
 * plain binding writes user changes back to the source. The inner box's editable textbox only
 * exists once the template is applied, which is why it is filled in the Loaded handler rather than
 * in the constructor. When the dropdown popup opens, focus moves to that textbox.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Welvidor.BelviLix.GUI.UserControls
{
    public partial class AutoCompleteComboBox : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSourceCustom", typeof(IEnumerable), typeof(AutoCompleteComboBox), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItemCustom", typeof(object), typeof(AutoCompleteComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AutoCompleteComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public AutoCompleteComboBox()
        {
            this.InitializeComponent();
            // Empties any items that the XAML may have put in myComboBox, so that the list starts
            // out empty.
            this.myComboBox.Items.Clear();
            this.Loaded += this.AutoCompleteComboBox_Loaded;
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

        private void Popup_Opened(object sender, EventArgs e)
        {
            // Set focus to the textbox (exists in the template)
            var tb = ((System.Windows.Controls.Primitives.Popup)sender).FindName("PART_EditableTextBox") as TextBox;
            if (tb != null)
                tb.Focus();
        }

        private void AutoCompleteComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)this.myComboBox.Template.FindName("PART_EditableTextBox", this.myComboBox);
            // FindName returns null when the template has no part with that name, so a template
            // without the textbox is skipped here.
            if (tb is not null)
            {
                // Text is copied only once, at load time. Later changes to Text are not pushed
                // into the textbox by this code.
                tb.Text = this.Text;
            }
        }

    }
}
