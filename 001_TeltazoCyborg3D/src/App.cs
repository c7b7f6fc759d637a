/*
 * Defines the WPF application class, whose constructor sends System.Diagnostics.Trace output to
 * the console before any startup handler runs, so trace messages from the application appear
 * there.
 */
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using System;
using System.Windows;

namespace Teltazo.Cyborg3D
{
    public class App : Application
    {
        public App()
        {
            StartTracers();
        }

        private static void StartTracers()
        {
            System.Diagnostics.TextWriterTraceListener TraceListenerForConsole =
                new System.Diagnostics.TextWriterTraceListener(Console.Out);

            System.Diagnostics.Trace.Listeners.Add(TraceListenerForConsole);
            // AutoFlush writes each trace message out straight away instead of holding it in a
            // buffer.
            System.Diagnostics.Trace.AutoFlush = true;
        }

        private void app_Startup(object sender, StartupEventArgs e)
        {
        }

        
    }

    
}
