using BriveRen.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace BriveRen;

public partial class ManageUsersWindow : Window
{
    private readonly ObservableCollection<UserAccountSummary> _users = [];

    public ManageUsersWindow()
    {
        InitializeComponent();

        // The grid is bound once to this collection; reloads clear and refill it in place, so the
        // binding stays valid and the grid refreshes through collection change notifications.
        UsersGrid.ItemsSource = _users;
        ReloadUsers();
    }

    private void ReloadUsers()
    {
        _users.Clear();
        // Ordinal sort by username using the current culture's default string comparer; the
        // store's own order is not relied on.
        foreach (UserAccountSummary user in UserAccountStore.GetAll().OrderBy(user => user.Username))
        {
            _users.Add(user);
        }
    }

    private UserAccountSummary? GetSelectedUser()
    {
        return UsersGrid.SelectedItem as UserAccountSummary;
    }

    private void AddUserButton_OnClick(object sender, RoutedEventArgs e)
    {
        UserEditorWindow editor = new()
        {
            Owner = this
        };

        // ShowDialog returns null or false when the editor is cancelled, so only a confirmed save
        // triggers a reload.
        if (editor.ShowDialog() == true)
        {
            ReloadUsers();
        }
    }

    private void EditUserButton_OnClick(object sender, RoutedEventArgs e)
    {
        UserAccountSummary? selectedUser = GetSelectedUser();
        if (selectedUser == null)
        {
            MessageBox.Show(this, "Select a user account to edit.", "Manage users", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        UserEditorWindow editor = new(selectedUser)
        {
            Owner = this
        };

        if (editor.ShowDialog() == true)
        {
            ReloadUsers();
        }
    }

    private void DeleteUserButton_OnClick(object sender, RoutedEventArgs e)
    {
        UserAccountSummary? selectedUser = GetSelectedUser();
        if (selectedUser == null)
        {
            MessageBox.Show(this, "Select a user account to delete.", "Manage users", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBoxResult confirm = MessageBox.Show(
            this,
            $"Delete user '{selectedUser.Username}'?",
            "Confirm delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Anything other than Yes, including closing the box, cancels the delete.
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The current session's username is passed so the store can apply its own rules, such as
        // refusing to delete the signed-in account; refusals come back as a result, not an
        // exception.
        UserAccountStoreResult result = UserAccountStore.DeleteUser(selectedUser.Username, AuthSession.Current.Username);
        if (!result.Success)
        {
            MessageBox.Show(this, result.ErrorMessage, "Unable to delete user", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ReloadUsers();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
