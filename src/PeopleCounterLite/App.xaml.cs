/*
 * At startup, reads the entry assembly's product name and starts global exception logging in a
 * folder named after that product.
 */
using System;
using System.Reflection;
using System.Windows;

namespace PeopleCounterLite
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            var attributes = entryAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            // Indexing [0] requires the entry assembly to declare an AssemblyProduct attribute.
            string productName = ((AssemblyProductAttribute)attributes[0]).Product;

            GlobalExceptionHelper.Start(@"ExampleVendor\" + productName, AppDomain.CurrentDomain, Application.Current);
        }
    }
}
