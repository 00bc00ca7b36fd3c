/*
 * Shows any value as text in a message box, converted with Convert.ToString.
 */
using System;

namespace AssetEditor
{
    public static class Utils
    {
        public static void Alert<T>(T check)
        {
            System.Windows.MessageBox.Show(Convert.ToString(check));
        }
    }
}
