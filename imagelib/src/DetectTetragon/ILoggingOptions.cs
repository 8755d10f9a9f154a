/*
 * Declares whether logging is on and the output file name and folder.
 */
namespace DetectTetragon
{
    public interface ILoggingOptions
    {
        bool IsLoggingEnabled();

        string GetFileNameWithoutExtention();

        string GetOutFolder();

    }
}
