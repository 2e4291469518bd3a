using System;
using System.Windows;

namespace UI
{
    /// <summary>
    /// Starts the program: a window holding the PowerShell console panel.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new Window { Title = "PowerShell", Content = new UI.Body.Powershell.Main() });
        }
    }
}
