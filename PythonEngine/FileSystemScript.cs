namespace PythonEngine
{
    /// <summary>
    /// One Python script to run; TestScript holds its text.
    /// </summary>
    public class FileSystemScript
    {
        public string TestScript { get; set; }
    }
}
