/*
 * Wraps one text label in a border and collapses the whole border whenever its text is null, empty
 * or whitespace, otherwise showing it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScreenNotice
{
    internal partial class SignatureBadge : Border
    {
        public SignatureBadge() => InitializeComponent();

        public string Text
        {
            get => Label.Text;
            set
            {
                Label.Text = value;
                Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
