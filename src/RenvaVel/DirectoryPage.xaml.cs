using Microsoft.Phone.Controls;

namespace RenvaVel
{
    /// <summary>
    /// Home page: the manga of the database by name.
    /// </summary>
    public partial class DirectoryPage : PhoneApplicationPage
    {
        public DirectoryPage()
        {
            InitializeComponent();
            // The list binds to AllMangas on the shared view model.
            DataContext = App.ViewModel;
        }
    }
}
