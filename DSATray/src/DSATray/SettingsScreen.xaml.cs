using System;
using System.Reflection;
using System.Windows;

namespace DSATray
{
    /// <summary>
    /// Interaction logic for SettingsScreen.xaml
    /// </summary>
    public partial class SettingsScreen : Window
    {
        public SettingsScreen()
        {
            InitializeComponent();

            // append version number to the end of the title text
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            Title += $" {assemblyVersion}";
        }
    }
}
