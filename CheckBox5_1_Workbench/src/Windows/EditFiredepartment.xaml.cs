/*
 * Lets the user edit an organisation record in a dialog. The record is the one passed in, or a new
 * empty one, and it becomes the window's DataContext when the window loads. OK hands that record
 * to DbInterface.AddOrganisation and closes the window; Cancel only closes it.
 */
using CheckBox5_1_Workbench.Data;
using System.Windows;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for EditFiredepartmentWindow.xaml
    /// </summary>
    public partial class EditFiredepartmentWindow : Window
    {
        private DbOrganisationModel _firedepartmentModel = new DbOrganisationModel();

        public EditFiredepartmentWindow()
        {
            this.InitializeComponent();
            _firedepartmentModel = new DbOrganisationModel();
        }

        public EditFiredepartmentWindow(DbOrganisationModel firedepartment)
        {
            this.InitializeComponent();
            // The caller's instance is kept as it is, so OK later passes this same object to
            // AddOrganisation.
            _firedepartmentModel = firedepartment;

        }

        private void EditFiredepartmentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = _firedepartmentModel;
        }

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            // Both constructors lead here, so OK always goes through AddOrganisation, whether the
            // record was passed in or created new.
            DbInterface.AddOrganisation(_firedepartmentModel);
            this.Close();
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
