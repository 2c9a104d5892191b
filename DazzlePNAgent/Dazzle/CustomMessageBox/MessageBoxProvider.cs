using System.Windows;

namespace Dazzle.CustomMessageBox
{
    public static class MessageBoxProvider
    {
        /// <summary>A message box above every other window.</summary>
        public static MessageBoxResult ShowTopMost(string message, MessageBoxButton button, MessageBoxImage icon)
        {
            var owner = new Window { Topmost = true, ShowInTaskbar = false, WindowStyle = WindowStyle.None, Width = 0, Height = 0 };
            owner.Show();
            try
            {
                return MessageBox.Show(owner, message, BrandingHelper.BrandingHelper.BrandName, button, icon);
            }
            finally
            {
                owner.Close();
            }
        }
    }
}
