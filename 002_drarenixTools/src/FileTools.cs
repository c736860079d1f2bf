namespace drarenix.Tools;

public static class FileTools
{
    /// <summary>
    /// Tries to delete the file up to the given number of attempts, pausing briefly between them
    /// (a file can be held open for a moment by the process that wrote it). True when the file is
    /// gone afterwards, also when it did not exist.
    /// </summary>
    public static async Task<bool> TryDeleteFile(string path, int attempts)
    {
        for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
        {
            try
            {
                if (!File.Exists(path))
                    return true;
                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt < attempts)
                    await Task.Delay(100 * attempt);
            }
        }

        return !File.Exists(path);
    }
}
