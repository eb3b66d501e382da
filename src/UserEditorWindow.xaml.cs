/*
 * Modal editor for one user account. Without a summary it adds a new account; with one it edits
 * that account, whose username then stays fixed and whose password is kept when the password box
 * is left empty. Save hands the fields to UserAccountStore; a refusal is shown with the store's
 * message and the window stays open, and only a successful save closes it with DialogResult true.
 */
using System.Windows;
using BriveRen.Localization;
using BriveRen.Services;

namespace BriveRen;

public partial class UserEditorWindow : Window
{
    /// <summary>
    /// The account being edited, or null when adding.
    /// </summary>
    private readonly UserAccountSummary? _editing;

    public UserEditorWindow(UserAccountSummary? summary = null)
    {
        InitializeComponent();
        _editing = summary;

        Title = Loc.Get(summary == null ? "AddUser" : "EditUser");
        UsernameLabel.Text = Loc.Get("Username");
        DisplayNameLabel.Text = Loc.Get("DisplayName");
        RoleLabel.Text = Loc.Get("Role");
        PasswordLabel.Text = Loc.Get(summary == null ? "Password" : "NewPasswordLeaveEmptyToKeep");
        SaveButton.Content = Loc.Get("Save");
        CancelButton.Content = Loc.Get("Cancel");

        RoleComboBox.ItemsSource = Enum.GetValues<UserRole>();
        RoleComboBox.SelectedItem = summary?.Role ?? UserRole.TestDepartment;

        if (summary != null)
        {
            UsernameTextBox.Text = summary.Username;
            UsernameTextBox.IsReadOnly = true;
            DisplayNameTextBox.Text = summary.DisplayName;
        }
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        var role = (UserRole)RoleComboBox.SelectedItem;
        var result = _editing == null
            ? UserAccountStore.AddUser(UsernameTextBox.Text, DisplayNameTextBox.Text, role, PasswordBox.Password)
            : UserAccountStore.UpdateUser(_editing.Username, DisplayNameTextBox.Text, role, PasswordBox.Password);

        if (!result.Success)
        {
            MessageBox.Show(this, result.ErrorMessage, Loc.Get("UnableToSaveUser"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
