/*
 * Creates the WPF application and the main window on an STA thread and shows a message if startup
 * throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AutoUpdater
{
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                Application app = new Application();
                MainWindow window = new MainWindow();
                app.Run(window);
            }
            catch(Exception ex) 
            {
                MessageBox.Show("升级模块启动失败");
            }

            

        }
    }
}
