/*
 * An exit-password box fed by an on-screen keyboard. The whole process ends as soon as the trimmed
 * text equals the view model's DeviceExitPassword. Cancel hides the control through
 * IsShowLogoutInput.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Updater;
using Updater.Models;
using Updater.Utils;

namespace Updater
{
    /// <summary>
    /// Interaction logic for ExitPassInput.xaml
    /// </summary>
    public partial class ExitPassInput : UserControl
    {
        UpdateVM vm = null;
        public ExitPassInput()
        {
            InitializeComponent();
            txbUserPass.Password = "";
            // The event data is a string array. When its first element is "Delete", the last
            // character is dropped (nothing happens on empty text). Otherwise the second element
            // is appended, and each change raises PasswordChanged.
            keyboard.OnKeyPress += (s, e) =>
            {
                var p = txbUserPass.Password; var d = (string[])e.Data;
                txbUserPass.Password = d[0] == "Delete" ? p.Substring(0, Math.Max(0, p.Length - 1)) : p + d[1];
            };
        }

        private void txbUserPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if(vm == null)
                vm = this.DataContext as UpdateVM;
            if (txbUserPass.Password.Trim() == string.Empty || vm == null)
            {
                return;
            }
            // The check runs on every keystroke with no submit step, and Environment.Exit ends the
            // process at once.
            if (txbUserPass.Password.Trim()== vm.DeviceExitPassword)
            {
                NLogger.DeviceEvent.Info($"Password Correct Kiosk ShutDown");
                System.Environment.Exit(0);
            }      
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            vm.IsShowLogoutInput = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The view model is re-read each time the control is shown, so a DataContext assigned
        /// after construction is still picked up.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                vm = this.DataContext as UpdateVM;
            }
        }
    }
}
