/*
 * Makes a PasswordBox's text bindable. While BindPassword is true, typing copies Password into the
 * BoundPassword attached property, and a new BoundPassword value is pushed back into the box. The
 * private UpdatingPassword flag and the brief unhooking of the change handler keep the two
 * directions from feeding each other.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorraTra.Helpers
{
    public static class PasswordBoxAssistant
    {
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static readonly DependencyProperty BindPassword =
            DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false, OnBindPasswordChanged));

        private static readonly DependencyProperty UpdatingPassword =
            DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // BindPassword must already be true when a BoundPassword value arrives, because a
            // value set earlier is not copied into the box.
            if (d is not PasswordBox passwordBox || !GetBindPassword(d))
            {
                return;
            }

            // The handler is unhooked while Password is set, so this change made in code does not
            // bounce straight back into BoundPassword. Re-adding it afterwards leaves a single
            // subscription.
            passwordBox.PasswordChanged -= HandlePasswordChanged;
            string newPassword = (string)e.NewValue;
            // When the change came from typing, the box already holds this text, so writing it
            // again is skipped.
            if (!GetUpdatingPassword(passwordBox))
            {
                passwordBox.Password = newPassword;
            }
            passwordBox.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            if (dp is not PasswordBox passwordBox)
            {
                return;
            }

            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;

            // Old and new values are handled separately, so switching off removes the handler and
            // switching on adds it once.
            if (oldValue)
            {
                passwordBox.PasswordChanged -= HandlePasswordChanged;
            }

            if (newValue)
            {
                passwordBox.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = (PasswordBox)sender;
            // The flag is raised only around this write, so OnBoundPasswordChanged can tell a
            // typed change from one that arrives through the binding.
            SetUpdatingPassword(passwordBox, true);
            SetBoundPassword(passwordBox, passwordBox.Password);
            SetUpdatingPassword(passwordBox, false);
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
