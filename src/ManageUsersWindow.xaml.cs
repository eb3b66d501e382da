/*
 * Lists accounts from UserAccountStore, sorted by username, in a grid bound once to a single
 * observable collection. Every change reloads that collection from the store instead of editing
 * rows in place. Add and edit open a modal UserEditorWindow owned by this window and reload only
 * when it returns true. Delete asks for confirmation, passes the signed-in username to the store
 * and reloads only on success.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BriveRen.Localization;
using BriveRen.Services;

namespace BriveRen;

public partial class ManageUsersWindow : Window
{
    /// <summary>
    /// Kept as one instance for the window's lifetime so the grid's binding stays valid; reloads
    /// change its contents, never the reference.
    /// </summary>
    private readonly ObservableCollection<UserAccountSummary> _users = new();

    public ManageUsersWindow()
    {
        InitializeComponent();
        UsersGrid.ItemsSource = _users;
        ReloadUsers();
    }

    private void ReloadUsers()
    {
        _users.Clear();
        // Clearing first removes the selected row, so after a reload no user is selected.
        foreach (var user in UserAccountStore.GetAll().OrderBy(user => user.Username))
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
        var editor = new UserEditorWindow
        {
            Owner = this
        };

        // Anything but true, such as a cancelled dialog, skips the reload.
        if (editor.ShowDialog() == true)
        {
            ReloadUsers();
        }
    }

    private void EditUserButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedUser();
        if (selected == null)
        {
            MessageBox.Show(this, Loc.Get("SelectAUserAccountToEdit"), Loc.Get("ManageUsers"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var editor = new UserEditorWindow(selected)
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
        var selected = GetSelectedUser();
        if (selected == null)
        {
            MessageBox.Show(this, Loc.Get("SelectAUserAccountToDelete"), Loc.Get("ManageUsers"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = MessageBox.Show(
            this,
            Loc.Format("DeleteUser0", selected.Username),
            Loc.Get("ConfirmDelete"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var result = UserAccountStore.DeleteUser(selected.Username, AuthSession.Current.Username);
        // On failure the list is left unchanged and the store's own message is shown under a
        // localized title.
        if (!result.Success)
        {
            MessageBox.Show(this, result.ErrorMessage, Loc.Get("UnableToDeleteUser"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ReloadUsers();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
