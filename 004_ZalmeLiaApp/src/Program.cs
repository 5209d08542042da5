using System;
using ZalmeLia.App;
using Velopack;

namespace ZalmeLia.App
{
    public static class Program
    {
        /// <summary>
        /// WPF requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // VelopackApp.Build().Run() runs first in Main, before App is constructed.
            VelopackApp.Build().Run();

            var app = new App();
            app.InitializeComponent();

            app.Run();
        }
    }
}
