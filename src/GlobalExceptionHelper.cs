/*
 * Writes unhandled exceptions to a text log under the machine-wide common application data folder.
 * Start creates one instance, attaches it to the AppDomain and WPF dispatcher events, and sets the
 * static log root that ErrorLog reads, so Start must run before ErrorLog is called. Both handlers
 * walk down to the innermost exception before logging it. Only dispatcher exceptions are marked
 * handled and shown in a message box.
 */
using System;
using System.IO;
using System.Windows;

/// <summary> 
/// 捕捉錯誤 
/// GlobalExceptionHelper 
/// </summary> 
internal class GlobalExceptionHelper
{
    private static string _appCommonDataPath;
    private static GlobalExceptionHelper _globalExceptionHelper;

    public static void Start(string logPath, AppDomain appDomain, Application app)
    {
        _globalExceptionHelper = new GlobalExceptionHelper();

        if (appDomain != null)
        {
            _globalExceptionHelper.SetEvent(appDomain, app);
        }
        _appCommonDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), logPath);

    }

    private void SetEvent(AppDomain appDomain, Application app)
    {
        appDomain.UnhandledException -= GlobalExceptionHandler;
        appDomain.UnhandledException += GlobalExceptionHandler;
        app.DispatcherUnhandledException -= App_DispatcherUnhandledException;
        app.DispatcherUnhandledException += App_DispatcherUnhandledException;
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
    {
        var e = args.Exception;
        while (e.InnerException != null)
            e = e.InnerException;

        // Marking the exception handled keeps the dispatcher from ending the application.
        args.Handled = true;
        MessageBox.Show(e.Message);
        ErrorLog(e);
    }

    private void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
        var e = (Exception)args.ExceptionObject;
        while (e.InnerException != null)
            e = e.InnerException;

        ErrorLog(e);
    }

    public static void ErrorLog(Exception e)
    {

        var fileFolder = Path.Combine(_appCommonDataPath, "ErrorLog");
        var filePath = Path.Combine(fileFolder, "ErrorLog.txt");

        Directory.CreateDirectory(fileFolder);
        FileInfo f = new FileInfo(filePath);
        // A log over 1,048,576 bytes is deleted, so the next entry starts a new file instead of
        // the log growing without limit.
        if (f.Exists && f.Length > 1048576)//1MB 
        {
            f.Delete();
        }
        // Passing true appends, so entries build up until the size check above deletes the file.
        StreamWriter w = new StreamWriter(filePath, true);
        w.WriteLine(System.DateTime.Now);
        w.WriteLine("TYPE : " + e.GetType());
        w.WriteLine("Message : " + e.Message);
        w.WriteLine("StackTrace : " + e.StackTrace);
        w.WriteLine("//------------------------------   //");
        w.WriteLine("");
        w.Flush();
        w.Close();
    }
}
