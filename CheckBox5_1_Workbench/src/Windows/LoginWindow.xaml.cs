/*
 * Login dialog that fills a user combo box with a built-in admin entry followed by the users from
 * the database, storing each user model in its item's Tag. On OK, the typed password is hashed and
 * compared with the selected user's stored hash. A match fills the shared runtime authorization,
 * opens the main window and closes this one. A mismatch shows an error and clears the password.
 * The lost-password link opens a modal reset dialog and reloads the list when that dialog returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.CbLanguage;
using System.Security.Cryptography;

namespace CheckBox5_1_Workbench.Windows
{
   public partial class LoginWindow
   {
      public LoginWindow()
      {
         InitializeComponent();
      }

      private void LoadUsers()
      {
         userComboBox.Items.Clear();
         List<DbUserModel> users = new List<DbUserModel>();

         // add admin (database independend)
         DbUserModel admin = new DbUserModel()
         {
            FirstName = string.Empty,
            SecondName = string.Empty,
            LastName = CbLanguage.CbLanguage.GetText("CommonAdmin"),
         };
         // The admin hash comes from app settings as bytes, so it must be stored in the same form
         // the OK handler compares against (the MD5 bytes of the password).
         admin.PwHash = Utils.GetBytes(DbInterface.GetAppSettings(Appsettings.AdminPw));
         admin.DispUserData = (int)DISP_USERDATA.ALL;
         admin.Userlevel = (int)USERLEVEL.ADMIN;
         users.Add(admin);

         // load externel users
         users.AddRange(DbInterface.GetLoginUserList());
         foreach (DbUserModel user in users)
         {
            ComboBoxItem item = new ComboBoxItem();
            // Trim drops any leading or trailing whitespace from the full name, since the admin
            // has empty first and second names.
            item.Content = user.GetFullUserName().Trim();
            item.Tag = user;
            userComboBox.Items.Add(item);
         }
         // Index 0 is the admin entry because it is added before the database users.
         userComboBox.SelectedIndex = 0;

         // auto passwordfocus
         FocusManager.SetFocusedElement(this, passwordBox);
      }

      private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
      {
         LoadUsers();
      }

      private void Button_OK_Event(object sender, RoutedEventArgs e)
      {
         // Relies on LoadUsers having put the DbUserModel into each item's Tag.
         DbUserModel user = (userComboBox.SelectedItem as ComboBoxItem).Tag as DbUserModel;

         if (Utils.ByteArrayCompare(Utils.GetMd5ByteArr(passwordBox.Password), user.PwHash))
         {
            // preset authorization for login
            if (Context.RuntimeContext.Authorization.Userlevel != USERLEVEL.TORVEDEX)
            {
               // A session already at TORVEDEX level keeps its id, level and display rights
               // instead of taking the selected user's.
               Context.RuntimeContext.Authorization.LoggedInUserId = user.Id;
               Context.RuntimeContext.Authorization.Userlevel = (USERLEVEL)user.Userlevel;
               Context.RuntimeContext.Authorization.DispUserData = (DISP_USERDATA)user.DispUserData;
            }

            DbOrganisationModel org = user.Organisation;
            if (org != null)
            {
               // check if user works for specific organization
               Context.RuntimeContext.Authorization.Organisation = org.Id;
            }

            MainWindow mainWindow = new MainWindow(user);
            mainWindow.Show();
            this.Close();
         }
         else
         {
            errorMsgTextBlock.Visibility = Visibility.Visible;
            // A failed attempt clears the box, so the whole password must be typed again.
            passwordBox.Password = string.Empty;
         }
      }

      private void Button_Cancel_Event(object sender, RoutedEventArgs e)
      {
         Close();
      }

      private void PwLostClick_Event(object sender, RoutedEventArgs e)
      {
         ResetAdminPwWindow resetWin = new ResetAdminPwWindow() 
         { 
            Owner = this, 
            WindowStartupLocation = WindowStartupLocation.CenterOwner 
         };
         // The reload rebuilds the admin entry, so it reads the new hash from settings.
         if (resetWin.ShowDialog() == true)
            LoadUsers(); // reload with new pw
      }
   }
}
