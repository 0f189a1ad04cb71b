/*
 * Phone page code-behind whose constructor only builds the layout its XAML declares.
 */
using Microsoft.Phone.Controls;

namespace RenvaVel
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
