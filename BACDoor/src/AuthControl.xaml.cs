/*
 * Login panel: the login button checks the user name and password, stores the resulting level,
 * announces it through a bubbling AuthorizationChange routed event and shows the level in a
 * message; the password box is emptied after every attempt.
 */
using System.Windows;
using System.Windows.Controls;

namespace BACDoor
{
    public partial class AuthControl : UserControl
    {
        /// <summary>
        /// Level 0 until a login succeeds; a failed login keeps the previous object.
        /// </summary>
        public OpaqueAuthObject AuthorizationObject = new OpaqueAuthObject (0);

        public static readonly RoutedEvent AuthorizationChangeEvent =
            EventManager.RegisterRoutedEvent
        (
            "AuthorizationChange",
            RoutingStrategy.Bubble,
            typeof (RoutedEventHandler),
            typeof (AuthControl)
        );

        public AuthControl ()
        {
            InitializeComponent ();
        }

        private void btnLogin_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                AuthorizationObject = Authorization.Authorize (txtUserName.Text, txtPassword.Password);
                // The new authorization object travels as the event's Source, so ancestors
                // handling the bubbled event can read its AuthLevel.
                RoutedEventArgs args = new RoutedEventArgs (AuthorizationChangeEvent) { Source = AuthorizationObject };
                RaiseEvent (args);
                MessageBox.Show ("Authorization has changed to level " + AuthorizationObject.AuthLevel, "Authorized", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (AuthorizationException)
            {
                MessageBox.Show ("Authorization has failed.", "Could not authorize", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                // Runs on success and failure alike, so the password never stays in the box.
                txtPassword.Clear ();
            }
        }

        private void btnCancel_Click (object sender, RoutedEventArgs e)
        {
            // Cancel only empties the password; the user name and the current authorization stay.
            txtPassword.Clear ();
        }

        public event RoutedEventHandler AuthorizationChange
        {
            add { AddHandler (AuthorizationChangeEvent, value); }
            remove { RemoveHandler (AuthorizationChangeEvent, value); }
        }
    }
}
