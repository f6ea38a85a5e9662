namespace JalneTro.Helpers
{
    /// <summary>
    /// Small abstraction over OS-specific file actions.
    /// </summary>
    public interface IFileLauncherService
    {
        /// <summary>
        /// Both methods take a filesystem path and defer to the host operating system.
        /// </summary>
        void OpenFile(string path);
        void ShowInFolder(string path);
    }
}
