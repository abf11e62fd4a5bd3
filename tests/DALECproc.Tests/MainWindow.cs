namespace DALECproc
{
    /// <summary>
    /// FenrivioLogFile writes MainWindow.Version into each .dtf. The program's MainWindow is a WPF
    /// window, which cannot run here, so this build of the model sources gets the version from here.
    /// </summary>
    public static class MainWindow
    {
        public static string Version
        {
            get { return "4.0"; }
        }
    }
}
