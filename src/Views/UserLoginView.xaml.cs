using System.Windows;
using System.Windows.Controls;

namespace Welronia.Fpsico.Views
{
    public partial class UserLoginView : UserControl
    {
        public UserLoginView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// LoginCommand recibe la contraseña como la guarda la tabla Parameter.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            LoginButton.CommandParameter = PasswordHash.Compute(PasswordBox.Password);
        }
    }
}
